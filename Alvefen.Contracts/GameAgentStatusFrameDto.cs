namespace Alvefen.Contracts;

/// <summary>
/// Agent → panel. Emitted on WS connect and on a fixed cadence (default 30s).
/// Panel persists the latest frame in <c>GameAgentHost</c>; server detail page renders the
/// sanitised view (version, RCON state, last sample timestamp).
/// </summary>
public sealed record GameAgentStatusFrameDto(
    int V,                            // protocol version — always GameAgentProtocol.Version
    string Type,                      // "status"
    string AgentVersion,              // free-form, e.g. "0.1.0+a1b2c3d"
    string Rcon,                      // "ok" | "mismatch" | "unreachable" | "disabled"
    DateTimeOffset? LastSampleAt,
    int Players,                      // -1 if unknown
    GameAgentNutritionStatusDto? Nutrition = null,
    GameAgentUpdateStatusDto? Update = null,
    WydalanieAgentStatusDto? Wydalanie = null,
    GameAgentGameProcessStatusDto? GameProcess = null);
