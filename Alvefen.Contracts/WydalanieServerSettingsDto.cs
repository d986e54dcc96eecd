/*
 * Holds the request's five flags plus change time and mod details.
 */
namespace Alvefen.Contracts;

/// <summary>
/// ChangedAt may be null; ModReason and ModPatch default to null when omitted.
/// </summary>
public sealed record WydalanieServerSettingsDto(
    bool Enabled,
    bool ShowPoop,
    bool ShowStop,
    bool ShowStatus,
    bool ShowErrors,
    DateTimeOffset? ChangedAt,
    string ModState,
    string ModVersion,
    bool AgentSupportsBridge,
    string? ModReason = null,
    string? ModPatch = null);
