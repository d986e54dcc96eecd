/*
 * Records describing why a feature is blocked and which enable or disable actions are allowed,
 * each with an optional reason.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Only Layer is required; the other fields default to null.
/// </summary>
public sealed record FeatureBlockerDto(
    string Layer,
    string? FeatureKey = null,
    string? SetBy = null,
    DateTimeOffset? SetAt = null,
    FeatureOverrideMode? LicenseMode = null,
    string? LicenseSource = null,
    string? CapabilityStatus = null,
    string? CapabilityReason = null,
    string? ReasonCode = null,
    Guid? ServerId = null,
    string? ServerName = null);

public sealed record FeatureOverviewActionsDto(
    bool CanEnable,
    string? EnableBlockedReason,
    bool CanDisable,
    string? DisableBlockedReason);
