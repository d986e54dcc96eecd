namespace Alvefen.Contracts;

/// <summary>
/// Body for the Pro one-click operation endpoints: <see cref="DryRun"/> previews the ordered
/// steps without mutating (the Pro UI always previews before applying). <see cref="ExpectedPlanHash"/>
/// is the readiness signature from a prior dry-run preview — when supplied on an apply leg, the
/// server re-computes and rejects with 409 <c>OVERVIEW_PLAN_HASH_MISMATCH</c> if the plan moved.
/// </summary>
public sealed record FeatureOverviewActionRequestDto(
    bool DryRun,
    string? ExpectedPlanHash = null);
