using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Windows;
using SWindow = System.Windows.Window;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alvefen.Contracts;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay
{
    /// <summary>AldaDex admin workspace — player management, map, team, garage, wallet, activity/logs, announcements, tickets and server config for owners and admins.</summary>
    public partial class AdminPanelWindow : SWindow
    {
        // ---- aldadex.eu Web Admin tab -------------------------------------------------------------------

        /// <summary>
        /// Creates the CoreWebView2 on first use with the dedicated Web Admin profile folder. Concurrent callers wait
        /// for the running initialisation instead of starting a second one.
        /// </summary>
        private async Task<bool> EnsureWebViewCoreAsync()
        {
            // Fast path: _webAdminReady becomes true only after all four core handlers are
            // attached.
            if (_webAdminReady) return true;
            // Another caller is mid-initialisation, so this call polls every 50 ms until that
            // attempt's finally clears the flag and then reports its outcome. If that attempt
            // failed, the waiters also get false, and a later call starts a fresh attempt.
            if (_webAdminInitializing)
            {
                while (_webAdminInitializing) await Task.Delay(50);
                return _webAdminReady;
            }

            // Set before the first await, so any caller arriving while CreateAsync runs takes the
            // waiting branch instead of creating a second environment.
            _webAdminInitializing = true;
            try
            {
                // WebResetSession_Click deletes this same folder path, so the two must stay
                // identical.
                var userDataDir = Path.Combine(OverlayEdition.LocalOverlayDir, "WebView2", "Admin");
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                // Kept so popups can reuse the same environment and profile, and so a session
                // reset can subscribe to BrowserProcessExited.
                _webAdminEnvironment = environment;
                await _webAdminBrowser.EnsureCoreWebView2Async(environment);
                var core = _webAdminBrowser.CoreWebView2;
                core.NavigationStarting += WebAdmin_NavigationStarting;
                core.NavigationCompleted += WebAdmin_NavigationCompleted;
                core.NewWindowRequested += WebAdmin_NewWindowRequested;
                core.WebMessageReceived += WebAdmin_WebMessageReceived;
                _webAdminReady = true;
                // The identity hash of the core object tells instances apart in the log across
                // session resets.
                LogWebAdmin($"CoreWebView2 instance created, hash={System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(core)}");
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged; the overlay shows a localised
                // message rather than the exception text.
                LogWebAdmin("WebView2 init failed: " + ex.GetType().Name + ": " + ex.Message);
                ShowWebAdminError(Loc.T("AdminUi_WebAdmin_BrowserUnavailable"));
                return false;
            }
            finally
            {
                // Cleared on both success and failure, so polling waiters always stop.
                _webAdminInitializing = false;
            }
        }

        /// <summary>
        /// The server id is percent-escaped; for example "abc 1" gives AldaDexOrigin +
        /// "/dashboard/servers/abc%201". A null or blank id falls back to the origin root with a
        /// trailing slash.
        /// </summary>
        internal static string BuildHomeUrl(string? aldaDexServerId) =>
            !string.IsNullOrWhiteSpace(aldaDexServerId)
                ? $"{AldaDexOrigin}/dashboard/servers/{Uri.EscapeDataString(aldaDexServerId)}"
                : AldaDexOrigin + "/";

        /// <summary>
        /// Recomputed on every read, so it follows any change to _context.AldaDexServerId.
        /// </summary>
        private string HomeUrl => BuildHomeUrl(_context.AldaDexServerId);

        /// <summary>Pure direct player route for the desktop-selected Steam ID ("open selected player page" button).</summary>
        internal static string? BuildSelectedPlayerUrl(string? aldaDexServerId, string? steamId) =>
            !string.IsNullOrWhiteSpace(aldaDexServerId) && !string.IsNullOrWhiteSpace(steamId)
                ? $"{AldaDexOrigin}/dashboard/servers/{Uri.EscapeDataString(aldaDexServerId)}/players/{Uri.EscapeDataString(steamId)}"
                : null;

        /// <summary>Pure support-ticket detail route.</summary>
        internal static string? BuildTicketUrl(string? aldaDexServerId, string? ticketId) =>
            !string.IsNullOrWhiteSpace(aldaDexServerId) && !string.IsNullOrWhiteSpace(ticketId)
                ? $"{AldaDexOrigin}/dashboard/servers/{Uri.EscapeDataString(aldaDexServerId)}/tickets/{Uri.EscapeDataString(ticketId)}"
                : null;

        /// <summary>Pure route into a top-level server manager sub-page ("garages", "bank", ...).</summary>
        internal static string? BuildServerSubPageUrl(string? aldaDexServerId, string? subPage) =>
            !string.IsNullOrWhiteSpace(aldaDexServerId) && !string.IsNullOrWhiteSpace(subPage)
                ? $"{AldaDexOrigin}/dashboard/servers/{Uri.EscapeDataString(aldaDexServerId)}/{Uri.EscapeDataString(subPage)}"
                : null;

        /// <summary>Pure ticket-id extraction from an already-allowed dashboard URL; null when the URL is not a ticket page.</summary>
        internal static string? ExtractTicketIdFromUrl(string url)
        {
            // Relative URLs and URLs on hosts other than the dashboard host yield null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsAldaDexHost(uri.Host))
                return null;
            // The pattern is unanchored and stops at the next slash. A path
            // "/dashboard/servers/s1/tickets/T%2042/notes" captures "T%2042", which the next line
            // unescapes to "T 42".
            var match = Regex.Match(uri.AbsolutePath, @"/dashboard/servers/[^/]+/tickets/([^/]+)");
            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
        }

        private void NavigateToSelectedPlayer()
        {
            // Selected is used as the Steam ID. With no server id or no selection, nothing is
            // navigated.
            var url = BuildSelectedPlayerUrl(_context.AldaDexServerId, Selected);
            if (url is null) return;
            NavigateWebAdmin(url);
        }

        private void NavigateHome() => NavigateWebAdmin(HomeUrl);

        private void NavigateWebAdmin(string url)
        {
            // Before the core exists the request is dropped; this path never starts
            // initialisation.
            if (!_webAdminReady) return;
            // Hides a previous load-failure overlay so the new page is visible.
            _webAdminError.Visibility = Visibility.Collapsed;
            _webAdminBrowser.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Runs a script that is expected to post back a web message with the same correlationId.
        /// Returns that message's raw payload JSON, or null when initialisation fails, the script
        /// reports an error or sends no payload, 6 seconds pass, the caller cancels, or
        /// DisposeWebAdmin runs.
        /// </summary>
        private async Task<string?> ExecuteAsyncScriptViaWebMessageAsync(string script, string correlationId, CancellationToken ct)
        {
            if (!await EnsureWebViewCoreAsync()) return null;

            // Continuations run asynchronously, so completing this source from the message handler
            // does not run the awaiting caller inline inside the WebView2 event.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the script runs, so a fast reply finds it. A duplicate
            // correlationId overwrites the earlier entry.
            _pendingAsyncScriptResults[correlationId] = tcs;
            try
            {
                // The result comes from the posted web message, not from this call's return value.
                _webAdminBrowser.CoreWebView2.ExecuteScriptAsync(script);
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Linked to ct, so whichever fires first, the timeout or the caller's token,
                // resolves null. Because completion uses TrySetResult, a message arriving after
                // that has no effect.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(6));
                using var reg = timeoutCts.Token.Register(() => tcs.TrySetResult(null));
                return await tcs.Task;
            }
            finally
            {
                // Removed on every exit path, so later replies carrying this id are logged as
                // stale and ignored.
                _pendingAsyncScriptResults.Remove(correlationId);
            }
        }

        /// <summary>
        /// Receives the Web->Desktop result for <see cref="ExecuteAsyncScriptViaWebMessageAsync"/>. Only messages of the
        /// known result types with a pending correlation id are consumed; everything else is ignored.
        /// </summary>
        private void WebAdmin_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the main dashboard frame may report anything Desktop acts on.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source)
                || !IsAllowedHost(source.Host))
            {
                // Only the host and path of the sending frame reach the log.
                LogWebAdmin("WebMessageReceived from disallowed origin, ignored: " + DescribeUriForLog(e.Source));
                return;
            }

            string json;
            // WebMessageAsJson is read instead of a string accessor, so the parser below always
            // receives JSON text.
            try { json = e.WebMessageAsJson; }
            catch (Exception ex)
            {
                // Non-JSON (a string) posted message, or a WebView2 read failure: fail closed, never trust the message shape.
                LogWebAdmin("WebMessageReceived: could not read WebMessageAsJson: " + ex.Message);
                return;
            }

            try
            {
                // Expected shape: an object with string "type" and "correlationId", an optional
                // string "error" and an optional "payload" of any JSON kind.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return;
                string type = typeEl.GetString()!;
                // Only the two result types are consumed; other page messages return here without
                // touching any pending entry.
                if (type != "alvefen-admin-discovery-result" && type != "alvefen-admin-write-result") return;
                if (!root.TryGetProperty("correlationId", out var corrEl) || corrEl.ValueKind != JsonValueKind.String) return;
                string? correlationId = corrEl.GetString();
                if (correlationId is null || !_pendingAsyncScriptResults.TryGetValue(correlationId, out var pending))
                {
                    LogWebAdmin("WebMessageReceived: unknown/stale correlationId, ignored (type=" + type + ")");
                    return;
                }
                // Removed immediately as well as in the caller's finally, so a second message with
                // the same id is treated as stale.
                _pendingAsyncScriptResults.Remove(correlationId);

                // An error string takes precedence over any payload in the same message.
                if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                {
                    LogWebAdmin("WebMessageReceived [" + correlationId + "] script reported an error: " + errEl.GetString());
                    pending.TrySetResult(null);
                    return;
                }
                // The payload is passed on as raw JSON text; for example, payload {"n":1} yields
                // the string {"n":1}, and an explicit JSON null yields the text "null" rather than
                // a null result.
                if (root.TryGetProperty("payload", out var payloadEl))
                    pending.TrySetResult(payloadEl.GetRawText());
                else
                    pending.TrySetResult(null);
            }
            catch (Exception ex)
            {
                // Covers JSON parse failures; the pending entry (if any) is left for the timeout.
                LogWebAdmin("WebMessageReceived: malformed message, ignored: " + ex.Message);
            }
        }

        // Every main-frame navigation is top-level WebView2 navigation. Unknown targets hand off to the
        // default browser instead of loading arbitrary internet content inside the admin tab.
        private void WebAdmin_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // This handler is also attached to popup cores, so the same host rule applies in
            // popups.
            LogWebAdmin("NavigationStarting " + DescribeUriForLog(e.Uri));
            // URIs that cannot be parsed as absolute are treated the same as disallowed hosts.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !IsAllowedHost(uri.Host))
            {
                LogWebAdmin("NavigationStarting BLOCKED -> external browser: " + DescribeUriForLog(e.Uri));
                e.Cancel = true;
                SafeBrowserLauncher.TryOpen(e.Uri);
            }
        }

        private void WebAdmin_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Source is read null-conditionally because the core may not be available when this
            // logs.
            LogWebAdmin($"NavigationCompleted success={e.IsSuccess} status={e.HttpStatusCode} {DescribeUriForLog(_webAdminBrowser.CoreWebView2?.Source)}");
            // The error overlay is shown, but a pending awaiter is still completed below with
            // false.
            if (!e.IsSuccess)
                ShowWebAdminError(Loc.T("AdminUi_WebAdmin_LoadFailed"));
            // Captured before completion because _pendingNavigation is cleared only in
            // NavigateAndWaitAsync's finally, not here.
            bool resolvedPendingNav = _pendingNavigation is not null;
            _pendingNavigation?.TrySetResult(e.IsSuccess);
            // A successful navigation with no pending awaiter was started by the user inside the page.
            if (!resolvedPendingNav && e.IsSuccess)
                OnUserNavigatedInWebAdmin();
        }

        /// <summary>
        /// Awaitably navigates the main frame and waits for the resulting NavigationCompleted event. One navigation
        /// at a time: a second call replaces the awaiter rather than queueing. Cancellation abandons the wait only.
        /// </summary>
        private async Task<bool> NavigateAndWaitAsync(string url, CancellationToken ct)
        {
            // Returns false without navigating when the core cannot be created.
            if (!await EnsureWebViewCoreAsync()) return false;

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Any earlier awaiter is replaced without being completed, so it can finish only
            // through its own cancellation token.
            _pendingNavigation = tcs;
            try
            {
                _webAdminError.Visibility = Visibility.Collapsed;
                _webAdminBrowser.CoreWebView2.Navigate(url);
                // Cancellation resolves false but does not stop the navigation already started.
                using var reg = ct.Register(() => tcs.TrySetResult(false));
                return await tcs.Task;
            }
            catch
            {
                // Any exception from starting the navigation yields false instead of propagating.
                return false;
            }
            finally
            {
                // Cleared only if no newer call has installed its own awaiter in the meantime.
                if (ReferenceEquals(_pendingNavigation, tcs)) _pendingNavigation = null;
            }
        }

        /// <summary>
        /// Pure check used after a player page navigation: did the browser land on the page Desktop asked for?
        /// Compares origin+path only (never queries/fragments).
        /// </summary>
        internal static bool UrlMatchesPlayerPage(string? landedUrl, string? targetUrl)
        {
            // Blank or non-absolute inputs never match.
            if (string.IsNullOrWhiteSpace(landedUrl) || string.IsNullOrWhiteSpace(targetUrl)) return false;
            if (!Uri.TryCreate(landedUrl, UriKind.Absolute, out var landed) || !Uri.TryCreate(targetUrl, UriKind.Absolute, out var target)) return false;
            // Host case and query or fragment are ignored. For example, ".../players/765?tab=x"
            // and ".../players/765#top" on the same host give equal left parts, so the result is
            // true; the comparison is case-insensitive on the path too, but a trailing slash on
            // only one side makes it false.
            return string.Equals(landed.GetLeftPart(UriPartial.Path), target.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);
        }

        // Close the login popup once the sign-in flow returns to the first-party origin.
        private void WebAdminPopup_NavigationCompleted(Window popup, CoreWebView2 popupCore, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Logs host and path only, like the main-frame handlers.
            LogWebAdmin($"Popup NavigationCompleted success={e.IsSuccess} status={e.HttpStatusCode} {DescribeUriForLog(popupCore.Source)}");
            if (!e.IsSuccess) return;
            // Failed loads, and intermediate sign-in pages on other allowed hosts, keep the popup
            // open. Only the dashboard host itself (IsAldaDexHost, not IsAllowedHost) ends the
            // flow.
            if (!Uri.TryCreate(popupCore.Source, UriKind.Absolute, out var uri) || !IsAldaDexHost(uri.Host)) return;

            LogWebAdmin("Popup returned to aldadex.eu -> closing popup and refreshing main Admin tab.");
            // Closing runs the popup's Closed handler, which clears _webAdminPopup and disposes
            // its browser.
            popup.Close();
            // The main tab reloads so it picks up the sign-in state stored in the shared profile.
            if (_webAdminReady) _webAdminBrowser.CoreWebView2.Reload();
        }

        // `window.open`, `target="_blank"` and any other new-window request never get a real browser window
        // handed to us. Allowed hosts get a bounded popup sharing the Web Admin environment; others open externally.
        private void WebAdmin_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            LogWebAdmin("NewWindowRequested " + DescribeUriForLog(e.Uri));
            // Disallowed or unparseable targets go to the external browser, and no popup is
            // created.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !IsAllowedHost(uri.Host))
            {
                LogWebAdmin("NewWindowRequested BLOCKED -> external browser: " + DescribeUriForLog(e.Uri));
                e.Handled = true;
                SafeBrowserLauncher.TryOpen(e.Uri);
                return;
            }

            // Handled stops WebView2 from opening its own window. The deferral keeps the request
            // open while the popup core is created asynchronously.
            e.Handled = true;
            var deferral = e.GetDeferral();
            // The task is discarded because OpenAllowedPopupAsync catches its own exceptions and
            // always completes the deferral.
            _ = OpenAllowedPopupAsync(e, deferral);
        }

        private async Task OpenAllowedPopupAsync(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral deferral)
        {
            try
            {
                // Only one popup exists at a time; closing the previous one runs its Closed
                // handler before the replacement is stored.
                _webAdminPopup?.Close();

                var popupBrowser = new WebView2();
                // A fixed 480×640 window, owned by and centred over the admin panel, so it closes
                // and minimises with it.
                var popup = new SWindow
                {
                    Title = Loc.T("AdminUi_WebAdmin_LoginTitle"),
                    Width = 480,
                    Height = 640,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = popupBrowser
                };

                _webAdminPopup = popup;
                // Each popup disposes its own browser when closed; the reference is cleared only
                // if it still points to this popup, since a newer popup may already have replaced
                // it.
                popup.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_webAdminPopup, popup)) _webAdminPopup = null;
                    try { popupBrowser.Dispose(); }
                    catch { }
                };

                popup.Show();
                // Reuse the already-prepared shared environment.
                await popupBrowser.EnsureCoreWebView2Async(_webAdminEnvironment);
                var popupCore = popupBrowser.CoreWebView2;
                // The same host filter as the main frame, so popup navigations to unknown hosts
                // also go external.
                popupCore.NavigationStarting += WebAdmin_NavigationStarting;
                // The popup and its core are captured so the completion handler can close exactly
                // this window.
                popupCore.NavigationCompleted += (_, args) => WebAdminPopup_NavigationCompleted(popup, popupCore, args);
                // MUST stay set before the deferral completes.
                e.NewWindow = popupCore;
            }
            catch
            {
                // Best-effort: even on failure the deferral below must complete.
            }
            finally
            {
                // Completed on success and failure alike, so the page's new-window request never
                // stays pending.
                deferral.Complete();
            }
        }

        private void ShowWebAdminError(string message)
        {
            // The overlay stays visible until NavigateWebAdmin or NavigateAndWaitAsync hides it.
            _webAdminError.Visibility = Visibility.Visible;
            _webAdminErrorText.Text = message;
        }

        /// <summary>
        /// Diagnostic-only; never throws. Callers log only host+path via <see cref="DescribeUriForLog"/>.
        /// </summary>
        private static void LogWebAdmin(string line)
        {
            try
            {
                // One line is appended per call, with a local timestamp to the millisecond and a
                // "\n" ending. Directory creation or write failures are swallowed.
                var path = Path.Combine(OverlayEdition.LogsDir, "admin-diagnostics.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [WebAdmin] {line}\n");
            }
            catch
            {
            }
        }

        /// <summary>Pure diagnostic helper: host+path only, strips query/fragment and any user info. Never throws.</summary>
        internal static string DescribeUriForLog(string? rawUri)
        {
            // Relative, malformed or null input gives "(invalid-uri)".
            if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri)) return "(invalid-uri)";
            // User info, port, query and fragment are dropped; host "h" with path "/a/b" logs as
            // "h/a/b".
            return uri.Host + uri.AbsolutePath;
        }

        // ---- WebView2 chrome-less toolbar -----------------------------------------------------------------

        private void WebBack_Click(object sender, RoutedEventArgs e)
        { if (_webAdminReady && _webAdminBrowser.CoreWebView2.CanGoBack) _webAdminBrowser.CoreWebView2.GoBack(); }

        /// <summary>
        /// Like the other toolbar buttons, this does nothing until the core is ready.
        /// </summary>
        private void WebForward_Click(object sender, RoutedEventArgs e)
        { if (_webAdminReady && _webAdminBrowser.CoreWebView2.CanGoForward) _webAdminBrowser.CoreWebView2.GoForward(); }

        /// <summary>
        /// Reloads the current page, which may be a user-navigated page rather than home.
        /// </summary>
        private void WebRefresh_Click(object sender, RoutedEventArgs e)
        { if (_webAdminReady) _webAdminBrowser.CoreWebView2.Reload(); }

        /// <summary>
        /// Home uses the current server id, or the origin root when none is set.
        /// </summary>
        private void WebHome_Click(object sender, RoutedEventArgs e) => NavigateHome();

        /// <summary>
        /// Retry goes home rather than re-requesting the URL that failed.
        /// </summary>
        private void WebRetry_Click(object sender, RoutedEventArgs e) => NavigateHome();

        /// <summary>
        /// Opens the selected player's page from outside the tab.
        /// </summary>
        private void WebOpenPlayer_Click(object sender, RoutedEventArgs e)
        {
            // Switches tabs first; if the core is not ready yet, the navigation below is dropped.
            SelectTab("WebAdmin");
            NavigateToSelectedPlayer();
        }

        // ---- Session teardown -----------------------------------------------------------------------------

        /// <summary>
        /// Unhooks and disposes the Web Admin browser and fails any pending script results.
        /// </summary>
        private void DisposeWebAdmin()
        {
            // The popup closes even when the main core was never created.
            _webAdminPopup?.Close();
            // Without a core there are no handlers to unhook and no browser to dispose here.
            if (!_webAdminReady) return;
            try
            {
                _webAdminBrowser.CoreWebView2.NavigationStarting -= WebAdmin_NavigationStarting;
                _webAdminBrowser.CoreWebView2.NavigationCompleted -= WebAdmin_NavigationCompleted;
                _webAdminBrowser.CoreWebView2.NewWindowRequested -= WebAdmin_NewWindowRequested;
                _webAdminBrowser.CoreWebView2.WebMessageReceived -= WebAdmin_WebMessageReceived;
            }
            catch
            {
                // Best-effort: the control is disposed immediately below anyway.
            }
            // After this, _webAdminReady is false, so the toolbar and NavigateWebAdmin ignore
            // input.
            _webAdminBrowser.Dispose();
            _webAdminReady = false;
            // Pending script calls resolve null at once instead of waiting out their 6-second
            // timeout; values are copied before the loop.
            foreach (var pending in _pendingAsyncScriptResults.Values.ToList()) pending.TrySetResult(null);
            _pendingAsyncScriptResults.Clear();
        }

        /// <summary>
        /// async void event handler: failures inside the try are logged, and the tab reload at the
        /// end runs either way.
        /// </summary>
        private async void WebResetSession_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminUi_WebAdmin_ResetTitle"), Loc.T("AdminUi_WebAdmin_ResetText"), Loc.T("AdminUi_WebAdmin_ResetButton"), AdminText.Cancel))
                return;
            try
            {
                // The profile folder stays locked until the browser processes have exited.
                var browserExited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribed before DisposeWebAdmin so the exit event cannot be missed. With no
                // live core there is no process to wait for, so the wait completes immediately.
                if (_webAdminReady && _webAdminEnvironment is { } environment)
                    environment.BrowserProcessExited += (_, _) => browserExited.TrySetResult(true);
                else
                    browserExited.TrySetResult(true);
                // Disposing the control lets the browser processes exit and release the profile
                // folder.
                DisposeWebAdmin();
                await browserExited.Task;
                // Must match the profile path built in EnsureWebViewCoreAsync.
                var profileDir = Path.Combine(OverlayEdition.LocalOverlayDir, "WebView2", "Admin");
                if (Directory.Exists(profileDir))
                    Directory.Delete(profileDir, recursive: true);
            }
            catch (Exception ex)
            {
                LogWebAdmin("Session reset failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Runs the tab-selected logic again whether or not the reset succeeded.
            _ = OnWebAdminTabSelectedAsync();
        }

        // ---- Role-aware Admin Wheel -----------------------------------------------------------------------

        internal bool CanUseWheel =>
            IsLoaded && !_accessRevoked && !_closed.IsCancellationRequested && FirstAllowedTab() != "None";

        private void SyncAdminWheel()
        {
            // Prefers the owning MainWindow, then App.OverlayWindow; if neither exists, nothing is
            // updated.
            if ((Owner as MainWindow ?? App.OverlayWindow) is { } overlay) overlay.SetAdminWheelEnabled(CanUseWheel);
        }

        private void MarkWheelAnchor(string key)
        {
            // Stores the current target in _wheelAnchors under this key, replacing any earlier
            // entry.
            _wheelAnchors[key] = (FrameworkElement)CurrentTarget;
        }

        internal void OpenWheel()
        {
            // The same gate is checked again per action in AdminWheelAvailability and at run time.
            if (!CanUseWheel) return;
            var profile = Preferences.ActionWheelRules.Normalize(App.Settings.AdminWheel);
            var player = _players.SelectedItem as PlayerRow;
            var targetSteamId = player?.Player.SteamId;
            // Player slots are used only when the selected row has a Steam ID; otherwise general
            // slots are used. Unknown or hidden ids become null entries in the list.
            var segments = (targetSteamId is null ? profile.GeneralSlots : profile.PlayerSlots)
                .Select(id => AdminSegment(id, targetSteamId))
                .ToList();
            // The subtitle shows "name · SteamId" for a selected player.
            var subtitle = player is null ? Loc.T("Wheel_Admin_NoPlayer") : player.Name + " · " + player.Player.SteamId;
            // targetSteamId is captured in the callback, so an action targets the player selected
            // when the wheel opened; RunAdminWheelAction refuses it if the selection changed since
            // then.
            var wheel = new ActionWheelWindow(
                "admin",
                segments,
                profile.Mode,
                App.Settings.ActionWheel.Scale,
                App.Settings.ActionWheel.Opacity,
                Loc.T(targetSteamId is null ? "Wheel_Admin_Title" : "Wheel_Admin_PlayerTitle"),
                subtitle,
                HotkeyService.MainVirtualKey(App.Settings.AdminWheelHotkey),
                id => RunAdminWheelAction(id, targetSteamId));
            // Positioned at the pointer using this window's horizontal DPI scale.
            wheel.ShowAtPointer(VisualTreeHelper.GetDpi(this).DpiScaleX);
        }

        private ActionWheelWindow.Segment? AdminSegment(string id, string? steamId)
        {
            var action = ActionWheelCatalog.Find(id);
            // Ids missing from ActionWheelCatalog produce no segment.
            if (action is null) return null;
            var (visible, enabled, hint) = AdminWheelAvailability(id, steamId);
            // Hidden actions are omitted; disabled but visible ones stay and carry their hint.
            if (!visible) return null;
            return new(id, Loc.T(action.LabelKey), action.Glyph, enabled, action.Destructive, hint);
        }

        private (bool Visible, bool Enabled, string? Hint) AdminWheelAvailability(string id, string? steamId)
        {
            if (!CanUseWheel) return (false, false, null);
            // The same scope value is passed by reference to whichever plan helper handles the id.
            var scope = new WheelPlanScope { steamId = steamId };
            switch (id)
            {
                // General actions are resolved first and need no selected player.
                case "admin.players": return PlanForTab("Players", ref scope);
                case "admin.map": return PlanForTab("Map", ref scope);
                case "admin.server": return PlanForTab("Server", ref scope);
                case "admin.announcements": return PlanForGroup("Communication", ref scope);
                case "admin.activity": return PlanForGroup("Activity", ref scope);
                case "admin.tickets": return PlanForTab("Support", ref scope);
                case "admin.team": return PlanForTab("Team", ref scope);
                case "admin.webadmin": return PlanForTab("WebAdmin", ref scope);
            }
            // Every remaining action is player-specific, so none of them is shown without a
            // target.
            if (steamId is null) return (false, false, null);
            switch (id)
            {
                case "admin.player.details": return PlanForTab("Players", ref scope);
                case "admin.player.garage": return PlanForTab("Garage", ref scope);
                case "admin.player.wallet": return PlanForTab("Wallet", ref scope);
                case "admin.player.map": return PlanForTab("Map", ref scope);
                // Whole-section actions additionally need the real section on the player page.
                case "admin.player.character": return PlanForAnyOf(new[] { AdminCapability.SetCharacter }, ref scope);
                case "admin.player.supply": return PlanForAnyOf(new[] { AdminCapability.SetStamina, AdminCapability.SetNutrition }, ref scope);
                case "admin.player.messages": return PlanForAnyOf(new[] { AdminCapability.SendDirectMessage, AdminCapability.WarnPlayer, AdminCapability.RevokeWarning }, ref scope);
                case "admin.player.moderation": return PlanForAnyOf(new[] { AdminCapability.KickPlayer, AdminCapability.SlayPlayer, AdminCapability.BanPlayer }, ref scope);
                case "admin.player.kick":
                    {
                        (bool Visible, bool Enabled, string? Hint) kick = PlanForCapability(AdminCapability.KickPlayer, ref scope);
                        // An enabled kick is held back while the online state is still unknown and disabled when the
                        // player is known to be offline.
                        if (kick.Enabled && PlayerOnline(steamId) is null) return (true, false, Loc.T("Wheel_Hint_Checking"));
                        // If the cached detail for this player says Online is false, it is
                        // disabled with the offline text; a kick plan that is not enabled is
                        // returned unchanged.
                        if (kick.Enabled && PlayerOnline(steamId) == false) return (true, false, AdminText.PlayerOffline);
                        return kick;
                    }
                case "admin.player.slay": return PlanForCapability(AdminCapability.SlayPlayer, ref scope);
                default: return (false, false, null);
            }
        }

        // Verified + write-enabled, no probe launch.
        private bool Has(AdminCapability capability) =>
            AdminSessionHost is { } host && host.Capabilities.GetValueOrDefault(capability) == AdminCapabilityState.Verified && CanWrite(capability);

        // Online state of the currently loaded player bundle, or null while it is unknown.
        private bool? PlayerOnline(string? steamId)
        {
            // Only the cached detail of the bundle loaded for this exact Steam ID counts; any
            // other case is unknown.
            if (_bundleSteamId == steamId && _cachedDetail is { } detail) return detail.Online;
            return null;
        }

        private bool RunAdminWheelAction(string id, string? steamId)
        {
            // Availability is checked again at run time because permissions or online state may
            // have changed since the wheel opened.
            if (!AdminWheelAvailability(id, steamId).Enabled) { Notice(Loc.T("Wheel_Admin_NotAvailable")); return false; }
            // Also refused when the player is no longer in _data, not only when the selection
            // moved.
            if (steamId is not null && (Selected != steamId || _data.All(p => p.SteamId != steamId)))
            { Notice(Loc.T("Wheel_Admin_TargetChanged")); return false; }
            BringPanelToFront();
            switch (id)
            {
                case "admin.players":
                case "admin.player.details":
                    SelectTab("Players");
                    ScrollDetailTop();
                    return true;
                case "admin.map":
                case "admin.player.map":
                    SelectTab("Map");
                    return true;
                case "admin.server":
                    SelectTab("Server");
                    return true;
                case "admin.announcements":
                    _serverGroup = "Communication";
                    SelectTab("Server");
                    return true;
                case "admin.activity":
                    _serverGroup = "Activity";
                    SelectTab("Server");
                    return true;
                case "admin.tickets":
                    SelectTab("Support");
                    return true;
                case "admin.team":
                    SelectTab("Team");
                    return true;
                case "admin.webadmin":
                    SelectTab("WebAdmin");
                    return true;
                case "admin.player.garage":
                    SelectTab("Garage");
                    return true;
                case "admin.player.wallet":
                    SelectTab("Wallet");
                    return true;
                case "admin.player.supply":
                case "admin.player.character":
                case "admin.player.messages":
                case "admin.player.moderation":
                    // Sections on the Players page use the pending anchor: applied at once when
                    // already on Players, otherwise left in _pendingWheelAnchor while the tab
                    // switches.
                    _pendingWheelAnchor = id;
                    if (_tab != "Players") SelectTab("Players"); else ApplyPendingWheelAnchor();
                    return true;
                case "admin.player.kick":
                    // true means the kick flow started, not that it succeeded; confirmation and
                    // the write happen asynchronously.
                    _ = KickFromWheelAsync(steamId);
                    return true;
                case "admin.player.slay":
                    _ = SlayFromWheelAsync(steamId);
                    return true;
            }
            // Every id that AdminWheelAvailability can enable has a case above.
            return false;
        }

        private async Task KickFromWheelAsync(string? steamId)
        {
            var target = _data.FirstOrDefault(p => p.SteamId == steamId);
            // Falls back to the Steam ID when the row is missing or has a blank name.
            var name = target is not null && !string.IsNullOrWhiteSpace(target.Name) ? target.Name : steamId!;
            if (!ConfirmDialogWindow.Ask(this, Loc.T("Wheel_Admin_KickConfirmTitle"),
                    Loc.F("Wheel_Admin_KickConfirmText", name, steamId!), AdminText.Kick, AdminText.Cancel)) return;
            // Checked again after the modal confirmation, because the selection or permissions may
            // have changed while it was open.
            if (!StillTarget(steamId) || !StillAllowed("admin.player.kick", steamId)) return;
            if (!Guard(AdminCapability.KickPlayer)) return;
            // An unknown state counts as offline, so the kick is sent only when the cached detail
            // says the player is online.
            var online = PlayerOnline(steamId) ?? false;
            if (!online) { Notice(AdminText.PlayerOffline); return; }
            // Sent with an empty reason, cancelled when the panel closes, and passed the confirmed
            // online flag.
            var result = await AdminSessionHost!.KickPlayerAsync(steamId!, online, "", _closed.Token);
            // The outcome, success or failure, goes through the shared write-result reporting.
            await ReportWriteResultAsync(result, steamId);
        }
    }
}
