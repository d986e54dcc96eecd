using System;
using System.Threading.Tasks;
using System.Windows;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay.Services
{
    /// <summary>
    /// Runs an update check and, if a newer build exists, opens the WPF
    /// offer window. A manual ("Check for updates") check that finds nothing
    /// says so; an automatic startup check stays silent when already current.
    /// </summary>
    public static class OverlayUpdateUi
    {
        private static bool _busy;
        private static DateTimeOffset _lastCheck = DateTimeOffset.MinValue;
        private static bool _serverRequiredNoticeShown;

        /// <param name="manual">true for the tray menu item - announce "up to date"; false for the one-shot startup check.</param>
        public static Task CheckAsync(Window? owner, bool manual) =>
            CheckAsync(owner, manual ? UpdateCheckTrigger.Manual : UpdateCheckTrigger.Automatic);

        /// <param name="trigger">What entered the update flow; see <see cref="UpdateCheckTrigger"/>.</param>
        public static async Task CheckAsync(Window? owner, UpdateCheckTrigger trigger)
        {
            bool manual = trigger == UpdateCheckTrigger.Manual;
            // Only one check at a time: a non-manual check simply skips while another
            // is running; a manual check waits for the running one to finish.
            if (!manual && _busy)
                return;
            // Only a manual check reaches this loop while busy; it polls every 100 ms until the
            // running check ends.
            while (_busy)
                await Task.Delay(100);
            // Automatic and MandatoryOnly checks within a minute of the previous start are
            // dropped.
            if (!OverlayUpdatePolicy.BypassesThrottle(trigger)
                && DateTimeOffset.UtcNow - _lastCheck < TimeSpan.FromMinutes(1))
                return;

            _busy = true;
            // Stamped before the network call, so a failed check also counts against the throttle.
            _lastCheck = DateTimeOffset.UtcNow;
            var service = App.UpdateService;
            try
            {
                // A cached manifest that is already mandatory is reused instead of a second round trip.
                var fetched = service.Client.Available;
                // A cached manifest that is not mandatory is always refetched.
                if (fetched is null || !fetched.IsMandatoryFor(AlvefenUpdateService.BuildVersion))
                    fetched = await service.Client.CheckAsync();
                var manifest = fetched;
                if (manifest is null)
                {
                    // The server already refused this build, so the notice is shown even when no
                    // manifest was found.
                    if (trigger == UpdateCheckTrigger.ServerRequired)
                    {
                        ShowServerRequiredNotice(owner);
                        return;
                    }
                    // An automatic check, or one with no owner, stays silent when nothing newer
                    // exists.
                    if (manual && owner is not null)
                    {
                        NoticeDialogWindow.ShowMessage(owner, "Alvefen Update", Loc.T("Update_UpToDate"));
                    }
                    return;
                }

                var mandatory = OverlayUpdatePolicy.IsMandatory(
                    trigger, manifest.IsMandatoryFor(AlvefenUpdateService.BuildVersion));
                if (!OverlayUpdatePolicy.ShouldOffer(
                    trigger, mandatory, service.Client.PreviouslyAttempted(manifest.Version)))
                {
                    return;
                }

                var dialog = new UpdateOfferWindow(service, manifest, mandatory, owner);
                // ShowDialog blocks and _busy stays true until the window closes, so other
                // non-manual checks skip and manual ones wait.
                dialog.ShowDialog();
                return;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                UpdatePaths.Log("update UI check failed: " + ex.GetType().Name);
                // A server refusal is exactly when a mandatory update must be visible.
                if (trigger == UpdateCheckTrigger.ServerRequired)
                {
                    ShowServerRequiredNotice(owner);
                    return;
                }
                if (manual && owner is not null)
                {
                    NoticeDialogWindow.ShowMessage(owner, "Alvefen Update", Loc.T("Update_CheckFailed"));
                }
                return;
            }
            finally
            {
                // Cleared on every path, including the early returns and the caught failure.
                _busy = false;
            }
        }

        private static void ShowServerRequiredNotice(Window? owner)
        {
            // A burst of refused calls must not stack notices: one, then silence for this session.
            if (_serverRequiredNoticeShown || owner is null)
                return;
            // Set only when a notice is actually shown; a null owner does not use up the one
            // notice.
            _serverRequiredNoticeShown = true;
            NoticeDialogWindow.ShowMessage(owner, "Alvefen Update", Loc.T("Ov_Error_UpdateRequired"));
        }
    }
}
