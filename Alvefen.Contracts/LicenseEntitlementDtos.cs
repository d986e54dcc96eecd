/*
 * Immutable records for passing license data between components: aggregate entitlement views built
 * on a shared revision string, per-feature and per-limit override states that pair plan values
 * with their effective outcome, and a request carrying a new feature mode.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record OverlayEntitlementsDto(
    string Revision,
    EffectiveLicenseStateDto LicenseState,
    IReadOnlyList<EffectiveFeatureStateDto> Features);

public sealed record CustomerEntitlementsDto(
    string Revision,
    bool LicenseUsable,
    IReadOnlyList<string> Features,
    IReadOnlyList<CustomerLimitDto> Limits);

public sealed record CustomerLimitDto(
    string Key,
    string DisplayName,
    int? Max,
    int Used);

// Per-install license overrides.

public sealed record LicenseFeatureStateDto(
    string FeatureKey,
    FeatureOverrideMode Mode,
    bool? PlanValue,
    bool Licensed,
    bool DependencyMissing,
    string Source);

public sealed record LicenseLimitStateDto(
    string Key,
    bool Overridden,
    int? OverrideValue,
    int? PlanValue,
    bool PlanSets,
    int? Effective,
    string Source);

/// <summary>
/// Carries only the mode, so the target feature must be identified outside this record.
/// </summary>
public sealed record SetLicenseFeatureModeRequestDto(FeatureOverrideMode Mode);
