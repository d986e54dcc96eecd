/*
 * Immutable records with value equality that carry player status, agent status, overlay settings,
 * and action requests and results as plain strings, numbers and flags.
 */
namespace Alvefen.Contracts;

public sealed record WydalaniePlayerStatusDto(string SteamId, int StomachPercent, string Mode, int SecondsLeft);

/// <summary>
/// Reason and Patch are optional and default to null when omitted.
/// </summary>
public sealed record WydalanieAgentStatusDto(bool Enabled, string State, string ModVersion, string? Reason = null, string? Patch = null);

public sealed record WydalanieOverlayDto(
    bool AllowPoop, bool AllowStop, bool ShowStatus, bool ShowErrors,
    string ModState, bool PlayerOnline,
    int? StomachPercent, string? Mode, int? SecondsLeft);

public sealed record WydalanieActionRequest(string Action);
public sealed record WydalanieActionResultDto(string Code);
