/*
 * Decides whether the main overlay content is live or covered by the pre-join screen, and runs the
 * timed work that depends on that decision. ApplyOverlayGate feeds each player read into _gate and
 * re-evaluates the owner-preview override. Any change goes through OnGateStateChanged, which
 * reapplies visuals, timers, widgets and 3D viewers, and re-renders the content when it is active.
 * IsGateActive is the shared test that rendering, message polling and widget visibility all
 * consult. The same partial also switches dino visuals between 3D viewers and static images, polls
 * the player inbox in a loop that stops when the window closes, and throttles quest fetches by
 * timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Forms = System.Windows.Forms;
using AlvefenContracts = Alvefen.Contracts;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using IoPath = System.IO.Path;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the sidebar from scratch, one grid row per NutrientSidebarRows entry: a bold accent
    /// label in a 16px column, a value text bound by resource reference to the row's key so it
    /// tracks resource changes, and a right-hand "–" placeholder. The placeholder TextBlocks are
    /// stored in _nutrientSidebarValues at the row's index, so later updates can address them by
    /// position.
    /// </summary>
    private void BuildNutrientsSidebar()
    {
        NutrientsSidebarList.Children.Clear();
        _nutrientSidebarValues = new TextBlock[NutrientSidebarRows.Length];
        for (var i = 0; i < NutrientSidebarRows.Length; i++)
        {
            var (labelText, key, accent) = NutrientSidebarRows[i];
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = labelText, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = Brush(accent)
            });
            var value = new TextBlock
            {
                FontSize = 12, Foreground = (Brush)FindResource("NxTextSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            value.SetResourceReference(TextBlock.TextProperty, key);
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            var pct = new TextBlock
            {
                Text = "–", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("NxTextMuted"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pct, 2);
            row.Children.Add(pct);
            _nutrientSidebarValues[i] = pct;
            NutrientsSidebarList.Children.Add(row);
        }
        // The malnutrition warning goes after every row and starts collapsed, so it takes no space
        // until something makes it visible.
        _nutrientSidebarMalnutrition = new TextBlock
        {
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("NxWarning"),
            Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        _nutrientSidebarMalnutrition.SetResourceReference(TextBlock.TextProperty, "Dash_Malnutrition");
        NutrientsSidebarList.Children.Add(_nutrientSidebarMalnutrition);
        // The rows were just recreated, so the record of what the sidebar last displayed is
        // cleared.
        _nutrientSidebarShown = null;
    }

    /// <summary>
    /// Null when there is no user or server id yet, which RequestOwnerPreviewCheck treats as a
    /// reason not to check.
    /// </summary>
    private static string? OwnerPreviewSessionKey() =>
        OwnerPreviewAccess.KeyFor(App.ServerContext.User?.Id, App.ServerContext.Server?.Id);

    private static bool OwnerPreviewRole() =>
        OwnerPreviewAccess.IsOwnerRole(App.ServerContext.Permissions);

    // Reconciles the reviewed gate authority with the cached admin-access result.
    // Returns true on an open/locked transition so the caller also re-runs the
    // gate choreography.
    private bool SyncOwnerPreview()
    {
        // The standalone skin editor never takes part in owner preview and never reports a
        // transition.
        if (_standaloneSkinEditor) return false;
        var key = OwnerPreviewSessionKey();
        _ownerPreview.Observe(key);
        var open = _ownerPreview.IsOpenFor(_gate.State, key, OwnerPreviewRole());
        // Only a flip of the open state returns true, so repeated calls with an unchanged result
        // do not re-run the whole gate choreography.
        if (open == _ownerPreviewOpen) return false;
        _ownerPreviewOpen = open;
        OverlayRuntimeLog.Lifetime("owner-preview", $"open={open} gate={_gate.State}");
        return true;
    }

    private void ResyncOwnerPreview()
    {
        // The pre-join text is re-rendered whether or not a transition happened; RenderPreJoinGate
        // itself returns early when the gate is active.
        if (SyncOwnerPreview()) OnGateStateChanged();
        RenderPreJoinGate();
    }

    private void RequestOwnerPreviewCheck()
    {
        // No check is started from the skin editor, when _owner is set, or when there is no API
        // client.
        if (_standaloneSkinEditor || _owner is not null || App.AlvefenApi is not { } api) return;
        var key = OwnerPreviewSessionKey();
        if (key is null || App.ServerContext.Server?.Id is not { } serverId) return;
        // ShouldCheck decides from gate state, session key, role and the current time. Begin marks
        // the check as started before the fire-and-forget call, and its result arrives later
        // through CheckOwnerPreviewAsync.
        if (!_ownerPreview.ShouldCheck(_gate.State, key, OwnerPreviewRole(), DateTime.UtcNow)) return;
        _ownerPreview.Begin();
        _ = CheckOwnerPreviewAsync(api, key, serverId);
    }

    private async System.Threading.Tasks.Task CheckOwnerPreviewAsync(
        AlvefenApiClient api, string key, Guid serverId)
    {
        OverlayAdminAccessDto? access = null;
        // Only an error code that IsAdminDenial recognises counts as denied. Other error results
        // leave both access and denied empty.
        var denied = false;
        try
        {
            var result = await api.GetAdminAccessAsync(CancellationToken.None);
            if (result.Ok && result.Value is not null) access = result.Value;
            else denied = IsAdminDenial(result.Error?.Code);
        }
        catch
        {
            // Network: keep no state change.
        }
        // Complete gets the key and server id captured at request time, together with the outcome.
        // ResyncOwnerPreview runs even after a network exception, so the gate is re-evaluated
        // anyway.
        if (_ownerPreview.Complete(key, serverId, access, denied, DateTime.UtcNow))
            OverlayRuntimeLog.Lifetime("owner-preview", $"owner={_ownerPreview.IsOwner}");
        ResyncOwnerPreview();
    }

    /// <summary>
    /// Any render-mode value other than "image", including null or an unknown string, means 3D.
    /// </summary>
    private static bool DinoAs3D => App.Settings.DinoRenderMode != "image";

    private static bool ContinuousAnimations => App.Settings.UiAnimations == "full";

    private bool MainContentVisible => IsVisible && WindowState != WindowState.Minimized && IsGateActive;

    private void PresentDashboardDino(Border host, Dino3DViewState state)
    {
        if (DinoAs3D)
        {
            // While the gate is locked, no viewer is created. If one already exists, it keeps
            // receiving state.
            if (!IsGateActive && _dashboardDinoViewer is null) return;
            var viewer = GetDashboardDinoViewer();
            Dino3DViewerHost.Attach(viewer, host);
            Dino3DViewerHost.ApplyAsync(viewer, state, Loc.T("Live_NoActiveDino"));
            // Clearing the static key makes a later switch to image mode rebuild the picture.
            _dashboardStaticKey = null;
            return;
        }
        // The cache key depends only on species. A second call for the same species on a host that
        // still has a child returns early without rebuilding.
        var key = "static|" + state.Species;
        if (_dashboardStaticKey == key && host.Child is not null) return;
        host.Child = StaticDinoVisual(state.Species, Loc.T("Live_NoActiveDino"));
        _dashboardStaticKey = key;
    }

    private FrameworkElement StaticDinoVisual(string? species, string emptyText)
    {
        ImageSource? source = null;
        if (!string.IsNullOrWhiteSpace(species))
        {
            // A failure to load the image is treated the same as having no picture.
            try { source = DinoImage(species); }
            catch { source = null; }
        }
        if (source is not null)
        {
            return new System.Windows.Controls.Image
            {
                Source = source,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(6),
                Tag = "static-dino"
            };
        }
        // No species shows the caller's empty text. A species without an image shows the formatted
        // no-picture message that names it.
        var message = string.IsNullOrWhiteSpace(species)
            ? emptyText
            : Loc.F("Ov_Dino_NoPicture", species);
        return new TextBlock
        {
            Text = message,
            Foreground = (Brush)FindResource("NxTextMuted"),
            FontSize = 12.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
            Tag = "static-dino"
        };
    }

    private void RenderAfterHidden()
    {
        // Catches up only when an earlier render was skipped while hidden and the content is
        // visible again. The flag is cleared first, so this runs once per skip.
        if (!_renderSkippedWhileHidden || !MainContentVisible) return;
        _renderSkippedWhileHidden = false;
        RenderSidebars();
        RenderCurrentTab();
    }

    private void ApplyPerformanceSettings()
    {
        var loaded = App.Settings;
        // The FPS cap goes to every viewer that currently exists; null fields are skipped.
        var viewers = new[] { _dashboardDinoViewer, _storageDinoViewer, _skinDinoViewer, _skinPreviewViewer };
        foreach (var viewer in viewers) viewer?.SetMaxFps(loaded.Dino3DFps);

        // Only a change of the normalized mode against the last applied one triggers teardown; FPS
        // and cadence are reapplied on every call.
        var renderMode = PerformanceProfiles.NormalizeRenderMode(loaded.DinoRenderMode);
        if (renderMode != _appliedDinoRenderMode)
        {
            // Changing Normal <-> Image creates/removes entire surfaces and WebGL
            // contexts. Contain that churn inside MainWindow rather than trusting
            // PerformanceProfiles (used by other overlay windows) to flip mid-flight.
            _appliedDinoRenderMode = renderMode;
            if (renderMode == "image")
            {
                // In image mode the dashboard, storage and skin-preview viewers are released and
                // their fields nulled.
                ReleaseDinoViewer(ref _dashboardDinoViewer);
                ReleaseDinoViewer(ref _storageDinoViewer);
                ReleaseDinoViewer(ref _skinPreviewViewer);
            }
            // Dropping these references makes the dashboard build a fresh container for the new
            // mode.
            _dashboardDinoCard = null; // Dashboard container changes shape (Normal has-dino/empty).
            _dashboardDinoHost = null;
            _dashboardStaticKey = null;
        }

        ApplyOverlayMeCadence();
        SyncDino3DViewerActivity();
        const string key = "perf";
        OverlayRuntimeLog.Live(key, $"PERF profile={loaded.PerformanceProfile} " +
            $"dinoRenderer={(renderMode == "image" ? "Image" : "3D")} fps={loaded.Dino3DFps} animations={loaded.UiAnimations} " +
            $"refresh={(loaded.PerformanceMode ? "economy" : "normal")}");
    }

    private static void ReleaseDinoViewer(ref Dino3DViewerControl? viewer)
    {
        if (viewer is null) return;
        try
        {
            // The viewer is paused, detached from its host and disposed, in that order. A failure
            // is logged by exception type only.
            viewer.Pause();
            Dino3DViewerHost.Detach(viewer);
            viewer.Dispose();
        }
        catch (Exception ex)
        {
            OverlayRuntimeLog.Live("perf-release", $"PERF viewer release failed: {ex.GetType().Name}");
        }
        // The ref parameter lets the caller's field be nulled even when release threw.
        viewer = null;
    }

    private void StartPlayerMessages()
    {
        // The stop flag is read only between iterations, so a request already in flight completes
        // before the loop ends.
        Closed += (_, _) => _playerMessagesStopped = true;
        _ = RunPlayerMessagesAsync();
    }

    // Direct get_messages is the pull path; a long-poll waits inside its own
    // request after the current inbox response instead of sharing the 45s tick.
    // The spacing below is only network hygiene for unusual empty/fast responses.
    private async Task RunPlayerMessagesAsync()
    {
        while (!_playerMessagesStopped)
        {
            var startedAt = DateTimeOffset.UtcNow;
            var longPoll = await CheckPlayerMessagesAsync();
            // The wait is measured from the start of the request, so a long poll that already took
            // its time does not add a further wait.
            await Task.Delay(NextPlayerMessagesDelay(longPoll, DateTimeOffset.UtcNow - startedAt));
        }
    }

    /// <summary>
    /// For a long poll the wait only tops up to PlayerMessagesMinGap. With a 5 s gap, a 2 s
    /// response waits 3 s and a 30 s response waits zero. A normal response always waits
    /// PlayerMessagesInterval.
    /// </summary>
    internal static TimeSpan NextPlayerMessagesDelay(bool longPoll, TimeSpan elapsed)
        => longPoll
            ? (elapsed >= PlayerMessagesMinGap ? TimeSpan.Zero : PlayerMessagesMinGap - elapsed)
            : PlayerMessagesInterval;

    private async Task<bool> CheckPlayerMessagesAsync()
    {
        // The busy flag prevents overlapping requests. A skipped call returns false, so the loop
        // waits the full normal interval.
        if (_playerMessagesBusy || _standaloneSkinEditor || !IsGateActive || App.AlvefenApi is not { } api) return false;
        _playerMessagesBusy = true;
        var longPoll = false;
        try
        {
            var result = await api.GetPlayerMessagesAsync(PlayerMessagesLongPollSeconds, CancellationToken.None);
            if (!result.Ok || result.Value is not { } inbox)
            {
                // A failed or empty result marks the message feed as not OK and leaves the
                // shown-id memory untouched.
                _notifyMessagesOk = false;
                return false;
            }
            _notifyMessagesOk = true;
            longPoll = inbox.LongPoll;
            // Shown message ids are remembered per Steam id, with an empty-string key when none is
            // set.
            var steamId = App.Settings.PlayerWebsiteSteamId ?? "";
            var shown = App.Settings.ShownPlayerMessageIds.TryGetValue(steamId, out var known)
                ? known
                : [];
            var now = DateTimeOffset.UtcNow;
            var decision = PlayerMessageInbox.Decide(inbox.Messages, shown, now);
            var fresh = PlayerMessageInbox.Fresh(inbox.Messages, shown, now);
            // Unread here means not marked read by the server and not already shown locally.
            var currentUnread = inbox.Messages
                .Where(m => !m.Read && !shown.Contains(m.Id))
                .Select(m => m.Id)
                .ToList();
            // When nothing is unread, the method returns before saving settings or publishing
            // anything.
            if (currentUnread.Count == 0) return longPoll;

            // The new ids are merged into the persisted memory and saved before any notification
            // is published or toast shown.
            App.Settings.ShownPlayerMessageIds[steamId] = PlayerMessageInbox.Remember(shown, currentUnread);
            App.SaveSettings();
            // Fresh messages are published under an id of "msg:" plus the message id, whether or
            // not toasts are enabled.
            foreach (var message in fresh)
                PublishNotification("msg:" + message.Id, "messages",
                    Loc.T("Notify_MessageTitle"), message.Body, "warning", null, false, false,
                    message.CreatedAt);

            // Toasts need both the "messages" category and the global toast switch. The
            // notification entries above are already published either way.
            if (!NotificationCategoryEnabled("messages")
                || !App.Settings.NotificationToastsEnabled)
                return longPoll;

            for (var i = 0; i < decision.Show.Count; i++)
            {
                var message = decision.Show[i];
                // Only the last toast carries the overflow note. With three shown and Overflow 2,
                // the third toast says two more exist.
                var overflow = i == decision.Show.Count - 1 && decision.Overflow > 0
                    ? Loc.F("Ov_Messages_Overflow", decision.Overflow)
                    : null;
                PlayerMessageWindow.ShowMessage(
                    App.Branding.BrandName, message.Body, message.CreatedAt, overflow);
            }
        }
        catch
        {
            // A transient inbox failure leaves the toast memory as it was.
        }
        finally
        {
            _playerMessagesBusy = false;
        }
        // A long-poll flag set before an exception is still returned, so the loop's spacing
        // follows the server's answer.
        return longPoll;
    }

    /// <summary>
    /// Content counts as active in the skin editor, in the Active gate state, or while owner
    /// preview is open.
    /// </summary>
    private bool IsGateActive => _standaloneSkinEditor
        || (_gate.State == OverlayGateState.Active) || _ownerPreviewOpen;

    private void ApplyOverlayGate(PlayerReadOutcome read)
    {
        if (_standaloneSkinEditor) return;
        var before = _gate.State;
        var changed = _gate.Update(_currentPlayer.Current, read);
        if (changed) OverlayRuntimeLog.Lifetime("overlay-gate", $"from={before} to={_gate.State} failures={_gate.ConsecutiveFailures}");
        // The non-short-circuit | makes SyncOwnerPreview run even when the gate already changed,
        // so both states are current before OnGateStateChanged.
        if (SyncOwnerPreview() | changed) OnGateStateChanged();
        RenderPreJoinGate();
        // This may start an asynchronous admin-access check, whose completion runs
        // ResyncOwnerPreview.
        RequestOwnerPreviewCheck();
    }

    private void InitializePreJoinGate()
    {
        if (_standaloneSkinEditor) return;
        ApplyGateVisuals();
        RenderPreJoinGate();
    }

    private void OnGateStateChanged()
    {
        // Surfaces, refresh timer, /me cadence, widgets, HUD and 3D viewers are brought in line
        // with the gate first. Content is re-rendered only when it is active.
        ApplyGateVisuals();
        ApplyRefreshTimerState();
        ApplyOverlayMeCadence();
        ApplyGateToWidgets();
        SyncStatusHud();
        SyncDino3DViewerActivity();
        if (IsGateActive)
        {
            RenderSidebars();
            RenderCurrentTab();
            UpdateWidgets();
        }
    }

    private void ApplyGateVisuals()
    {
        var open = IsGateActive;
        // Locked surfaces keep their layout but become transparent and ignore input, rather than
        // being collapsed.
        foreach (UIElement surface in new UIElement[] { LeftPanel, LeftToggle, CenterPanel, RightToggle, RightPanel, ServerLimitsPanel, GraceBanner })
        {
            surface.Opacity = open ? 1 : 0;
            surface.IsHitTestVisible = open;
        }
        PreJoinOverlay.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        // Locking closes the support panel immediately.
        if (!open) CloseSupportPanelNow();
        OwnerPreviewBanner.Visibility = _ownerPreviewOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Native widgets/map are content surfaces, not MainWindow children.
    /// Closing them while locked lets the gate opening restore them
    /// without rebinding WebView2 or recreating renderer state.</summary>
    private void ApplyGateToWidgets()
    {
        var open = IsGateActive;
        foreach (var widget in _widgets.Values)
        {
            // Widgets are shown or hidden only when their visibility differs from the gate.
            if (open && !widget.IsVisible) widget.Show();
            else if (!open && widget.IsVisible) widget.Hide();
        }
        // The minimap is hidden when locked and reopened only if the saved setting says it should
        // be visible.
        if (!open && _miniMap is { IsVisible: true }) _miniMap.Hide();
        if (open && App.Settings.MiniMapVisible) ApplyMiniMapWindowVisible(true);
        SyncServerLive();
    }

    /// <summary>Hidden native surfaces, separate HUD and full MiniMap can each be
    /// the /me reason while ServerLive has not confirmed a fresh live stream.</summary>
    private TimeSpan OverlayMeTargetInterval()
    {
        // Precedence: locked or owner preview uses the waiting interval. After that come a fresh
        // live stream, the shown minimap, the shown HUD, and finally the plain profile interval.
        if (!IsGateActive || _ownerPreviewOpen)
            return WaitingRefreshInterval;
        if (ServerLiveFresh)
            return PerformanceProfiles.LiveBackedOverlayMeInterval(OverlayMeBaseInterval);
        if (MiniMapShown)
            return PerformanceProfiles.MiniMapLiveInterval(OverlayMeBaseInterval);
        if (StatusHudShown)
            return PerformanceProfiles.HudLiveInterval(
                App.Settings.PerformanceMode, OverlayMeBaseInterval);
        return PerformanceProfiles.OverlayMeInterval(
            App.Settings.PerformanceMode, OverlayMeBaseInterval);
    }

    /// <summary>Re-applies the target cadence; the timer interval is only
    /// touched when it actually changes.</summary>
    private void ApplyOverlayMeCadence()
    {
        var target = OverlayMeTargetInterval();
        // Assigning only on change leaves a timer that already has the target interval untouched.
        if (_overlayMeTimer.Interval != target) _overlayMeTimer.Interval = target;
    }

    private void RenderPreJoinGate()
    {
        // Renders only in the locked state and never in the skin editor.
        if (_standaloneSkinEditor || IsGateActive) return;
        PreJoinLogoImage.Source = SidebarLogoImage.Source;
        // Falls back to "OVERLAY" and a localized "this server" when the wordmark or server text
        // is blank.
        PreJoinBrandText.Text = string.IsNullOrWhiteSpace(WordmarkText.Text) ? "OVERLAY" : WordmarkText.Text;
        var server = string.IsNullOrWhiteSpace(ServerText.Text) ? Loc.T("PreJoin_ThisServer") : ServerText.Text;
        // API-unavailable and auth-required get their own texts; every other locked state shows
        // the waiting message.
        switch (_gate.State)
        {
            case OverlayGateState.ApiUnavailable:
                PreJoinTitleText.Text = Loc.F("PreJoin_ApiTitle", server);
                PreJoinBodyText.Text = Loc.T("PreJoin_ApiBody");
                break;
            case OverlayGateState.AuthRequired:
                PreJoinTitleText.Text = Loc.T("PreJoin_AuthTitle");
                PreJoinBodyText.Text = Loc.T("PreJoin_AuthBody");
                break;
            default:
                PreJoinTitleText.Text = Loc.T("PreJoin_WaitTitle");
                PreJoinBodyText.Text = Loc.F("PreJoin_WaitBody", server);
                break;
        }
        PreJoinRetryButton.Content = Loc.T("PreJoin_Retry");
        PreJoinLoginButton.Content = Loc.T("PreJoin_Login");
        PreJoinMinimizeButton.Content = Loc.T("PreJoin_Minimize");
        // Auth-required shows Login instead of Retry. Every other state shows Retry only.
        var auth = _gate.State == OverlayGateState.AuthRequired;
        PreJoinLoginButton.Visibility = auth ? Visibility.Visible : Visibility.Collapsed;
        PreJoinRetryButton.Visibility = auth ? Visibility.Collapsed : Visibility.Visible;
        UpdatePreJoinCountdown();
    }

    private void UpdatePreJoinCountdown()
    {
        if (_standaloneSkinEditor || IsGateActive) return;
        if (_gate.State == OverlayGateState.AuthRequired)
        {
            PreJoinCountdownText.Text = "";
            return;
        }
        // While a refresh is running or the gate has never checked, the countdown says checking.
        if (_refreshInFlight || !_gate.HasChecked)
        {
            PreJoinCountdownText.Text = Loc.T("PreJoin_Checking");
            return;
        }
        // The next tick is the last tick plus the timer interval. With 12.3 s left, the ceiling
        // gives 13, shown as "13"; 4 s shows "04"; zero or past shows checking.
        var remaining = (_lastRefreshTickAt + _refreshTimer.Interval) - DateTime.UtcNow;
        var seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        PreJoinCountdownText.Text = seconds == 0
            ? Loc.T("PreJoin_Checking")
            : Loc.F("PreJoin_NextCheck", seconds.ToString("00"));
    }

    private void PreJoinLogin_Click(object sender, RoutedEventArgs e)
    {
        // Clears the session, opens login and hides this window.
        App.ClearSession(); App.ShowLogin(); Hide();
    }

    private void PreJoinMinimize_Click(object sender, RoutedEventArgs e) => ToggleOverlay();

    private void Quests_Click(object sender, RoutedEventArgs e) => SetTab("quests");

    /// <summary>Explicit load: called on tab entry and by the user's Retry. A recent
    /// fetch skips the request while it is young, so repeated tab entry can never fan out.</summary>
    private async Task FetchQuestsAsync(bool force = false)
    {
        // Fetches only on the quests tab, with an API client, and when no fetch is running.
        if (_tab != "quests" || App.AlvefenApi is null || _questsFetching) return;
        // Without force, a recent fetch blocks a new one: for QuestsStaleAfter after a success, or
        // QuestsRetryAfter while an error is stored.
        if (!force && _questsLastFetchedAt is { } at
            && DateTime.UtcNow - at < (_questsError is null ? QuestsStaleAfter : QuestsRetryAfter))
            return;
        _questsFetching = true;
        // The timestamp is set before the request, so the throttle applies even if this request
        // fails.
        _questsLastFetchedAt = DateTime.UtcNow;
        try
        {
            var result = await App.AlvefenApi.GetQuestsAsync(CancellationToken.None);
            if (result.Error is null && result.Value is not null)
            {
                _quests = result.Value;
                _questsError = null;
            }
            else _questsError = result.Error ?? new ApiError("overlay_invalid_response", null);
        }
        catch
        {
            // An exception is recorded as a network error, which RefreshQuestsNowAsync and the
            // throttle treat like any stored error.
            _questsError = new ApiError("overlay_network", null);
        }
        finally
        {
            _questsFetching = false;
        }
    }

    /// <summary>The Missions tab's own Retry: permitted only once the last fetch is
    /// at least QuestsManualMinInterval old, so rapid clicking cannot become contract fan-out.</summary>
    private async Task RefreshQuestsNowAsync()
    {
        // Manual retry has its own minimum interval, checked before force bypasses the normal
        // throttle.
        if (_questsLastFetchedAt is { } last && DateTime.UtcNow - last < QuestsManualMinInterval) return;
        _questsSignature = null;
        await FetchQuestsAsync(force: true);
        // The tab is re-checked after the await, since the user may have left it meanwhile.
        if (_tab == "quests") RenderQuestsTab();
    }

    /// <summary>Account switch / sign-out: nothing from the last player survives.</summary>
    private void ResetQuestsState()
    {
        // The last fetch time is cleared too, so the next tab entry fetches immediately.
        _quests = null;
        _questsError = null;
        _questsLastFetchedAt = null;
        _questsSignature = null;
    }

    /// <summary>
    /// Uses MainScroll's width once it has been measured, otherwise CenterPanel's, minus 24 before
    /// QuestPresentation picks a column count.
    /// </summary>
    private int QuestColumns() => QuestPresentation.Columns(
        (MainScroll.ActualWidth > 0 ? MainScroll.ActualWidth : CenterPanel.ActualWidth) - 24);
}
