/*
 * Holds the string and number constants for a game-agent uplink wire protocol and for the
 * validation state of a server's game.ini readout. The protocol part defines a pairing path and an
 * uplink path, message type names, a frame size cap, an in-game admin cap and the lowest agent
 * versions for three features. The game.ini part defines four lowercase state tags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Outbound game-agent uplink wire protocol; every node initiates the WebSocket.</summary>
public static class GameAgentUplinkProtocol
{
    public const string PairPath = "/api/v1/game-agent/pair";

    public const string UplinkPath = "/api/v1/game-agent/uplink";

    public const string Status = "agent.status";

    public const string Error = "error";

    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, that is 4 MiB per frame.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    public const string AdminsDesired = "admins.desired";

    public const string AdminsState = "admins.state";

    public const int MaxIngameAdmins = 100;

    /// <summary>
    /// The version floors are dotted strings; compared ordinally as text, "2.10.0" would sort
    /// before "2.2.0", so they need parsing as versions.
    /// </summary>
    public const string IngameAdminsMinVersion = "2.0.1";

    public const string NutritionMinVersion = "2.1.0";

    public const string UpdatePolicy = "update.policy";

    public const string AutoUpdateMinVersion = "2.2.0";
}

/// <summary>Validation state of one managed server's game.ini readout.</summary>
public static class GameIniStates
{
    public const string Ok = "ok";

    public const string Missing = "missing";

    public const string Unreadable = "unreadable";

    public const string Malformed = "malformed";
}
