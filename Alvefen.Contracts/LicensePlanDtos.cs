/*
 * Immutable records carry license-plan data: saving a plan, issuing a tenant license from one, and
 * previewing how reapplying a plan would alter an existing license's features and server limit.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Features maps each feature key to an on/off flag, and Limits may be omitted because it defaults
/// to null.
/// </summary>
public sealed record SaveLicensePlanRequestDto(
    string Code,
    string Name,
    string? Description,
    bool Active,
    decimal? MonthlyPrice,
    string? Currency,
    int? DurationMonths,
    int? ServerLimit,
    bool IsPublic,
    bool Recommended,
    int SortOrder,
    IReadOnlyDictionary<string, bool> Features,
    IReadOnlyList<LicensePlanLimitDto>? Limits = null);

public sealed record CreateLicenseFromPlanRequestDto(
    Guid TenantId,
    Guid LicensePlanId,
    DateTimeOffset? StartDate,
    DateTimeOffset? ExpiresAtOverride);

public sealed record LicensePlanFeatureDiffDto(
    string FeatureKey,
    bool CurrentLicenseValue,
    bool PlanValue,
    bool Changed);

public sealed record LicensePlanReapplyPreviewDto(
    Guid LicensePlanId,
    string LicensePlanName,
    IReadOnlyList<LicensePlanFeatureDiffDto> FeatureChanges,
    int? CurrentServerLimit,
    int? PlanServerLimit,
    bool ServerLimitChanged);
