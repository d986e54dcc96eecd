using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Wire protocol for the real-time live server proxy stream.</summary>
public static class LiveServerProtocol
{
    /// <summary>
    /// Both message types share the "server." prefix; Path is a route, not a message type.
    /// </summary>
    public const string Snapshot = "server.snapshot";

    public const string Delta = "server.delta";

    public const string Path = "/api/v1/game/live/stream";
}
