namespace Alvefen.Contracts;

/// <summary>
/// One ordered step in a one-click operation plan. <see cref="Kind"/> is open-ended
/// (<c>create_custom_role</c>/<c>set_customer_role</c>/<c>add_license</c>/<c>enable_feature</c>)
/// so new verbs can join without a contract change; the remaining fields are each verb's payload,
/// null when not applicable. <c>enable_feature</c> upserts an override and, when <see cref="FromMode"/>
/// is forced_off, deletes the DB kill-switch too (I4: never a dead write) — its Mode fields report
/// the user-override transition.
/// </summary>
public sealed record FeatureOverviewStepDto(
    string Kind,
    string FeatureKey,
    FeatureOverrideMode? FromMode = null,
    FeatureOverrideMode? ToMode = null,
    Guid? ServerId = null,
    string? ServerName = null,
    string? SetBy = null,
    DateTimeOffset? SetAt = null);
