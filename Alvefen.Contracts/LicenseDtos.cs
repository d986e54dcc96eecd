/*
 * Immutable records for carrying license data: a summary with tenant, plan, status flags, validity
 * dates, server counts and warnings, plus a per-feature enabled flag.
 */
namespace Alvefen.Contracts;

/// <summary>
/// ArchivedAt is the only optional parameter and defaults to null; EffectiveStatus is nullable
/// while StoredStatus is not.
/// </summary>
public sealed record LicenseSummaryDto(
    Guid Id,
    string LicenseNumber,
    Guid TenantId,
    string TenantSlug,
    string TenantName,
    string Name,
    string Plan,
    LicenseStatus StoredStatus,
    LicenseStatus? EffectiveStatus,
    bool IsUsable,
    bool IsTrial,
    bool GraceActive,
    DateTimeOffset ValidFrom,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    int? ServerLimit,
    int ActiveServerCount,
    int FeatureCount,
    bool IsPrimary,
    IReadOnlyList<string> Warnings,
    DateTimeOffset? ArchivedAt = null
);

public sealed record LicenseFeatureDto(
    string FeatureKey,
    bool Enabled
);
