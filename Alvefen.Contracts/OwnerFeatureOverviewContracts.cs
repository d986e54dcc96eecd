/*
 * Immutable records for an owner-facing feature overview: each row reports one feature's effective
 * mode, licensing, blockers and permitted actions.
 */
namespace Alvefen.Contracts;

/// <summary>
/// ProviderCapability defaults to null, so callers may omit it.
/// </summary>
public sealed record OwnerFeatureOverviewRowDto(
    string FeatureKey,
    string DisplayName,
    FeatureCategory Category,
    IReadOnlyList<string> Requires,
    EffectiveFeatureMode EffectiveMode,
    string ReasonCode,
    bool Licensed,
    IReadOnlyList<FeatureBlockerDto> Blockers,
    FeatureOverviewActionsDto Actions,
    string? ProviderCapability = null);

public sealed record OwnerFeatureOverviewScopeDto(
    Guid? ServerId,
    string? ServerName,
    IReadOnlyList<OwnerFeatureOverviewRowDto> Features);
