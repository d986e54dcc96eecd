/*
 * Wires window, control and timer events to the window's rendering and refresh routines, and holds
 * the throttled fetches for garage, server limits, teleport locations and the overlay map.
 * Handlers that may run off the UI thread marshal through the Dispatcher: Invoke for blocking
 * refreshes, and BeginInvoke for live frames and batched voice updates. The fetches share
 * per-resource "last fetched" timestamps that gate repeat requests, and they run only while their
 * tab is shown. Loading starts hotkeys, update checks, link checks and feature modules in a fixed
 * order. The Closed handlers stop timers and unsubscribe from App-level events so later events no
 * longer reach a closed window.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.Live;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Utils;
using CommunityToolkit.Mvvm.Input;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    private void OnClosedDetachEntitlements(object a, EventArgs b)
    {
        // The registry is reached through the static Current, so without these removals it would
        // keep calling OnFeaturesChanged and OnEntitlementRevisionObserved on this closed window.
        _entitlementTimer.Stop();
        OverlayFeatureRegistry.Current.Changed -= OnFeaturesChanged;
        OverlayFeatureRegistry.Current.RevisionObserved -= OnEntitlementRevisionObserved;
    }

    /// <summary>
    /// Modules are synced and license state applied before RenderCurrentTab, so the tab is drawn
    /// from the updated modules and license.
    /// </summary>
    private void ApplyFeatureChangesOnUi()
    {
        SyncFeatureModules();
        ApplyLicenseStateFromExternal();
        RenderCurrentTab();
    }

    private async Task ReloadEntitlementsFromUiAsync() => await ReloadEntitlementsAsync();

    private void OnGroupsSearchBoxTextChanged(object a, TextChangedEventArgs b) => OnGroupsSearchTextChanged();

    private void OnGroupsSearchBoxKeyDown(object a, KeyEventArgs e)
    {
        // Enter runs the search at once. The search timer is stopped first so it cannot start a
        // second search after this one, and Handled stops the key from routing further.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _groupsSearchTimer?.Stop();
        _ = SearchGroupPlayersAsync();
    }

    private async void OnGroupsRefreshClick(object a, RoutedEventArgs b)
    {
        // A click within two seconds of the last fetch is ignored: a fetch at t=0 s and a click at
        // t=1.5 s gives 1.5 < 2, so nothing happens. With no fetch yet (null), it always reloads.
        if (_groupsLastFetchedAt is { } last && DateTime.UtcNow - last < TimeSpan.FromSeconds(2)) return;
        await ReloadGroupsAsync();
    }

    private Task OpenGroupsCreateFormAsync()
    {
        _groupsCreateOpen = true;
        RenderGroupsSurfaces(force: true);
        // Focus is posted at Input priority, which runs after Render and Loaded work, so the
        // forced re-render has built the name box before it is focused.
        Dispatcher.BeginInvoke(() => _groupsCreateName?.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when the name box doesn't exist yet; otherwise it returns Focus's result.
    /// </summary>
    private bool? FocusGroupsCreateName() => _groupsCreateName?.Focus();

    private void OnNotificationPanelWindowMoved(object a, EventArgs b)
    {
        // Moving or resizing the window keeps the open notification popup placed against it.
        if (_notifyPanelOpen) PlaceNotificationPanel();
    }

    private void OnNotificationPanelWindowResized(object a, SizeChangedEventArgs b)
    {
        if (_notifyPanelOpen) PlaceNotificationPanel();
    }

    private void OnNotificationPanelVisibilityChanged(object a, DependencyPropertyChangedEventArgs b)
    {
        // Hiding or minimising the window closes the panel through SetNotificationPanelOpen, so
        // _notifyPanelOpen is reset as well.
        if (!IsVisible && _notifyPanelOpen) SetNotificationPanelOpen(false);
    }

    private void OnNotificationPanelStateChanged(object a, EventArgs b)
    {
        if (WindowState == WindowState.Minimized && _notifyPanelOpen) SetNotificationPanelOpen(false);
    }

    private void OnNotificationPanelDeactivated(object a, EventArgs b)
    {
        NotificationCenterPopup.IsOpen = false;
    }

    /// <summary>
    /// Invoke blocks the calling thread until the bell and centre are updated. It runs inline when
    /// already on the UI thread, and its body matches RefreshNotificationsOnUi.
    /// </summary>
    private void RefreshNotificationsFromAnyThread() => Dispatcher.Invoke(() =>
    {
        UpdateNotificationBell();
        if (_notifyPanelOpen) RenderNotificationCenter();
    });

    private void RefreshNotificationsOnUi()
    {
        UpdateNotificationBell();
        if (_notifyPanelOpen) RenderNotificationCenter();
    }
    private async void OnQuestsRefreshClick(object a, RoutedEventArgs b) => await RefreshQuestsNowAsync();
    private async void OnQuestsRetryClick(object a, RoutedEventArgs b) => await RefreshQuestsNowAsync();
    private async void OnServerLimitsConfigTick(object a, EventArgs b) => await RefreshServerLimitsConfigAsync();

    /// <summary>
    /// Send is the highest dispatcher priority, so live frames run ahead of queued render and input
    /// work. BeginInvoke leaves the receiving thread unblocked.
    /// </summary>
    private void OnServerLiveFrameReceived(LiveFrameDto frame, double receivedAt) => Dispatcher.BeginInvoke(
        () => OnServerLiveFrame(frame, receivedAt),
        System.Windows.Threading.DispatcherPriority.Send);

    private void OnServerLiveStatusChanged(ServerLiveStatus status) => Dispatcher.BeginInvoke(
        () => OnServerLiveStatus(status),
        System.Windows.Threading.DispatcherPriority.Send);

    private void InvalidateShopHeaderFromAnyThread() => Dispatcher.Invoke(() =>
    {
        // Clearing _shopHeaderRenderedFor makes the next RenderShop rebuild the header. When
        // another tab is shown, only this cache is cleared.
        _shopHeaderRenderedFor = null;
        if (_tab == "shop") RenderShop(forceRender: false);
    });

    private void InvalidateShopHeaderOnUi()
    {
        _shopHeaderRenderedFor = null;
        if (_tab == "shop") RenderShop(forceRender: false);
    }
    private void OnCloseButtonClick(object a, RoutedEventArgs b) => Close();

    private async Task SignInFromSkinAsync()
    {
        // RenderSkin runs after the awaited sign-in finishes, whatever result ShowPlayerAuthResult
        // reports.
        ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(this));
        RenderSkin();
    }

    private Task RerenderSkinAsync()
    {
        RenderSkin();
        return Task.CompletedTask;
    }

    private void OnCloseSkinSideClick(object a, RoutedEventArgs b) => CloseSkinSide();

    /// <summary>
    /// A null value yields the localised Skin_NotInCode text. Numbers use the invariant culture, so
    /// their digits don't depend on the user's locale.
    /// </summary>
    internal static string FormatSkinCodeValue(int? v) => v?.ToString(CultureInfo.InvariantCulture) ?? Loc.T("Skin_NotInCode");
    private async void OnSupportTimerTick(object a, EventArgs b) => await SupportTickAsync();

    /// <summary>
    /// Same blocking-Invoke pattern as the notifications refresh; the detail panel is re-rendered
    /// with force only while it is open.
    /// </summary>
    private void RefreshSupportFromAnyThread() => Dispatcher.Invoke(() =>
    {
        UpdateSupportBadge();
        if (_supportPanelOpen) RenderSupportPanel(force: true);
    });

    private void RefreshSupportOnUi()
    {
        UpdateSupportBadge();
        if (_supportPanelOpen) RenderSupportPanel(force: true);
    }

    private void OnSupportWindowMoved(object a, EventArgs b)
    {
        // The support panel is re-placed whenever the window moves or the window or the panel
        // itself changes size.
        if (_supportPanelOpen) PlaceSupportPanel();
    }

    private void OnSupportWindowResized(object a, SizeChangedEventArgs b)
    {
        if (_supportPanelOpen) PlaceSupportPanel();
    }

    private void OnSupportPanelResized(object a, SizeChangedEventArgs b)
    {
        if (_supportPanelOpen) PlaceSupportPanel();
    }

    private void OnSupportVisibilityChanged(object a, DependencyPropertyChangedEventArgs b)
    {
        // A hidden, minimised or deactivated window closes the support panel immediately,
        // regardless of its open flag.
        if (!IsVisible) CloseSupportPanelNow();
    }

    private void OnSupportStateChanged(object a, EventArgs b)
    {
        if (WindowState == WindowState.Minimized) CloseSupportPanelNow();
    }

    private void OnSupportDeactivated(object a, EventArgs b) => CloseSupportPanelNow();

    private void OnSupportCloseClick(object a, RoutedEventArgs b) => SetSupportPanelOpen(false);
    private void OnSupportComposeClick(object a, RoutedEventArgs b) => StartSupportCompose();
    private void ReloadSupportList()
    {
        // Setting the timestamp to MinValue makes the cached list look as old as possible before
        // the load starts.
        _supportListAt = DateTime.MinValue;
        LoadSupportListAsync();
    }
    private void OnSupportBackClick(object? a, RoutedEventArgs?b) => ShowSupportList();
    private bool IsSelectedSupportTicket(PlayerTicketSummaryDto t) => t.Id == _supportSelectedId;
    /// <summary>
    /// The flag switches the ticket detail between its normal view and a close-confirmation step,
    /// and the forced render shows the change.
    /// </summary>
    private void OnSupportConfirmCloseClick(object? a, RoutedEventArgs?b) { _supportConfirmClose = true; RenderSupportDetail(force: true); }
    private void OnSupportCancelCloseClick(object? a, RoutedEventArgs?b) { _supportConfirmClose = false; RenderSupportDetail(force: true); }
    private void ReloadSelectedSupportTicket()
    {
        // The selected id is read once and checked for null before loading its detail.
        var id = _supportSelectedId;
        if (id != null) LoadSupportDetailAsync(id);
    }
    private void ScrollSupportThreadToEnd() => _supportThreadScroll!.ScrollToEnd();

    /// <summary>
    /// Coalesces bursts of voice changes: the first call posts one Background-priority refresh and
    /// sets the flag, and later calls return early until it runs. Ten events in a row therefore
    /// give a single refresh.
    /// </summary>
    private void QueueVoiceRefresh()
    {
        if (_voiceRefreshQueued) return;
        _voiceRefreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before refreshing, so a change that arrives during the refresh
            // queues another pass.
            _voiceRefreshQueued = false;
            RefreshWidgetContent("voice");
            RefreshWidgetContent("groups");
            if (_tab == "groups") UpdateGroupsVoiceIndicators();
            if (_tab is "dashboard" or "storage") RenderVoiceOnlineSidebar();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Synchronous variant of the queued refresh. It clears the flag too, and an already posted
    /// refresh still runs because the posted delegate doesn't check the flag.
    /// </summary>
    private void ApplyVoiceRefresh()
    {
        _voiceRefreshQueued = false;
        RefreshWidgetContent("voice");
        RefreshWidgetContent("groups");
        if (_tab == "groups") UpdateGroupsVoiceIndicators();
        if (_tab is "dashboard" or "storage") RenderVoiceOnlineSidebar();
    }
    private void OnCurrentPlayerChangedEvent(object a, EventArgs b) => OnCurrentPlayerChanged();
    private void OnAvatarLoaded(object a, RoutedEventArgs b) => UpdateAvatarClip();
    private void OnAvatarSizeChanged(object a, SizeChangedEventArgs b) => UpdateAvatarClip();
    private void OnPanelHostSizeChanged(object a, SizeChangedEventArgs b) => ApplyPanelVisibility();
    private void OnShopViewportSizeChanged(object a, SizeChangedEventArgs b) => OnShopViewportResized();
    private void OnWindowActivatedSyncWidgets(object a, EventArgs b) => SyncWidgetInteraction();
    private void OnWindowDeactivatedSyncWidgets(object a, EventArgs b) => SyncWidgetInteraction();

    private void OnWindowStateChangedSync(object a, EventArgs b)
    {
        // Minimise, restore, show and hide all resync widget interaction and 3D viewer activity,
        // then call RenderAfterHidden.
        SyncWidgetInteraction();
        SyncDino3DViewerActivity();
        RenderAfterHidden();
    }

    private void OnWindowVisibilityChangedSync(object a, DependencyPropertyChangedEventArgs b)
    {
        SyncWidgetInteraction();
        SyncDino3DViewerActivity();
        RenderAfterHidden();
    }

    private void OnClosedDetachBranding(object a, EventArgs b) => App.Branding.PropertyChanged -= OnBrandingPropertyChanged;

    private void OnClosedDetachServerSwitch(object a, EventArgs b)
    {
        // SwitchCoordinator can be null, so the handler is removed only when one exists.
        if (App.SwitchCoordinator != null)
            App.SwitchCoordinator.ServerSwitched -= OnServerSwitched;
    }

    private async void OnRefreshTimerTick(object a, EventArgs b)
    {
        // The timestamp is taken before the await, so it records when the tick started, not when
        // the refresh finished.
        _lastRefreshTickAt = DateTime.UtcNow;
        await RefreshAllAsync();
    }
    private async void OnOverlayMeTimerTick(object a, EventArgs b) => await PollOverlayMeAsync();
    private void OnOfflineTimerTick(object a, EventArgs b)
    {
        UpdateOfflineCountdown();
        UpdatePreJoinCountdown();
    }
    private async void OnUpdateTimerTick(object a, EventArgs b) => await CheckForAutoUpdateAsync(startup: false);
    private async void OnLicenseTimerTick(object a, EventArgs b) => await RefreshLicenseStateAsync();

    private async void OnWindowLoaded(object a, RoutedEventArgs b)
    {
        InitializePreJoinGate();
        // The standalone skin editor skips hotkeys and background services; it only configures the
        // editor and does one full refresh.
        if (!_standaloneSkinEditor)
        {
            // A loaded WPF window's presentation source is an HwndSource, and its native handle is
            // what the hotkey service is built on.
            var source = (HwndSource)PresentationSource.FromVisual(this);
            _hotkeys = new HotkeyService(source.Handle, App.Settings, FeatureHotkeyAllowed);
            _hotkeys.Pressed += OnHotkey;
            StartWydalanieHotkeys();
            SyncGenericWidgetsFromSettings();
            // The startup update check is awaited before the periodic timer is armed.
            await CheckForAutoUpdateAsync(startup: true);
            ApplyUpdateTimerState(); // the periodic check; its immediate check falls in the one-minute throttle
            // The overlay link state is awaited before the Discord offer and the other services
            // start. The Discord offer and player auth are started without awaiting them.
            await RefreshOverlayLinkAsync();
            OfferDiscordLinkOnceAsync();
            StartPlayerMessages();
            StartPlayerAuthAsync();
            StartServerLimitsConfigRefresh();
            StartVoice();
            StartFeatureModules();
        }
        else
        {
            ConfigureStandaloneSkinEditor();
            await RefreshAllAsync();
        }
    }

    private void OnWindowClosed(object a, EventArgs b)
    {
        // Teardown runs in this order: admin panel, hotkeys, timers, live stream, mini-map and
        // widgets, then SaveBounds.
        CloseAdminPanel();
        _hotkeys?.Dispose();
        _refreshTimer.Stop();
        _offlineTimer.Stop();
        _updateTimer.Stop();
        _licenseTimer.Stop();
        _overlayMeTimer.Stop();
        _serverLive?.Stop();
        _miniMap?.Close();
        // ToList copies the widgets first, so the loop is unaffected if closing a widget changes
        // _widgets.
        foreach (var widget in _widgets.Values.ToList()) widget.Close();
        SaveBounds();
    }

    /// <summary>
    /// Returns fixed English "yes" or "no", not localised text.
    /// </summary>
    internal static string YesNo(bool b) => b ? "yes" : "no";
    private async Task RefreshWalletIfConnectedAsync()
    {
        if (App.AlvefenApi is null) return;
        await RefreshWalletAsync();
    }

    private async Task RefreshGarageAsync()
    {
        // Runs only on the storage tab with an API client, and no sooner than the performance
        // mode's GarageMinAge.
        if (_tab != "storage" || App.AlvefenApi is null) return;
        if (_garageLastFetchedAt is { } last &&
            DateTime.UtcNow - last < PerformanceProfiles.GarageMinAge(App.Settings.PerformanceMode)) return;
        try
        {
            var garageRes = await App.AlvefenApi.GetGarageAsync(CancellationToken.None);
            // On an API error the error is kept and _storage stays as it was. The timestamp is
            // still updated, so errors are throttled too.
            _garageLoadError = garageRes.Error;
            if (garageRes.Error is null) _storage = AlvefenGarageAdapter.Build(garageRes.Value);
            _garageLastFetchedAt = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _garageLoadError = new ApiError("overlay_network", null); }
    }

    private async Task RefreshServerLimitsAsync()
    {
        // The <= comparison means a fetch exactly ServerLimitsStaleAfter old still counts as
        // fresh.
        if (_tab != "map" || App.AlvefenApi is null) return;
        if (_serverLimitsLastFetchedAt is { } lastLimits &&
            DateTime.UtcNow - lastLimits <= ServerLimitsStaleAfter) return;

        // The timestamp is set before the request, so overlapping calls return early and a failed
        // request also waits a full interval.
        _serverLimitsLastFetchedAt = DateTime.UtcNow;
        _serverLimitsFetching = true;
        try
        {
            var res = await App.AlvefenApi.GetServerLimitsAsync(CancellationToken.None);
            // Captures ServerLimitsPanelHidden before the update, so the map layout is reapplied
            // only when the hidden state actually flips.
            var hiddenChanged = ServerLimitsPanelHidden;
            if (res.Error is null && res.Value is { } limits)
            {
                // Example: the stored snapshot had population, and the new one is visible but
                // reports none. The old snapshot is kept and only marked failed.
                if (!limits.PanelHidden && !limits.PopulationAvailable && _serverLimits?.PopulationAvailable == true)
                {
                    // Keep the last good count while the control-plane snapshot is briefly empty.
                    _serverLimitsFailed = true;
                }
                else
                {
                    _serverLimits = limits;
                    _serverLimitsFailed = false;
                }
            }
            else
            {
                _serverLimitsFailed = true;
            }
            if (hiddenChanged != ServerLimitsPanelHidden) ApplyMapBoardLayout();
        }
        catch
        {
            _serverLimitsFailed = true;
        }
        finally
        {
            // The fetching flag is cleared in finally, so it can't stay set after an error or
            // exception.
            _serverLimitsFetching = false;
        }
    }
    private async Task RefreshTeleportLocationsAsync()
    {
        if (_tab != "map" || App.AlvefenApi is null) return;
        if (_teleportLocationsLastFetchedAt is { } lastLocations &&
            DateTime.UtcNow - lastLocations <= TeleportLocationsStaleAfter) return;

        try
        {
            var res = await App.AlvefenApi.GetTeleportLocationsAsync(CancellationToken.None);
            // Success stamps now. An error backdates the stamp so the next try is allowed ten
            // seconds later: with a 300 s window the stamp becomes now-290 s, which passes the
            // check after ten more seconds.
            _teleportLocationsLastFetchedAt = res.Error is null
                ? DateTime.UtcNow
                : DateTime.UtcNow - TeleportLocationsStaleAfter + TimeSpan.FromSeconds(10);
            if (res.Error is null) _teleportLocations = res.Value;
        }
        catch
        {
            // Individual map POIs are decorative enough to degrade gracefully when the catalog is
            // unavailable. Keep the last good catalog and back off briefly on failures.
            _teleportLocationsLastFetchedAt = DateTime.UtcNow - TeleportLocationsStaleAfter + TimeSpan.FromSeconds(10);
        }
    }

    private async Task RefreshOverlayMapAsync()
    {
        // Needs _overlayConnected to be exactly true; null (unknown) or false skips the fetch.
        if (_tab != "map" || App.AlvefenApi is null || _overlayConnected != true) return;
        if (_overlayMapLastFetchedAt is { } last &&
            DateTime.UtcNow - last <= OverlayMapStaleAfter) return;

        // The request isn't wrapped in try, so its exceptions reach the caller. The timestamp is
        // set after any returned result, error or not.
        var result = await App.AlvefenApi.GetOverlayMapAsync(CancellationToken.None);
        _overlayMapLastFetchedAt = DateTime.UtcNow;
        if (result.Error is null)
        {
            _overlayMap = result.Value;
            // A changed calibration redraws the marker (with an empty list), the trail layer and
            // the mini-map. POIs are redrawn on every successful fetch once the map card exists.
            var calibrationChanged = MapDefinition.Apply(result.Value?.Calibration);
            if (calibrationChanged)
            {
                // The calibration changed: redraw the marker, trail and mini-map layers right away.
                OverlayRuntimeLog.Lifetime("map-calibration", "source=aldadex-live");
                if (_mapCardBuilt && _mapMarkerCanvas is not null)
                    DrawPlayerMapMarkers(_mapMarkerCanvas, new List<JsonNode>());
                if (_trailCanvas is not null) DrawTrailLayer(_trailCanvas);
                UpdateMiniMap(evenIfHidden: false);
            }
            if (_mapCardBuilt && _aldaDexPoiCanvas is not null) DrawAldaDexPois(_aldaDexPoiCanvas);
        }
    }

    private async Task RecheckOverlayLinkLaterAsync()
    {
        // After 30 s the pending flag is cleared. The link is checked again only if its state is
        // still unknown and the window is still loaded.
        await Task.Delay(TimeSpan.FromSeconds(30));
        _overlayLinkRecheckPending = false;
        if (_overlayConnected is null && IsLoaded)
            await RefreshOverlayLinkAsync();
    }

    internal static double? ReadOptionalNumber(JsonNode? node)
    {
        if (node is null) return null;
        // NaN is the fallback and is treated as absent, so a value Num can't read becomes null. A
        // genuine NaN also becomes null.
        var value = JsonFx.Num(node, double.NaN);
        if (double.IsNaN(value)) return null;
        return value;
    }

    private void SetDinoViewerActive(Dino3DViewerControl? viewer, bool active)
    {
        if (viewer is null) return;
        // DinoViewerShouldRun decides using the requested state; a null viewer is ignored.
        if (DinoViewerShouldRun(active))
            viewer.Resume();
        else
            viewer.Pause();
    }

    private void OnDashboardDinoCardSizeChanged(object a, SizeChangedEventArgs b) => FitDashboardDinoCard();

    private void OnDashboardDinoTitleSizeChanged(object a, SizeChangedEventArgs e)
    {
        // Only width changes refit the title; height-only changes are ignored.
        if (e.WidthChanged)
            FitDashboardDinoTitle();
    }

    /// <summary>
    /// A null percent shows a muted dash with no bar value. Otherwise the text comes from
    /// VitalPercent.Format and the bar from the clamped value.
    /// </summary>
    private void AddDashVitalRow(string label, string color, double? percent, Panel rows) =>
        rows.Children.Add(percent is { } vital
            ? DashVitalRow(label, VitalPercent.Format(vital), VitalPercent.Clamp(vital), color)
            : DashVitalRow(label, "–", null, color, mutedValue: true));

    /// <summary>
    /// The lookup covers several spellings plus nested token, snapshot and entry paths, and its
    /// result always passes through SanitizeText.
    /// </summary>
    internal static string ReadDinoSpecies(JsonNode item) => SanitizeText(JsonFx.FirstString(item, "Dino", "species", "Species", "class", "Class", "dinoClass", "DinoClass", "respawnClass", "RespawnClass", "name", "Name", "token.species", "token.class", "snapshot.species", "entry.species"));

    /// <summary>
    /// Walks the JSON recursively through arrays and nested objects, adding trimmed names that pass
    /// IsRealMutationName. A scalar whose key contains name, label, title, effect or mutation is
    /// also taken. One name can be added twice (from FirstString and the key scan), so the caller's
    /// collection type decides whether duplicates stay.
    /// </summary>
    private void CollectMutationEffectNames(JsonNode? n, ICollection<string> result)
    {
        if (n is null) return;
        if (n is JsonArray arr) { foreach (var x in arr) CollectMutationEffectNames(x, result); return; }
        if (n is JsonObject obj)
        {
            var name = JsonFx.FirstString(n, "", "name", "label", "title", "displayName", "effect", "effectName", "mutation", "mutationName");
            if (IsRealMutationName(name)) result.Add(name.Trim());
            foreach (var kv in obj)
            {
                if (kv.Value is JsonArray || kv.Value is JsonObject) { CollectMutationEffectNames(kv.Value, result); continue; }
                // Lower-casing the key makes these substring checks case-insensitive, so
                // "EffectName" matches "effect" and "name".
                var lower = kv.Key.ToLowerInvariant();
                if (lower.Contains("name") || lower.Contains("label") || lower.Contains("title") || lower.Contains("effect") || lower.Contains("mutation"))
                {
                    var s = JsonFx.Str(kv.Value, "");
                    if (IsRealMutationName(s)) result.Add(s.Trim());
                }
            }
            return;
        }
        var str = JsonFx.Str(n, "");
        if (IsRealMutationName(str)) result.Add(str.Trim());
    }

    /// <summary>
    /// Narrower walk: besides the FirstString keys, only scalar keys containing "mutation" or
    /// "name" (ignoring case) are scanned, so effect, label and title keys are not picked up there.
    /// </summary>
    private void CollectMutationNames(JsonNode? n, ICollection<string> result)
    {
        if (n is null) return;
        if (n is JsonArray arr) { foreach (var x in arr) CollectMutationNames(x, result); return; }
        if (n is JsonObject obj)
        {
            var name = JsonFx.FirstString(n, "", "name", "label", "title", "mutation", "mutationName", "displayName");
            if (IsRealMutationName(name)) result.Add(name.Trim());
            foreach (var kv in obj)
            {
                if (kv.Value is JsonObject || kv.Value is JsonArray) { CollectMutationNames(kv.Value, result); continue; }
                if (kv.Key.Contains("mutation", StringComparison.OrdinalIgnoreCase) || kv.Key.Contains("name", StringComparison.OrdinalIgnoreCase))
                {
                    var s = JsonFx.Str(kv.Value, "");
                    if (IsRealMutationName(s)) result.Add(s.Trim());
                }
            }
            return;
        }
        var str = JsonFx.Str(n, "");
        if (IsRealMutationName(str)) result.Add(str.Trim());
    }

    private void OnWydalanieTimerTick(object a, EventArgs b) => OnWydalanieTick();

    /// <summary>
    /// Closing stops the timer so it no longer ticks; the null check covers the case where no timer
    /// exists.
    /// </summary>
    private void OnWydalanieClosed(object a, EventArgs b) { _wydalanieTimer?.Stop(); }

    private sealed partial class DelegateModule : IOverlayFeatureModule
    {
        private string _name;
        private IReadOnlyList<string> _keys;
        private Action _activate;
        private Action _deactivate;

        /// <summary>
        /// Adapts a name, key list and activate/deactivate callbacks into a feature module. The
        /// constructor only stores the references, with no null checks and no copy of the key list.
        /// </summary>
        public DelegateModule(string name, IReadOnlyList<string> keys, Action activate, Action deactivate)
        {
            _name = name;
            _keys = keys;
            _activate = activate;
            _deactivate = deactivate;
        }
    }
}
