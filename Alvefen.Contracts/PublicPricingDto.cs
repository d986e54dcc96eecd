/*
 * Public pricing plans with an optional monthly price, duration and server limit, each listing
 * feature keys with on/off flags.
 */
namespace Alvefen.Contracts;

public sealed record PublicPricingFeatureDto(string FeatureKey, bool Enabled);

public sealed record PublicPricingPlanDto(
    string Name,
    string Description,
    decimal? MonthlyPrice,
    string Currency,
    int? DurationMonths,
    int? ServerLimit,
    bool Recommended,
    int SortOrder,
    IReadOnlyList<PublicPricingFeatureDto> Features);
