/*
 * Defines immutable positional records used as request and response payloads for customer license
 * operations.
 */
namespace Alvefen.Contracts;

public sealed record SetLicenseFeatureRequestDto(
    bool Enabled);

public sealed record LifecycleActionRequestDto(
    string Reason);

/// <summary>
/// PlanName and ValidFrom default to null, so callers may omit them and stop after Features.
/// </summary>
public sealed record CustomerLicenseSummaryDto(
    bool HasLicense,
    Guid? LicenseId,
    string? LicenseNumber,
    LicenseStatus? StoredStatus,
    LicenseStatus? EffectiveStatus,
    bool IsUsable,
    bool IsTrial,
    bool GraceActive,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    int? ServerLimit,
    int ActiveServerCount,
    IReadOnlyList<LicenseFeatureDto> Features,
    string? PlanName = null,
    DateTimeOffset? ValidFrom = null);

/// <summary>
/// Override and capability states are plain strings, while the resulting mode uses the
/// EffectiveFeatureMode enum.
/// </summary>
public sealed record EffectiveFeatureDiagnosticDto(
    string FeatureKey,
    bool LicenseEnabled,
    bool CustomerDefaultEnabled,
    string ServerOverrideState,
    string ProviderCapabilityState,
    string? ProviderCapabilityReason,
    EffectiveFeatureMode EffectiveMode,
    string ReasonCode);
