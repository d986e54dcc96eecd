/*
 * Two immutable records carry license plan data, a compact summary and a fuller detail view with
 * timestamps, the feature list and optional limits.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Features appear here only as a count, where the detail record carries the full list.
/// </summary>
public sealed record LicensePlanSummaryDto(
    Guid Id,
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
    int FeatureCount,
    int UsageCount);

/// <summary>
/// Limits may be left out by callers and is then null.
/// </summary>
public sealed record LicensePlanDetailDto(
    Guid Id,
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
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<LicensePlanFeatureDto> Features,
    int UsageCount,
    IReadOnlyList<LicensePlanLimitDto>? Limits = null);
