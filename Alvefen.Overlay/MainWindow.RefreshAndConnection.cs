/*
 * Runs the window's periodic refresh cycle and its player-account connection flow. RefreshAllAsync
 * starts the dashboard, wallet, shop, overlay-me, quest and group fetches concurrently. It then
 * redraws the sidebars, the current tab, the mini map and the widgets, and passes the dashboard
 * result to the offline guard. That guard starts a clock, and UpdateOfflineCountdown turns it into
 * a shutdown request once it runs out. Player facts are resolved in layers: first the typed state
 * in _currentPlayer.Current, then many alternative key paths in the raw _dashboard JSON.
 * StartPlayerAuthAsync wires the auth callbacks at startup and may prompt for sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;
using Alvefen.Overlay.Utils;
using static Alvefen.Overlay.Services.Loc;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Picks the mini map's own position by priority: the live server sample, then the held live
    /// sample, then the map-world position. The third tuple item is the source label handed on to
    /// PushSample. In the world-position fallback, self.Item3 selects the gateway projection and
    /// the "overlay-me" label, otherwise the player-directory projection is used.
    /// </summary>
    private ((double, double)?, double?, string) MiniMapSelfSample()
    {
        if (LiveSelfSample() is { } live)
            return (live.Item1, live.Item2, "server-live");
        if (LiveHoldSample() is { } hold)
            return (hold.Item1, hold.Item2, "server-live-hold");
        if (SelfWorldPositionForMap() is not { } self)
            return (null, null, "none");
        (double, double)? position = self.Item3
            ? ProjectGatewayMapToPercent(self.Item1, self.Item2)
            : ProjectPlayerMapToPercent(self.Item1, self.Item2);
        // The overlay heading is used only when the position came from overlay-me and that data is
        // still fresh. In every other case, including stale overlay-me data, yaw is read from the
        // dashboard's current dino node.
        double? yaw = self.Item3 && OverlayMeIsFresh() && _overlayMe?.Position?.Yaw is { } overlayYaw
            ? AldaDexScreenHeading(overlayYaw)
            : ReadMapYaw(CurrentDino());
        return (position, yaw, self.Item3 ? "overlay-me" : "player-directory-fallback");
    }

    private void PushMiniMapSample(MiniMapSampleTiming? timing = null)
    {
        // The property pattern fails both when _miniMap is null and when it is hidden, so no
        // sample is computed for an invisible map.
        if (_miniMap is not { IsVisible: true })
            return;
        var (position, yaw, source) = MiniMapSelfSample();
        _miniMap.PushSample(position, yaw, source, timing);
    }

    private bool MiniMapShown => _miniMap is { IsVisible: true };

    /// <summary>
    /// Writes one log line summarising the merged current-player state. Absent values such as no
    /// dino source or no mutation count are printed as "-".
    /// </summary>
    private void LogLiveState()
    {
        var cur = _currentPlayer.Current;
        var mutations = LiveMutationPresentation.From(cur);
        OverlayRuntimeLog.Live("CURRENT STATE MERGE", $"presence={cur.Presence} species={(cur.Dino is null ? "no" : "yes")} src={cur.Dino?.Source ?? "-"} nutrition={cur.Nutrition.Status} mutations={cur.Mutations.Status} " +
                                    $"mutationCount={mutations.Count?.ToString() ?? "-"} position={cur.Position.Status} stamina={cur.Stamina.Status}");
    }

    private void OnCurrentPlayerChanged()
    {
        var cur = _currentPlayer.Current;
        // Unknown presence is ignored entirely, so an inconclusive read neither triggers
        // dino-change work nor overwrites _lastDinoKey.
        if (cur.Presence == DinoPresence.Unknown)
            return;
        // The key combines presence, species and sex. With no dino, the null parts interpolate as
        // empty text, giving for example "NoActiveDino||". Only a change in one of these three
        // fields passes the check below.
        var key = $"{cur.Presence}|{cur.Dino?.Species}|{cur.Dino?.Female}";
        if (key == _lastDinoKey)
            return;
        _lastDinoKey = key;
        OnExtrasDinoChanged();
        // Of the tabs, only skin and map are redrawn on a dino change; other tabs pick it up on
        // the next refresh tick.
        if (_tab == "skin")
            RenderSkin();
        else if (_tab == "map")
            RenderCommunitySidebars();
    }

    public async Task RefreshAllAsync(bool forceRender = false)
    {
        // Tick runs even when a refresh is already running. The flag below then drops overlapping
        // calls instead of queueing them, and the finally block clears it so a thrown exception
        // cannot block later refreshes.
        _currentPlayer.Tick();
        if (_refreshInFlight) return;
        _refreshInFlight = true;
        try
        {
            var dashboardUpdated = false;
            var presenceRead = PlayerReadOutcome.None;
            // All fetches run concurrently. The dashboard task returns no value, so its two
            // results arrive through the callbacks into these locals, which are read only after
            // WhenAll has completed.
            await Task.WhenAll(
                RefreshDashboardAsync(u => dashboardUpdated = u, r => presenceRead = r),
                RefreshMeAsync(),
                RefreshWalletAsync(),
                RefreshShopAsync(),
                RefreshOverlayMeFallbackAsync(),
                RefreshMineAsync(),
                FetchQuestsAsync(false),
                FetchGroupsAsync(false));
            // The overlay gate is applied from the presence read only when _owner is null.
            if (_owner is null)
                ApplyOverlayGate(presenceRead);
            // While the main content is hidden, the sidebar render is skipped and the skip is
            // recorded in _renderSkippedWhileHidden instead.
            if (MainContentVisible)
                RenderSidebars();
            else
                _renderSkippedWhileHidden = true;
            ApplyFeatureVisibility();
            ApplyBrandingFromExternal();
            UpdateNotificationBell();
            ApplyLicenseStateFromExternal();
            // The settings and skin tabs are never redrawn by the refresh tick, and no tab is
            // redrawn while the main content is hidden.
            if (_tab != "settings" && _tab != "skin" && MainContentVisible)
            {
                if (_tab == "storage")
                {
                    // Das Lager ist eine Live-Seite. Kleine Status- und Live-Transfer-Updates muessen sichtbar
                    // bleiben, aber ohne sichtbare Reload-Anzeige: aendert sich der Status-Fingerprint nicht, wird nichts angefasst.
                    var storageStateKey = StorageStateKey();
                    // forceRender bypasses the fingerprint comparison; otherwise the storage tab
                    // redraws only when StorageStateKey differs from the last rendered key.
                    if (forceRender || storageStateKey != _lastRenderedStorageStateKey)
                        RenderCurrentTab();
                }
                else if (_tab == "shop")
                {
                    RenderCurrentTab();
                }
                else
                {
                    RenderCurrentTab();
                }
            }
            // Mini map, widgets and the offline guard are updated on every tick, even when the
            // main content is hidden.
            UpdateMiniMap(false);
            UpdateWidgets();
            HandleOfflineGuard(dashboardUpdated);
        }
        catch (Exception)
        {
        }
        finally { _refreshInFlight = false; }
    }

    // The player read behind the dashboard (DashboardReload): whether it changed, and how the read went.
    private async Task RefreshDashboardAsync(Action<bool> updated, Action<PlayerReadOutcome> read)
    {
        // The reload object carries its results back in fields, which are read only after
        // LoadDashboardAsync has finished.
        var reload = new DashboardReload { window = this, presenceRead = PlayerReadOutcome.None };
        await reload.LoadDashboardAsync();
        updated(reload.dashboardUpdated);
        read(reload.presenceRead);
    }

    // The shop catalogs reload (when stale) only while the shop tab shows them.
    private Task RefreshShopAsync() => _tab == "shop"
        ? Task.WhenAll(EnsureSkinShopLoadedAsync(false), EnsureDinoShopLoadedAsync(false))
        : Task.CompletedTask;

    // The refresh tick reads /overlay/me itself when the fast poll has gone stale.
    private Task RefreshOverlayMeFallbackAsync() => OverlayMeIsFresh() ? Task.CompletedTask : PollOverlayMeAsync();

    /// <summary>
    /// Fresh means three things: data is present, a fetch time was recorded, and its age is at most
    /// OverlayMeStaleAfter. This test also decides whether the mini map may use the overlay
    /// heading.
    /// </summary>
    private bool OverlayMeIsFresh() =>
        _overlayMe is not null
        && _overlayMeLastFetchedAt.HasValue
        && DateTime.UtcNow - _overlayMeLastFetchedAt.Value <= OverlayMeStaleAfter;

    /// <summary>
    /// Debounces relinking so that only one recheck is pending at a time; nothing is scheduled in
    /// the standalone skin editor. After 1.2 s the pending flag is cleared first, so a new recheck
    /// can be scheduled during the refresh. The link is refreshed only if the connection state is
    /// still unknown (null) and the window is still loaded.
    /// </summary>
    private void ScheduleOverlayLinkRecheck()
    {
        if (_overlayLinkRecheckPending || _standaloneSkinEditor)
            return;
        _overlayLinkRecheckPending = true;
        // The delegate runs on the dispatcher, and the await after Task.Delay resumes there too,
        // so the pending flag is only touched on the UI thread.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(1.2));
            _overlayLinkRecheckPending = false;
            if (!_overlayConnected.HasValue && IsLoaded)
                await RefreshOverlayLinkAsync();
        });
    }

    private async Task RefreshOverlayAuthDiagnosticsAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// The reconnect button appears only when the state is neither Connected nor Checking. Its
    /// IsEnabled value is taken from _overlayConnectInFlight once, when the row is built.
    /// </summary>
    private FrameworkElement PlayerAccountConnectionStatusRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock
        {
            Text = PlayerAccountConnectionText(App.PlayerAuth.State),
            Foreground = Brush("#8BA6B3"),
            FontSize = PlayerMapLabelSize,
            TextWrapping = TextWrapping.Wrap
        });
        if (App.PlayerAuth.State is not (PlayerConnectionState.Connected or PlayerConnectionState.Checking))
        {
            var reconnect = new Button
            {
                Content = T("Auth_Renew"),
                Height = 26,
                FontSize = 10,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0),
                IsEnabled = !_overlayConnectInFlight
            };
            reconnect.Click += async (_, _) => await ConnectAldaDexOverlayAsync();
            row.Children.Add(reconnect);
        }
        return row;
    }

    /// <summary>
    /// Joins the reconnect confirmation, the live-data yes/no line and the website-independence
    /// note, with a blank line after the first part.
    /// </summary>
    internal static string ReconnectResultText(bool liveData) =>
        T("PlayerAccount_ReconnectDone") +
        "\n\n" +
        T(liveData ? "PlayerAccount_LiveDataYes" : "PlayerAccount_LiveDataNo") +
        "\n" +
        T("PlayerAccount_WebsiteIndependent");

    internal static string PlayerAccountConnectionText(PlayerConnectionState state) =>
        F("PlayerAccount_ConnectionStatusSingle", PlayerAuthPresentation.Status(state).Label);

    /// <summary>
    /// Formats the developer auth diagnostics as text lines. Yn maps a tri-state flag to JA, NEIN
    /// or a dash. Age picks the largest fitting unit: 90 s gives "1 min" (TotalHours 0.025 &lt; 1,
    /// truncated 1.5 minutes), and 30 h gives "1 d 6 h" using the leftover Hours component.
    /// </summary>
    internal static string OverlayAuthDiagnosticsText(OverlayAuthDiagnosticsDto? d, DateTimeOffset now)
    {
        static string Yn(bool? v) => v is true ? "JA" : v is false ? "NEIN" : "–";
        static string Age(DateTimeOffset? at, DateTimeOffset n)
        {
            if (at is not { } t)
                return "–";
            var span = n - t;
            return span.TotalMinutes < 1 ? $"{(int)span.TotalSeconds} s"
                 : span.TotalHours   < 1 ? $"{(int)span.TotalMinutes} min"
                 : span.TotalDays    < 1 ? $"{(int)span.TotalHours} h"
                                          : $"{(int)span.TotalDays} d {span.Hours} h";
        }
        var lines = new List<string> { "OVERLAY AUTH (DEV)" };
        // The sid match value is printed only when a sid was reported as present; otherwise a dash
        // is shown.
        lines.Add($"Letzter Connect (diese API-Laufzeit): {(d.LastConnectAt is null ? "–" : Age(d.LastConnectAt, now) + " her")}  Token ersetzt: {Yn(d.LastConnectReplacedToken)}  sid: {(d.LastConnectSidPresent == true ? d.LastConnectSidMatch : "–")}");
        lines.Add($"Gespeichert: fp {d.StoredTokenFingerprint ?? "–"}  Alter {Age(d.TokenStoredAt, now)}");
        lines.Add($"Request: fp {d.LastRequestFingerprint ?? "–"}  gleicher Token: {Yn(d.RequestUsesStoredToken)}");
        lines.Add($"Steam: {d.SteamMatch}  Server: {d.ServerMatch}");
        lines.Add($"/api/overlay/me: {d.LastStatus?.ToString() ?? "–"}  hasData: {Yn(d.LastHasData)}  online: {Yn(d.LastOnline)}  ({d.HasDataTrueCalls}× Daten / {d.HasDataFalseCalls}× keine)");
        lines.Add($"Website-Sitzung: {(d.WebsiteSessionStored ? "gespeichert, " + Age(d.WebsiteSessionStoredAt, now) : "fehlt")}");
        return string.Join("\n", lines);
    }

    private async Task ConnectAldaDexOverlayAsync()
    {
        // A second click while a connect is in flight, or a missing API client, returns without
        // starting another sign-in. This interactive path passes true to SignInAsync, whereas the
        // startup paths pass false.
        if (_overlayConnectInFlight || App.AlvefenApi is null) return;
        ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(this, true));
    }

    private void ShowPlayerAuthResult(PlayerConnectionState state)
    {
        // Feedback is shown only while the window is loaded and visible. Results other than
        // Connected and AccountMismatch produce no message.
        if (!IsLoaded || !IsVisible) return;
        if (state == PlayerConnectionState.Connected)
        {
            // The toast name prefers the Discord name stored in settings, then the overlay-me
            // name, and otherwise uses an empty string.
            var name = !string.IsNullOrWhiteSpace(App.Settings.DiscordName) ? App.Settings.DiscordName : _overlayMe?.Name ?? "";
            ToastWindow.ShowMessage(this, F("Auth_ConnectedAs", name), false);
        }
        else if (state == PlayerConnectionState.AccountMismatch)
            NoticeDialogWindow.ShowMessage(this, T("Auth_WindowTitle"), T("Auth_AccountMismatch"));
    }

    private async Task StartPlayerAuthAsync()
    {
        // The connector and the StateChanged handler are attached before the website is
        // initialised and the stored identity is checked, so any state change those steps raise
        // reaches the handler.
        App.PlayerAuth.AttachOverlayConnector(ConnectOverlayTokenAsync);
        App.PlayerAuth.StateChanged += OnPlayerWebsiteStateChanged;
        App.PlayerWebsite.AttachHost(() => new System.Windows.Interop.WindowInteropHelper(this).Handle);
        await App.PlayerWebsite.InitializeAsync();
        App.PlayerAuth.CheckStoredIdentity();
        var state = App.PlayerAuth.State;
        OverlayRuntimeLog.PlayerAuth($"startup state={state} website={App.PlayerAuth.WebsiteState} overlay={_overlayConnected}");
        // The continue-after-login flag is one-shot: it is cleared, sign-in runs without a prompt,
        // and the method returns before the prompt branch can run.
        if (PlayerAuthCoordinator.ContinueAfterAlvefenLogin && state != PlayerConnectionState.Connected)
        {
            PlayerAuthCoordinator.ContinueAfterAlvefenLogin = false;
            ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(this, false));
            return;
        }
        // The "is ... or ... or" pattern binds tighter than &&, so the prompt is awaited only for
        // these three states, and sign-in starts only if the prompt returns true.
        if (state is PlayerConnectionState.SignInRequired or PlayerConnectionState.Expired or PlayerConnectionState.AccountMismatch
            && await PlayerAuthPromptWindow.AskAsync(this, state))
            ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(this, false));
    }

    private void HandleOfflineGuard(bool dashboardUpdated)
    {
        // Only a refresh that actually updated the dashboard can change the offline state; a
        // failed or unchanged read leaves the clock and counter untouched.
        if (!dashboardUpdated)
        {
            return;
        }
        if (IsPlayerOnline())
        {
            _offlineSince = null;
            _confirmedOfflineRefreshes = 0;
            OfflinePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // ??= keeps the time of the first confirmed offline read, so repeated offline ticks do not
        // push the deadline back; only an online read clears it.
        _offlineSince ??= DateTime.UtcNow;
        _confirmedOfflineRefreshes++;
        OfflinePanel.Visibility = Visibility.Collapsed;
    }

    private void UpdateOfflineCountdown()
    {
        if (!_offlineSince.HasValue)
            return;
        // While the owner preview is open, the clock is pinned to now, so the deadline cannot
        // expire during the preview and restarts in full afterwards.
        if (_ownerPreviewOpen)
        {
            _offlineSince = DateTime.UtcNow;
            return;
        }
        var remaining = _offlineLimit - (DateTime.UtcNow - _offlineSince.Value);
        if (remaining <= TimeSpan.Zero)
        {
            App.RequestShutdown($"offline-guard (confirmed offline for {_offlineLimit.TotalMinutes:0} min)");
            return;
        }
        // Minutes come from the whole remaining span and seconds from its component. For example,
        // 245.7 s remaining gives TotalMinutes 4.095 and Seconds 5, shown as "04:05".
        var text = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
        OfflineCountdownText.Text = text;
        if (_dashboardCountdownLiveText is not null)
            _dashboardCountdownLiveText.Text = text;
    }

    /// <summary>
    /// Decides online status in this order. The typed state proves online first. Then an explicit
    /// offline flag, no active dino or no dashboard means offline. Then any dashboard species means
    /// online. Then the first explicit online flag found among the listed paths decides. Last, a
    /// Steam ID plus either a dino node or any live stat number counts as online.
    /// </summary>
    private bool IsPlayerOnline()
    {
        var cur = _currentPlayer.Current;
        if (cur.HasActiveDino || cur.IsOnline == true)
            return true;
        if (cur.IsOnline == false || cur.Presence == DinoPresence.NoActiveDino || _dashboard is null) return false;
        var dino = CurrentDino();
        if (!string.IsNullOrWhiteSpace(CurrentSpecies())) return true;
        var online = JsonFx.FirstNode(_dashboard,
            "online", "isOnline",
            "player.online", "player.isOnline",
            "current.online", "current.isOnline",
            "currentDino.online", "currentDino.isOnline",
            "live.online", "liveDino.online",
            "garageRules.current.online", "garageRules.current.ok");
        if (online is not null) return JsonFx.Bool(online);
        var steamId = DashboardSteamId();
        var hasLive = JsonFx.FindFirstNumberByKey(dino,
            "growth", "grow", "growthPercent", "health", "hunger", "thirst", "stamina", "blood").HasValue;
        return !string.IsNullOrWhiteSpace(steamId) && (dino is not null || hasLive);
    }

    /// <summary>
    /// Returns the first node found, in the listed order, among the places the dashboard may keep
    /// the current dino, including a "token" node.
    /// </summary>
    private JsonNode? CurrentDino() => JsonFx.FirstNode(_dashboard,
        "currentDino", "current", "liveDino", "dino", "player.currentDino", "player.current", "player.liveDino",
        "activeDino", "data.currentDino", "data.current", "token");

    /// <summary>
    /// Explicit paths are tried first, then a search for any matching key name, and finally an
    /// empty string, so callers never receive null.
    /// </summary>
    private string DashboardSteamId() => JsonFx.FirstString(_dashboard, App.Settings.SteamId, "steamId", "steamID", "steam_id", "steamId64", "linkedSteamId", "linkedSteamID", "link.steamId", "link.steamID", "link.steam_id", "player.steamId", "player.steamID", "player.steam_id", "user.steamId", "user.steamID", "current.steamId", "currentDino.steamId", "liveDino.steamId") ?? JsonFx.FindFirstStringByKey(_dashboard, "steamId", "steamID", "steam_id", "steamId64", "steamID64", "linkedSteamId", "linkedSteamID") ?? "";

    private string CurrentSpecies()
    {
        var cur = _currentPlayer.Current;
        // With no active dino the species is empty, even if the raw dashboard still names one.
        if (cur.Presence == DinoPresence.NoActiveDino)
            return "";

        var fromRaw = RawDashboardSpecies();
        // With an active dino, the raw dashboard species wins and the typed species is used only
        // when the raw value is blank.
        if (cur.HasActiveDino)
            return string.IsNullOrWhiteSpace(fromRaw) ? cur.Dino!.Species : fromRaw;

        return fromRaw;
    }

    private string RawDashboardSpecies() => JsonFx.FirstString(CurrentDino(), "", "species", "Species", "class", "Class", "dinoClass", "DinoClass", "respawnClass", "RespawnClass", "characterClass", "CharacterClass", "name", "Name", "token.species", "token.class", "token.dinoClass", "token.respawnClass") ?? "";

    /// <summary>
    /// Reads the identity fields from the dashboard, using values from settings where the helper
    /// needs them. A Steam ID of "-" counts as missing and triggers a key search. On the map tab,
    /// the community sidebars replace the prime and mutation panels.
    /// </summary>
    private void RenderSidebars()
    {
        var name = JsonFx.FirstString(_dashboard, App.Settings.DiscordName, "user.globalName", "user.username", "player.name", "username", "globalName", "name");
        var discordId = JsonFx.FirstString(_dashboard, App.Settings.DiscordUserId, "user.id", "user.discordId", "discordId", "player.discordId");
        var steam = JsonFx.FirstString(_dashboard, App.Settings.SteamId, "steamId", "steamID", "steam_id", "steamId64", "steamID64", "linkedSteamId", "linkedSteamID", "player.steamId", "player.steamID", "player.steam_id", "player.steamId64", "user.steamId", "user.steamID", "user.steam_id", "user.steamId64", "user.linkedSteamId", "user.steam.id", "account.steamId", "account.steamID", "current.steamId");
        if (string.IsNullOrWhiteSpace(steam) || steam == "-")
            steam = JsonFx.FindFirstStringByKey(_dashboard, "steamId", "steamID", "steam_id", "steamId64", "steamID64", "linkedSteamId", "linkedSteamID", "steam") ?? App.Settings.SteamId;
        var server = JsonFx.FirstString(_dashboard, ServerContext.Current.Server?.Name ?? "Alvefen", "server.name", "serverName", "map.server", "current.server");
        var avatar = JsonFx.FirstString(_dashboard, App.Settings.AvatarUrl, "user.avatarUrl", "user.avatarURL", "user.discordAvatarUrl", "user.avatar", "user.discordAvatar", "user.image", "avatarUrl", "avatarURL", "avatar", "discordAvatar", "image", "iconUrl", "player.avatarUrl");
        // Non-empty values found in the dashboard are written back to App.Settings, so later reads
        // that use settings values receive them.
        if (!string.IsNullOrWhiteSpace(steam) && steam != "-")
            App.Settings.SteamId = steam;
        if (!string.IsNullOrWhiteSpace(discordId))
            App.Settings.DiscordUserId = discordId;
        if (!string.IsNullOrWhiteSpace(avatar))
            App.Settings.AvatarUrl = avatar;
        NameText.Text = string.IsNullOrWhiteSpace(name) ? T("Voice_Name_Neutral") : name;
        DiscordSmallText.Text = T(IsPlayerOnline() ? "Side_Online" : "Side_NotOnline");
        ServerText.Text = server;
        LoadAvatarAsync(avatar);

        RenderSidebarBalance();
        ApplySidebarMode();
        if (_tab == "map")
        {
            RenderCommunitySidebars();
            return;
        }

        RenderPrime();
        RenderMutationsAndEffects();
    }

    private void RenderSidebarBalance()
    {
        // The balance is hidden while the wallet has not loaded and has not failed, or when its
        // provider is not configured. A failed load still shows the row, with a dash as the
        // balance.
        if ((_wallet is null && !_walletLoadFailed) || _wallet is { ProviderConfigured: false })
        {
            SidebarBalanceText.Visibility = Visibility.Collapsed;
            return;
        }
        SidebarBalanceText.Visibility = Visibility.Visible;
        var currency = _wallet?.CurrencyLabel;
        var balance = !_walletLoadFailed && _wallet?.Balance is not null ? FormatBalance(_wallet.Balance.Value) : "–";
        // With a currency label the text reads "label · balance"; without one, only the balance is
        // shown.
        SidebarBalanceText.Text = string.IsNullOrWhiteSpace(currency) ? balance : $"{currency} · {balance}";
    }

    private void ApplySidebarMode()
    {
        // Map shows only the locations card. Shop hides both the prime and mutation cards. Quests
        // and groups hide only the prime card. Every other tab shows prime and mutations.
        var mapMode = _tab == "map";
        var shopMode = _tab == "shop";
        var questMode = _tab == "quests" || _tab == "groups";
        PrimeSidebarCard.Visibility = mapMode || shopMode || questMode ? Visibility.Collapsed : Visibility.Visible;
        MutationEffectsSidebar.Visibility = mapMode || shopMode ? Visibility.Collapsed : Visibility.Visible;
        LocationsSidebarCard.Visibility = mapMode ? Visibility.Visible : Visibility.Collapsed;
        // Der Shell-Besitzer verwaltet Spalten in normalem Betrieb. Eine separate Skin-Vorschau besitzt das Grid nicht,
        // also wird der Zugriff hier nie angewendet.
        if (!_standaloneSkinEditor)
        {
            CenterCol.Width = ShellCenterWidth(Shell);
            RightCol.Width = new GridLength(Shell.RightWidth);
        }
        ApplyMapBoardLayout();
    }

    /// <summary>
    /// A shell without a centre width gets a star column that fills the remaining space.
    /// </summary>
    private static GridLength ShellCenterWidth(OverlayShellLayout shell) =>
        shell.CenterWidth is { } c ? new GridLength(c) : new GridLength(1, GridUnitType.Star);
}
