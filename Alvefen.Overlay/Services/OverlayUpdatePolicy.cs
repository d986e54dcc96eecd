using System;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Pure decisions for when an update check runs and how an offer is presented.
/// Kept free of WinForms/WPF and of the service so the rules are unit-testable - the
/// "please update" behaviour is the whole point of this feature and it must not be
/// re-derived inline at each call site.
/// </summary>
public static class OverlayUpdatePolicy
{
    /// <summary>
    /// How often a running overlay re-checks between restarts while a newer build is
    /// out, so already-installed players are prompted without restarting. Cheap: the
    /// request carries no player identity (see AlvefenUpdateService.CheckAsync).
    /// </summary>
    public static readonly TimeSpan MandatoryCheckInterval = TimeSpan.FromMinutes(30);

    /// <summary>Chooses the update trigger for the exact process start.</summary>
    public static UpdateCheckTrigger StartupTrigger(bool manualFlag, bool autoUpdateEnabled)
    {
        // The manual flag outranks the auto-update setting.
        if (manualFlag) return UpdateCheckTrigger.Manual;
        // With auto-update off the startup check still runs as MandatoryOnly. ShouldOffer then
        // offers only mandatory builds, so those are never skipped.
        return autoUpdateEnabled ? UpdateCheckTrigger.Automatic : UpdateCheckTrigger.MandatoryOnly;
    }

    /// <summary>
    /// Decides whether an update offer is shown at all.
    /// <paramref name="mandatory"/> wins unconditionally: a mandatory build is offered
    /// even to a player who has previously dismissed updates.
    /// </summary>
    public static bool ShouldOffer(UpdateCheckTrigger trigger, bool mandatory, bool previouslyAttempted) =>
        mandatory
        || trigger == UpdateCheckTrigger.Manual
        || (trigger == UpdateCheckTrigger.Automatic && !previouslyAttempted);

    /// <summary>
    /// Whether a freshly fetched manifest must be treated as mandatory for the running
    /// build: the server flagged it as such, or the update was entered because the
    /// server refused this build outright (426 from any API call).
    /// </summary>
    public static bool IsMandatory(UpdateCheckTrigger trigger, bool manifestMandatory) =>
        manifestMandatory || trigger == UpdateCheckTrigger.ServerRequired;

    /// <summary>
    /// Whether a trigger bypasses the update UI's one-minute request throttle.
    /// Manual is a deliberate user action. ServerRequired is the fail-closed
    /// enforcement path and must never lose its required update notice to an
    /// unrelated automatic check that ran moments earlier.
    /// </summary>
    public static bool BypassesThrottle(UpdateCheckTrigger trigger) =>
        trigger == UpdateCheckTrigger.Manual
        || trigger == UpdateCheckTrigger.ServerRequired;
}
