/*
 * Usage and licensing summaries for an owner: active-user counts per period overall, by version
 * and by server, plus per-tenant feature overviews with license state.
 */
namespace Alvefen.Contracts;

public sealed record OverlayServerUsageDto(
    string ServerName,
    string TenantName,
    int Current,
    int Today,
    int Last7Days,
    int Last30Days);

public sealed record OwnerOverlayUsageDto(
    int CurrentUsers,
    int ActiveToday,
    int ActiveLast7Days,
    int ActiveLast30Days,
    int UniqueUsersTotal,
    int ActiveServers,
    int OnlineWindowSeconds,
    IReadOnlyList<OverlayVersionUsageDto> VersionDistribution,
    IReadOnlyList<OverlayServerUsageDto> ServerBreakdown);

public sealed record OwnerFeatureOverviewDto(
    Guid TenantId,
    string TenantName,
    OwnerFeatureOverviewLicenseDto License,
    bool HasServerOverrides,
    int ServerOverrideCount,
    int LicensedButNotEffectiveCount,
    IReadOnlyList<OwnerFeatureOverviewScopeDto> Scopes);

/// <summary>
/// Every field except Exists and Usable is nullable, so a missing license can be reported with just
/// those two flags.
/// </summary>
public sealed record OwnerFeatureOverviewLicenseDto(
    bool Exists,
    bool Usable,
    string? ReasonCode,
    Guid? LicenseId,
    string? LicenseNumber,
    LicenseStatus? EffectiveStatus);
