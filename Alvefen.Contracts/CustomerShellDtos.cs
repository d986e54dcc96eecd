namespace Alvefen.Contracts;

/// <summary>
/// One whitelisted customer feature setting resolved for the customer portal.
/// <see cref="LicenseAllows"/> says the configured host package includes the
/// feature; <see cref="CustomerDefault"/> is the customer's preference (null
/// when never set); <see cref="EffectiveDefault"/> is what servers inherit;
/// <see cref="LockedByOperator"/> marks an operator kill switch.
/// </summary>
public sealed record CustomerFeatureSettingDto(
    string FeatureKey,
    bool LicenseAllows,
    bool? CustomerDefault,
    bool EffectiveDefault,
    bool LockedByOperator = false);

/// <summary>Request to set or clear a whitelisted customer feature default.</summary>
public sealed record SetCustomerFeatureRequestDto(bool? Enabled);

/// <summary>
/// Tenant-safe per-server provider health: <see cref="Status"/> is one of
/// "connected", "needs attention", or "inactive".
/// </summary>
public sealed record CustomerProviderHealthDto(
    string ServerName,
    string Status,
    DateTimeOffset? LastSuccessfulConnection,
    string Explanation);

/// <summary>
/// One tenant-safe activity entry: a sanitized, plain-language account or
/// server event. No internal identifiers, stack traces, or secret material.
/// </summary>
public sealed record CustomerActivityDto(
    DateTimeOffset Timestamp,
    string Action,
    string Summary,
    string? Actor = null,
    string? Subject = null,
    string? Detail = null);
