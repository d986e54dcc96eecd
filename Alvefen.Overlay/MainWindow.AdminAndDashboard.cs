/*
 * Handles the overlay's player action wheel, the admin panel hotkey and its access gate, and the
 * widgets that build the dashboard. Opening the admin panel either reuses a remembered gate and
 * re-checks it in the background, or runs a full check: an Alvefen access query, then an AldaDex
 * probe, with an optional sign-in and a platform-owner fallback. `_adminContextVersion` is shared
 * state: every close or hide bumps it, and each async step compares its captured copy after an
 * await so a stale result never shows or closes the wrong window. The dashboard half builds
 * sections, captions, vital rows or tiles and progress bars in code from theme resources, and
 * routes wheel input to the outer page scroller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.WebSockets;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using AldaDexAdmin = Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>Runs one player-wheel action (the identifier is the stable key, never display text): a tab swaps the overlay to that tab, <c>voice</c> toggles the voice widget, <c>support</c> opens the bottom support bar, <c>settings</c> opens the settings window. Refuses anything that is not available right now, and returns whether it acted.</summary>
        private bool RunPlayerWheelAction(string id)
        {
            // The pattern match refuses both a hidden and a disabled action, and also a null
            // availability result, because a null never matches the property pattern.
            if (PlayerWheelAvailability(id) is not { Visible: true, Enabled: true })
            {
                OverlayRuntimeLog.Live("UI ACTION WHEEL", id + " refused (not available anymore)");
                return false;
            }
            OverlayRuntimeLog.Live("UI ACTION WHEEL", "player run " + id);
            switch (id)
            {
                // Every tab id first brings the overlay up, so the wheel works even while the
                // overlay is hidden; the switch then happens only when the tab differs from the
                // current `_tab`.
                case "dashboard": case "storage": case "shop": case "map":
                case "quests": case "groups":
                    ShowOverlay();
                    // Tabs only swap while the gate is active.
                    if (IsGateActive && _tab != id) SetTab(id);
                    return true;
                // The voice and minimap toggles run but the method still returns false for them,
                // unlike the other handled actions.
                case "voice":
                    ToggleVoiceWidget();
                    return false;
                case "skin-editor":
                    OpenSkinEditorWindow();
                    return true;
                case "minimap":
                    ToggleMiniMap();
                    return false;
                case "support":
                    ShowOverlay();
                    SetSupportPanelOpen(true);
                    return true;
                case "settings":
                    ShowOverlay();
                    // Reuses the settings button handler with a fresh `RoutedEventArgs`, so the
                    // wheel follows exactly the same path as a click.
                    Settings_Click(this, new RoutedEventArgs());
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Registers or withdraws the admin wheel trigger key; withdrawing it also closes an open admin wheel.</summary>
        internal void SetAdminWheelEnabled(bool enabled)
        {
            // With no hotkey service yet, nothing is registered, but the wheel-closing step below
            // still runs.
            _hotkeys?.SetAdminWheelEnabled(enabled);
            if (!enabled)
            {
                var wheel = ActionWheelWindow.Open;
                // Only a wheel of kind "admin" is closed; an open player wheel is left alone, and
                // `CloseWithoutRun` closes it without running its selected action.
                if (wheel != null && wheel.Kind == "admin") wheel.CloseWithoutRun();
            }
        }

        internal void ApplyAdminWheelHotkey(string chord)
        {
            // The chord is normalised to its canonical form; a chord that fails to parse is saved
            // as an empty string, not as the raw text.
            App.Settings.AdminWheelHotkey = Preferences.HotkeyChord.Parse(chord)?.Canonical ?? "";
            App.SaveSettings();
            // Saving alone does not rebind anything; restarting the hotkeys makes the new chord
            // take effect.
            RestartHotkeys();
        }

        /// <summary>Tears down the panel: the remembered gate is invalidated AND the window closed, and a fetch that is still in flight cannot reopen it (see <see cref="_adminContextVersion"/>).</summary>
        private void CloseAdminPanel()
        {
            // Invalidating the gate means the next hotkey press cannot take the remembered fast
            // path and must run the full check.
            _adminGate.Invalidate();
            HideAdminPanel();
        }

        private void HideAdminPanel()
        {
            // Bumping the version is what cancels in-flight work: the toggle and the background
            // re-check both compare their captured version after every await and return when it
            // changed. Unlike `CloseAdminPanel`, the remembered gate is kept, so reopening can
            // still take the fast path.
            _adminContextVersion++;
            _adminWindow?.Close();
            _adminWindow = null;
        }

        /// <summary>Shows the panel once the player may administer it, logging the time from hotkey to shown. Shared by the remembered-gate path and the full access check so the log always names the real steps that happened.</summary>
        private AdminPanelWindow OpenAdminWindow(OverlayAdminAccessDto context, AldaDexAdmin.AldaDexServerAccess access, System.Diagnostics.Stopwatch clock, string path)
        {
            LogAdmin("ADMIN PANEL CREATE");
            var window = new AdminPanelWindow(App.AlvefenApi, context, access) { Owner = this, OpenClock = clock };
            _adminWindow = window;
            // A window that has been replaced can raise `Closed` late; the reference check keeps
            // that event from clearing the newer window's field.
            window.Closed += (_, _) => { if (ReferenceEquals(_adminWindow, window)) _adminWindow = null; };
            window.Show();
            LogAdmin("ADMIN PANEL SHOW");
            // `path` names which route opened the panel, e.g. "remembered access", "full check" or
            // "access changed", so the timing line shows which steps really ran.
            OverlayRuntimeLog.AdminOpen($"hotkey→shown {clock.ElapsedMilliseconds} ms ({path})");
            return window;
        }

        private AdminPanelWindow OpenOwnerModeWindow(OverlayAdminAccessDto context, System.Diagnostics.Stopwatch clock, string path)
        {
            LogAdmin("ADMIN PANEL CREATE (platform owner mode)");
            // Owner mode passes `true` instead of an AldaDex access object, giving the panel its
            // neutral Alvefen mode; the gate is never remembered for this window.
            var window = new AdminPanelWindow(App.AlvefenApi, context, true) { Owner = this, OpenClock = clock };
            _adminWindow = window;
            window.Closed += (_, _) => { if (ReferenceEquals(_adminWindow, window)) _adminWindow = null; };
            window.Show();
            OverlayRuntimeLog.AdminOpen($"hotkey→shown {clock.ElapsedMilliseconds} ms ({path}, platform owner mode)");
            return window;
        }

        /// <summary>Opens from the remembered context without any IPC when it is fresh enough, then re-checks quietly and closes the panel if the access was revoked. Returns false when there is no trustworthy remembered context, so the caller runs the full check instead.</summary>
        private bool TryOpenFromCachedGate(System.Diagnostics.Stopwatch clock)
        {
            // `TryGetFresh` is asked with the current UTC time, so a context older than the gate's
            // freshness window is not used and the caller runs the full check.
            if (!_adminGate.TryGetFresh(DateTimeOffset.UtcNow, out var context, out var access))
                return false;
            var window = OpenAdminWindow(context!, access!, clock, "remembered access");
            // Fire-and-forget: the panel is already showing, and the re-check closes or re-creates
            // it later. The version is read after `OpenAdminWindow`, which does not bump it, so
            // only a later hide or close makes this re-check stale.
            _ = RevalidateAdminAccessAsync(window, context!, access!, _adminContextVersion);
            return true;
        }

        private async Task RevalidateAdminAccessAsync(AdminPanelWindow window, OverlayAdminAccessDto shownContext, AldaDexAdmin.AldaDexServerAccess shownAccess, int version)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var api = await App.AlvefenApi!.GetAdminAccessAsync(CancellationToken.None);
                // The result is dropped when the panel was hidden, closed or replaced while the
                // query ran; the window identity check also covers a new window opened under the
                // same version.
                if (version != _adminContextVersion || !ReferenceEquals(_adminWindow, window)) return;

                string? denied = null;
                AldaDexAdmin.AdminGateDecision? decision = null;
                // Denials are checked in order: a failed query, then a linked staff role without a
                // policy, then a changed server set, and only then the AldaDex probe. The probe is
                // skipped whenever an earlier step already denied.
                if (!api.Ok || api.Value == null)
                    denied = DescribeAdminAccessError(api.Error);
                else if (AdminPanelWindow.IsLinkedStaffWithoutRolePolicy(api.Value) && !api.Value.PlatformOwnerMode)
                    denied = AdminText.NoRoleAccessHint;
                else if (!AldaDexAdmin.AdminOpenGate.SameServers(shownContext, api.Value))
                    denied = Loc.T("Ov_Admin_LoadFailed");
                else
                {
                    decision = await CheckAldaDexAccessAsync(api.Value);
                    // The same staleness check is repeated because the probe is a second await,
                    // during which the panel may have been closed.
                    if (version != _adminContextVersion || !ReferenceEquals(_adminWindow, window)) return;
                    if (!decision.IsAllowed) denied = decision.Message;
                }

                OverlayRuntimeLog.AdminOpen($"background re-check {clock.ElapsedMilliseconds} ms ({(denied == null ? "allowed" : "denied")})");
                if (denied != null)
                {
                    // A denial clears the remembered gate so the next hotkey press cannot reopen
                    // from it.
                    _adminGate.Deny();
                    HideAdminPanel();
                    // A probe denial can still end in owner mode when the fresh context allows
                    // platform-owner fallback; then the neutral panel opens in place of the
                    // revoked one. Denials from the earlier steps leave `decision` null and never
                    // take this branch.
                    if (decision != null && api.Value is { } denialContext && AldaDexAdmin.AdminGateDecision.WithPlatformOwnerFallback(decision, denialContext.PlatformOwnerMode).Outcome == AldaDexAdmin.AdminGateOutcome.PlatformOwner)
                    {
                        OpenOwnerModeWindow(denialContext, System.Diagnostics.Stopwatch.StartNew(), "background re-check");
                        return;
                    }
                    // The hidden-overlay toast is tried first; the modal notice is shown only when
                    // the overlay is visible.
                    if (!ShowAdminNoticeWhileHidden(denied))
                        NoticeDialogWindow.ShowMessage(this, "Alvefen Admin", denied);
                    return;
                }

                // Reaching here means the query succeeded and the probe allowed access, so both
                // values are non-null and the timestamp starts a new freshness period.
                _adminGate.Remember(api.Value!, decision!.Access!, DateTimeOffset.UtcNow);
                // When the AldaDex access differs from the one the window was built with, the
                // window is rebuilt instead of patched. For unchanged access, only the Alvefen
                // context is pushed into the open panel.
                if (!AldaDexAdmin.AdminOpenGate.SameAccess(shownAccess, decision.Access))
                {
                    LogAdmin("ADMIN ACCESS CHANGED: window re-created with the new AldaDex access");
                    HideAdminPanel();
                    OpenAdminWindow(api.Value!, decision.Access!, System.Diagnostics.Stopwatch.StartNew(), "access changed");
                    return;
                }
                window.ApplyAlvefenContext(api.Value!);
            }
            catch (Exception ex)
            {
                // A failed re-check forgets the gate but leaves the shown panel open; only the
                // exception type is logged.
                _adminGate.Deny();
                LogAdmin("ADMIN BACKGROUND RECHECK FAILED: " + ex.GetType().Name);
            }
        }
        /// <summary>
        /// The admin hotkey acts as a toggle: a press while the panel is open hides it, keeping the
        /// remembered gate. Otherwise the panel opens, from the gate or through the full check.
        /// </summary>
        private async Task ToggleAdminPanelAsync()
        {
            LogAdmin("ADMIN HOTKEY FIRED");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Hiding is checked before the opening guard, so a press while a panel is shown always
            // closes it.
            if (_adminWindow != null)
            {
                HideAdminPanel();
                return;
            }
            // `_adminOpening` makes repeated presses during a slow check no-ops; it is reset in
            // the finally block on every exit, including the fast path and exceptions.
            if (_adminOpening)
            {
                LogAdmin("ADMIN TOGGLE SKIPPED: already opening");
                return;
            }
            var api = App.AlvefenApi;
            if (api == null)
            {
                LogAdmin("ADMIN TOGGLE SKIPPED: no session (App.AlvefenApi is null)");
                return;
            }
            _adminOpening = true;
            // The version captured here is the one every later step compares against; a hide or
            // close during the awaits makes the toggle give up silently.
            var version = _adminContextVersion;
            try
            {
                // Fast path: when the last successful gate for this account is still fresh, open straight from it — no loading toast, no IPC. The full check below is then skipped, not dropped.
                if (TryOpenFromCachedGate(clock))
                    return;

                // The loading toast is attached to this window only while it is loaded and
                // visible; otherwise it is shown without an owner.
                ToastWindow.ShowMessage(IsLoaded && IsVisible ? this : null, Loc.T("Ov_Admin_Opening"), false);

                // When the remembered context already names a server, the AldaDex probe and the fresh Alvefen query run side by side: a changed context simply discards the speculative probe.
                var guess = _adminGate.LastContext;
                // The probe only starts when the remembered context names an AldaDex server; its
                // task runs while the Alvefen query is awaited below.
                var speculativeProbe = !string.IsNullOrEmpty(guess?.AldaDexServerId)
                    ? CheckAldaDexAccessAsync(guess!)
                    : null;

                LogAdmin("ADMIN ACCESS CHECK START");
                var result = await api.GetAdminAccessAsync(CancellationToken.None);
                LogAdmin($"ADMIN ACCESS CHECK RESULT: Ok={result.Ok} ErrorCode={result.Error?.Code ?? "-"}");
                OverlayRuntimeLog.AdminOpen($"alvefen access {clock.ElapsedMilliseconds} ms (ok={result.Ok})");
                // Errors are not shown for a stale toggle either; the user already closed or
                // switched context.
                if (version != _adminContextVersion)
                {
                    LogAdmin("ADMIN TOGGLE ABORTED: context changed (server switch/close) during access check");
                    return;
                }
                if (!result.Ok || result.Value == null)
                {
                    // A null `result.Error` falls through to the generic load-failure text in
                    // `DescribeAdminAccessError`.
                    var msg = DescribeAdminAccessError(result.Error);
                    if (!ShowAdminNoticeWhileHidden(msg)) NoticeDialogWindow.ShowMessage(this, "Alvefen Admin", msg);
                    return;
                }
                var context = result.Value;
                // A linked staff member who is not a platform owner needs a role policy: a role with none stays locked, and no AldaDex query runs for it.
                if (AdminPanelWindow.IsLinkedStaffWithoutRolePolicy(context) && !context.PlatformOwnerMode)
                {
                    LogAdmin("ADMIN ROLE POLICY: none for this role");
                    if (!ShowAdminNoticeWhileHidden(AdminText.NoRoleAccessHint)) NoticeDialogWindow.ShowMessage(this, "Alvefen Admin", AdminText.NoRoleAccessHint);
                    return;
                }
                AldaDexAdmin.AdminGateDecision decision;
                // The speculative result is used only when the remembered and fresh contexts name
                // the same servers; otherwise a new probe runs and the speculative task is never
                // awaited.
                if (speculativeProbe != null && AldaDexAdmin.AdminOpenGate.SameServers(guess, context))
                    decision = await speculativeProbe;
                else
                    decision = await CheckAldaDexAccessAsync(context);
                LogAdmin($"ADMIN ALDADEX ACCESS: {decision.Outcome}");
                OverlayRuntimeLog.AdminOpen($"aldadex access {clock.ElapsedMilliseconds} ms ({decision.Outcome}{(speculativeProbe != null ? ", parallel" : "")})");
                // The sign-in dialog is offered only when the probe says a login is needed, a
                // server id exists, the player is not a platform owner and the toggle is still
                // current. A successful sign-in re-runs the probe once; a cancelled or failed
                // sign-in keeps the original decision.
                if (decision.Outcome == AldaDexAdmin.AdminGateOutcome.LoginRequired
                    && !string.IsNullOrWhiteSpace(context.AldaDexServerId)
                    && !context.PlatformOwnerMode
                    && version == _adminContextVersion
                    && await AldaDexAdminLoginWindow.SignInAsync(this, context.AldaDexServerId))
                {
                    decision = await CheckAldaDexAccessAsync(context);
                    LogAdmin($"ADMIN ALDADEX ACCESS after sign-in: {decision.Outcome}");
                }
                // Checked again because the probe and the sign-in dialog both awaited.
                if (version != _adminContextVersion)
                {
                    LogAdmin("ADMIN TOGGLE ABORTED: context changed during the AldaDex access check");
                    return;
                }
                // A platform owner without AldaDex access falls back to the panel's neutral Alvefen mode.
                decision = AldaDexAdmin.AdminGateDecision.WithPlatformOwnerFallback(decision, context.PlatformOwnerMode);
                if (decision.Outcome == AldaDexAdmin.AdminGateOutcome.PlatformOwner)
                {
                    LogAdmin("ADMIN PLATFORM OWNER MODE");
                    // Owner mode is not remembered: the gate is cleared so each later press
                    // repeats the full check.
                    _adminGate.Deny();
                    OpenOwnerModeWindow(context, clock, "full check");
                    return;
                }
                if (!decision.IsAllowed)
                {
                    _adminGate.Deny();
                    if (!ShowAdminNoticeWhileHidden(decision.Message)) NoticeDialogWindow.ShowMessage(this, "Alvefen Admin", decision.Message);
                    return;
                }
                // Only an allowed full check stores the gate, so the next press can use the fast
                // path.
                _adminGate.Remember(context, decision.Access!, DateTimeOffset.UtcNow);
                OpenAdminWindow(context, decision.Access!, clock, "full check");
                return;
            }
            catch (Exception ex)
            {
                // Any unexpected failure, in the query, the probe or window creation, ends with a
                // generic open-failed message rather than a silent hotkey.
                LogAdmin("ADMIN TOGGLE EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
                var msg = Loc.T("Ov_Admin_OpenFailed");
                if (!ShowAdminNoticeWhileHidden(msg)) NoticeDialogWindow.ShowMessage(this, "Alvefen Admin", msg);
                return;
            }
            finally
            {
                _adminOpening = false;
            }
        }

        /// <summary>While the overlay is hidden, a toast shows the message instead of leaving the hotkey silent.</summary>
        private bool ShowAdminNoticeWhileHidden(string message)
        {
            // Returns false when the overlay is on screen so the caller shows its modal notice
            // instead; true means the toast already carried the message.
            if (IsLoaded && IsVisible) return false;
            ToastWindow.ShowMessage(null, "Alvefen Admin: " + message, error: true);
            return true;
        }

        private async Task<AldaDexAdmin.AdminGateDecision> CheckAldaDexAccessAsync(OverlayAdminAccessDto context)
        {
            // The probe gets this window's native handle and is disposed when the method returns.
            using var probe = new AldaDexAdmin.AldaDexAccessProbe(new WindowInteropHelper(this).Handle);
            // The 30-second timeout covers the whole probe; when it fires, the cancellation is
            // caught and turned into an "Unknown" decision for that server rather than an
            // exception.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try { return await probe.CheckAsync(context.AldaDexServerId, context.ServerId, timeout.Token); }
            catch (OperationCanceledException) { return AldaDexAdmin.AdminGateDecision.From(context.AldaDexServerId, AldaDexAdmin.AldaDexAccessState.Unknown, null); }
        }

        internal static string DescribeAdminAccessError(ApiError? error)
        {
            // A null error has a null code and lands in the default arm. Session and permission
            // codes, including HTTP 401 and 403, all map to the same not-member text.
            return error?.Code switch
            {
                "provider_rate_limited" => Loc.T("Ov_Admin_RateLimited"),
                "forbidden" or "unauthorized" or "session_expired" or "http_403" or "http_401" => Loc.T("Admin_Gate_NotMember"),
                "provider_unavailable" or "provider_timeout" => Loc.T("Ov_Admin_AldaDexUnavailable"),
                _ => Loc.T("Ov_Admin_LoadFailed"),
            };
        }

        private static void LogAdmin(string line)
        {
            try
            {
                var path = Path.Combine(OverlayEdition.LogsDir, "admin-diagnostics.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Lines are stamped in local time to the millisecond and appended, so the file
                // holds the full timing history of each open.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
            }
            catch { }
        }

        private void ShowDashboardPinnedHost(bool show)
        {
            var v = show ? Visibility.Visible : Visibility.Collapsed;
            // Only writes when the visibility actually changes.
            if (DashboardPinnedHost.Visibility != v)
                DashboardPinnedHost.Visibility = v;
        }

        private void DashboardPinnedHost_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollDashboardBy(DashboardScroll.NotchesFromWpf(e.Delta));
            // Marking the event handled stops nested scrollers under the pinned host from taking
            // the wheel, so the whole page moves.
            e.Handled = true;
        }

        private void OnDashboardViewerWheel(object sender, Alvefen.Overlay.Dino3D.Dino3DWheelEventArgs e)
        {
            // Wheel input from the 3D viewer is ignored unless the dashboard tab is active and the
            // pinned host is visible.
            if (_tab != "dashboard" || DashboardPinnedHost.Visibility != Visibility.Visible) return;
            // Browser wheel deltas carry a mode (pixels, lines or pages), so they are converted by
            // a different rule than WPF's delta.
            ScrollDashboardBy(DashboardScroll.NotchesFromBrowser(e.DeltaY, e.DeltaMode));
        }

        /// <summary>Moves the dashboard page only — never a nested text scroller.</summary>
        private void ScrollDashboardBy(double notches)
        {
            // `OffsetAfter` receives the current offset and the scrollable height, so the target
            // is computed within the page's scroll range.
            var to = DashboardScroll.OffsetAfter(MainScroll.VerticalOffset, MainScroll.ScrollableHeight, notches);
            // Moves under a tenth of a pixel are skipped, e.g. at the top or bottom where the
            // target equals the current offset.
            if (Math.Abs(to - MainScroll.VerticalOffset) > 0.1)
                MainScroll.ScrollToVerticalOffset(to);
        }

        private void CenterContentArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width-only changes are ignored; only a new height refits the dashboard dino card.
            if (e.HeightChanged)
                FitDashboardDinoCard();
        }

        /// <summary>Lets a read-only viewer stretch to its host instead of keeping its own minimum height.</summary>
        internal static void FitReadOnlyViewerToHost(FrameworkElement viewer)
        {
            viewer.MinHeight = 0;
            viewer.VerticalAlignment = VerticalAlignment.Stretch;
            viewer.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        private static string DashboardGrowthCaptionText
        {
            // Upper-cased with the current UI culture, so culture-specific casing rules apply and
            // the text follows the active language each time it is read.
            get { return Loc.T("Dash_Growth").ToUpper(Loc.Culture); }
        }

        private void ApplyDashboardDinoCaptions()
        {
            var c = _dashboardDinoGrowthCaption;
            // The caption exists only after the dashboard card has been built; before that this
            // does nothing. The text is reassigned only when it differs.
            if (c != null && c.Text != DashboardGrowthCaptionText) c.Text = DashboardGrowthCaptionText;
        }

        /// <summary>Dashboard captions are built once and reused, so they retranslate when the language changes.</summary>
        private void EnsureDashboardCaptionLanguageHook()
        {
            // The flag guarantees a single subscription, however often the dashboard is rebuilt.
            if (_dashboardCaptionLanguageHooked) return;
            _dashboardCaptionLanguageHooked = true;
            Loc.LanguageChanged += () => ApplyDashboardDinoCaptions();
        }

        private Brush DashBrush(string key)
        {
            // `FindResource` searches this window and the application resources and throws when
            // the key is missing.
            return (Brush)FindResource(key);
        }

        private Border DashSection(UIElement content)
        {
            var section = new Border
            {
                Child = content,
                BorderBrush = DashBrush("NxBorderSubtle"),
                BorderThickness = new Thickness(1)
            };
            // The base style depends on the current view; `ApplyDashSectionStyle` can later
            // restyle the same border when the view changes.
            ApplyDashSectionStyle(section, IsExpandedView);
            return section;
        }

        private void ApplyDashSectionStyle(Border section, bool expanded)
        {
            // Expanded view uses larger corners, padding and spacing with its own card colors; the
            // compact view uses the shared stack gap for side padding.
            section.Background = DashBrush(expanded ? "NxExpandedCard" : "NxSurfaceRaised");
            section.BorderBrush = DashBrush(expanded ? "NxExpandedEdge" : "NxBorderSubtle");
            section.CornerRadius = new CornerRadius(expanded ? 16 : 10);
            section.Padding = expanded ? new Thickness(20, 18, 20, 18) : new Thickness(WidgetStackGap, 14, WidgetStackGap, 14);
            section.Margin = new Thickness(0, 0, 0, expanded ? 12 : 10);
        }

        private Grid DashCaption(string text, FrameworkElement right = null)
        {
            var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The star column takes the caption text and the auto column holds the optional
            // right-hand element, keeping it flush right.
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = text.ToUpper(Loc.Culture),
                FontFamily = DashFont,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = DashBrush("NxTextMuted")
            });
            if (right != null)
            {
                Grid.SetColumn(right, 1);
                header.Children.Add(right);
            }
            return header;
        }

        private TextBlock DashLiveState(bool live)
        {
            var state = new TextBlock
            {
                Text = live ? "● " + Loc.T("Dash_Live") : "○ " + Loc.T("Dash_LastKnown"),
                FontFamily = DashFont,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold
            };
            state.Foreground = DashBrush(live ? "NxSuccess" : "NxTextMuted");
            state.VerticalAlignment = VerticalAlignment.Center;
            return state;
        }

        private FrameworkElement DashVitalRow(string label, string value, double? percent, string color, bool mutedValue = false)
        {
            // In expanded view the row becomes a tile, so callers get either layout from one call.
            if (IsExpandedView)
                return DashVitalTile(label, value, percent, color, mutedValue);

            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 11) };
            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition());
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = DashFont,
                FontSize = 12.5,
                Foreground = DashBrush("NxTextSecondary")
            });
            var amount = new TextBlock
            {
                Text = value,
                FontFamily = DashFont,
                FontSize = 12.5,
                FontWeight = mutedValue ? FontWeights.Normal : FontWeights.SemiBold,
                Foreground = DashBrush(mutedValue ? "NxTextMuted" : "NxTextPrimary")
            };
            Grid.SetColumn(amount, 1);
            line.Children.Add(amount);
            row.Children.Add(line);
            // The bar sits under the label and value line; it is an empty track when no usable
            // percent is given.
            row.Children.Add(DashBar(percent, color));
            return row;
        }

        private Border DashVitalTile(string label, string value, double? percent, string color, bool mutedValue)
        {
            var content = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            // A small round dot in the stat's color sits before the wrapped, upper-cased title.
            head.Children.Add(new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = Brush(color),
                Margin = new Thickness(0, 4, 7, 0),
                VerticalAlignment = VerticalAlignment.Top
            });
            var title = new TextBlock
            {
                Text = label.ToUpper(Loc.Culture),
                FontFamily = DashFont,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = DashBrush("NxTextSecondary"),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(title, 1);
            head.Children.Add(title);
            content.Children.Add(head);
            content.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = DashFont,
                FontSize = mutedValue ? 13 : 22,
                FontWeight = mutedValue ? FontWeights.Normal : FontWeights.SemiBold,
                Foreground = DashBrush(mutedValue ? "NxTextMuted" : "NxTextPrimary"),
                Margin = new Thickness(0, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var bar = DashBar(percent, color);
            // Overrides the bar's default top margin to leave more space under the large value.
            bar.Margin = new Thickness(0, 8, 0, 0);
            content.Children.Add(bar);

            return new Border
            {
                Child = content,
                Background = DashBrush("NxExpandedTile"),
                BorderBrush = DashBrush("NxExpandedTileBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 13),
                Margin = new Thickness(0, 0, 10, 10)
            };
        }

        private Grid DashBar(double? percent, string color)
        {
            var track = new Grid { Height = 4, Margin = new Thickness(0, 6, 0, 0) };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = DashBrush("NxProgressTrack") });
            // A null, NaN or infinite percent leaves only the track, with no fill.
            if (percent.HasValue && double.IsFinite(percent.Value))
            {
                var value = percent.Value;
                // The fill width is pinned to the measured track width on every SizeChanged; percents are clamped to 0–100.
                var fill = new Border { CornerRadius = new CornerRadius(2), Background = Brush(color), HorizontalAlignment = HorizontalAlignment.Left };
                // The fill follows the track's measured width on every size change, e.g. track 200
                // px at 37.5 gives 75 px, while 150 is clamped to 100 and gives the full 200 px.
                track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * Math.Clamp(value, 0, 100) / 100);
                track.Children.Add(fill);
            }
            return track;
        }

        private Border DashNotice(string title, string text, FrameworkElement right = null)
        {
            var shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition());
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var copy = new StackPanel();
            copy.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = DashFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = DashBrush("NxWarning")
            });
            copy.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = DashFont,
                FontSize = 11.5,
                Foreground = DashBrush("NxTextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            shell.Children.Add(copy);
            if (right != null)
            {
                // The right-hand element is centered and spaced from the text; this changes the
                // caller's element itself.
                right.VerticalAlignment = VerticalAlignment.Center;
                right.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(right, 1);
                shell.Children.Add(right);
            }

            return new Border
            {
                Child = shell,
                Background = DashBrush("NxWarningSoft"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(WidgetStackGap, 12, WidgetStackGap, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        private FontFamily DashFont
        {
            // Looked up on every access instead of cached, so it follows the current resource
            // dictionary.
            get { return (FontFamily)FindResource("NxFont"); }
        }
    }
}
