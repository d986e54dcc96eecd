#nullable enable
namespace Alvefen.Contracts
{
    // =========================
    // License limits
    // =========================

    /// <summary>
    /// Admin request to set or inherit a license limit.
    /// </summary>
    public sealed record SetLicenseLimitRequestDto(bool Inherit, int? Value);

    /// <summary>
    /// Represents an effective license limit identified by a key, with an optional value.
    /// </summary>
    public sealed record LicensePlanLimitDto(string Key, int? Value);

    // =========================
    // Local Game Agent status API
    // =========================

    /// <summary>
    /// Liveness summary of the local game agent.
    /// </summary>
    public sealed record GameAgentHealthDto(
        string Status,
        string Service,
        string Version,
        string Host,
        long UptimeSeconds);

    /// <summary>
    /// Process verification state for one configured server.
    /// </summary>
    public sealed record GameAgentProcessDto(
        bool Known,
        bool Running,
        System.DateTimeOffset? StartedAtUtc,
        int? ProcessId,
        bool PathVerified,
        string? ExecutableName);

    /// <summary>
    /// A configured server's identity, its local Game.ini file observation (state, size and
    /// last-write metadata only - never file content), and process verification state.
    /// </summary>
    public sealed record GameAgentServerStatusDto(
        string Id,
        string Name,
        string GameIniState,
        System.DateTimeOffset? GameIniLastWriteUtc,
        long? GameIniSizeBytes,
        GameAgentProcessDto Process);

    /// <summary>
    /// Read-only status snapshot of the local agent and its configured servers.
    /// </summary>
    public sealed record GameAgentStatusDto(
        string Version,
        string Host,
        long UptimeSeconds,
        System.Collections.Generic.IReadOnlyList<GameAgentServerStatusDto> Servers);
}
