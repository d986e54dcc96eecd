namespace Alvefen.Contracts;

/// <summary>
/// Outcome of a one-click feature operation (DLR-51): the verb run, whether it was a preview or
/// applied, the ordered steps (projected or executed), and the owner's Surface-3 readiness
/// after the operation — so the UI refreshes from one response rather than a second fetch.
/// <see cref="PlanHash"/> is the readiness signature (blocker.key + resource only) of what was
/// computed — non-empty on a dry-run preview, empty on an applied run. The client echoes it back
/// as <see cref="FeatureOverviewActionRequestDto.ExpectedPlanHash"/> on the apply leg so a Pro
/// cancel between preview and confirm triggers a mismatch on the applied run.
/// </summary>
public sealed record FeatureOverviewActionResultDto(
    string FeatureKey,
    /// <summary>One of: <c>add_license</c> · <c>set_customer_role</c>.</summary>
    string Action,
    bool DryRun,
    bool Applied,
    IReadOnlyList<FeatureOverviewStepDto> Steps,
    /// <summary>Surface-3 blockers remaining after the operation (committed state on apply).</summary>
    IReadOnlyList<FeatureBlockerDto> Remaining,
    OwnerFeatureOverviewDto Overview,
    /// <summary>Readiness signature of the computed plan (non-empty on dry-run, empty on apply).</summary>
    string PlanHash = "");
