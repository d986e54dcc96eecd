/*
 * Defines lowercase string tags for the excretion mod bridge: the bridge's state, a player's
 * current mode and the result codes of an excretion command. The result codes cover both success
 * outcomes and refusals, such as bleeding, no crouch or a missing dino, and transport failures.
 */
namespace Alvefen.Contracts;

/// <summary>State of the excretion mod bridge.</summary>
public static class WydalanieBridgeStates
{
    public const string Ok = "ok";

    public const string ModNotLoaded = "mod_not_loaded";

    public const string BridgeUnavailable = "bridge_unavailable";

    public const string Disabled = "disabled";
}

/// <summary>Current excretion mode of a player.</summary>
public static class WydalanieModes
{
    public const string Idle = "idle";

    public const string Excreting = "excreting";

    /// <summary>
    /// "locked" is also a result code, WydalanieResultCodes.Locked, so a mode and a result can
    /// share a value.
    /// </summary>
    public const string Locked = "locked";
}

/// <summary>Result codes of an excretion command.</summary>
public static class WydalanieResultCodes
{
    public const string Started = "started";

    public const string Stopped = "stopped";

    public const string AlreadyRunning = "already_running";

    public const string Locked = "locked";

    public const string Bleeding = "bleeding";

    public const string NotNeeded = "not_needed";

    public const string CrouchRequired = "crouch_required";

    public const string NotRunning = "not_running";

    public const string PlayerOffline = "player_offline";

    public const string NoDino = "no_dino";

    public const string InvalidCommand = "invalid_command";

    /// <summary>
    /// ModNotLoaded, BridgeUnavailable and Disabled have the same strings as the matching bridge
    /// states, so a value alone does not show which set it came from.
    /// </summary>
    public const string ModNotLoaded = "mod_not_loaded";

    public const string BridgeUnavailable = "bridge_unavailable";

    public const string Disabled = "disabled";

    public const string Timeout = "timeout";

    public const string AgentOffline = "agent_offline";
}
