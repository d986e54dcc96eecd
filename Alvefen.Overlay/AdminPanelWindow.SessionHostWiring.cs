/*
 * Decides which server admin groups the panel lists, and wires an AldaDexAdminSessionHost into the
 * window through delegates that drive the embedded web view, build page URLs and identify the
 * admin and the server. The player edit cards open in stages: capabilities are refreshed for the
 * selected SteamId, then the cached player page state and the catalogs are read. Each async loader
 * sets a guard field, runs fire-and-forget and clears the field in finally. It then drops its
 * result if the window closed or the selection moved, and otherwise asks for a repaint. Fields
 * such as _playerPageFor, _capabilitiesSteamId and _catalogLoading record which target the last
 * finished or running load belongs to.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow : Window
    {
        // The admin areas behind each server group; a sub key narrows the group to one of its pages.
        IEnumerable<AdminArea> AreasOfGroup(string group, string? sub = null) => group switch
        {
            "Rules" => sub switch
            {
                "GroupLimits" => new[] { AdminArea.GroupLimits },
                "Population" => new[] { AdminArea.Population },
                "Mixpacking" => new[] { AdminArea.Mixpacking, AdminArea.MixpackRules },
                _ => new[] { AdminArea.GroupLimits, AdminArea.Population, AdminArea.Mixpacking, AdminArea.MixpackRules },
            },
            "Activity" => sub switch
            {
                "Logs" => new[] { AdminArea.Logs, AdminArea.Killfeed },
                "LiveFeed" => new[] { AdminArea.LiveFeed },
                _ => new[] { AdminArea.Logs, AdminArea.Killfeed, AdminArea.LiveFeed },
            },
            "Environment" => new[] { AdminArea.Weather, AdminArea.DayCycle },
            "Communication" => new[] { AdminArea.Announcements, AdminArea.Messages },
            "Maintenance" => new[] { AdminArea.ServerControl, AdminArea.AutoRestart, AdminArea.AiWipe, AdminArea.Purge },
            "Diagnostics" => new[] { AdminArea.Diagnostics },
            _ => Array.Empty<AdminArea>(),
        };

        // "Voice" has no admin area of its own: owners, any other visible group, or the voice policy plus
        // at least one allowed area show it.
        bool VoiceGroupVisible(bool otherServerGroups) =>
            !_accessRevoked
            && (_ownerMode || _context.IsServerOwner || otherServerGroups
                || PolicyAllows("alvefen:VoiceSettingsManage") && Enum.GetValues<AdminArea>().Any(a => AdminAccessMap.Allows(_access, a)));

        /// <summary>
        /// In owner mode only whole groups (no sub key) in the owner group set count. "Overview"
        /// shows whenever any non-Overview group is visible. Otherwise a group or sub page shows if
        /// at least one of its areas is Allowed; for example, "Rules" with sub "Population" checks
        /// only AdminArea.Population.
        /// </summary>
        bool GroupVisible(string group, string? sub = null)
        {
            if (_ownerMode)
                return sub is null && VisibleServerGroupKeys(true).Contains(group);
            if (group == "Overview")
                return VisibleServerGroupKeys(false).Any();
            return AreasOfGroup(group, sub).Any(Allowed);
        }

        /// <summary>
        /// Yields group keys in display order, and nothing at all when access is revoked. With
        /// includeOverview false, GroupVisible can ask whether any real group is visible without
        /// Overview counting itself.
        /// </summary>
        IEnumerable<string> VisibleServerGroupKeys(bool includeOverview = true)
        {
            if (_accessRevoked)
                yield break;
            if (_ownerMode)
            {
                foreach (var key in AdminOwnerMode.ServerGroups)
                    if (includeOverview || key != "Overview")
                        yield return key;
                yield break;
            }
            // Skips the first ServerGroups entry and checks whether any later group has an allowed
            // area; "Voice" maps to no areas, so it never counts here. The result gates both
            // Overview and Voice.
            bool aldaDexGroups = ServerGroups.Skip(1).Any(g => AreasOfGroup(g.Item1).Any(Allowed));
            // Without a session host only Overview and Voice can be listed, even when other groups
            // have allowed areas, and Diagnostics is not added on this path.
            if (AdminSessionHost is null)
            {
                if (includeOverview && aldaDexGroups)
                    yield return "Overview";
                if (VoiceGroupVisible(aldaDexGroups))
                    yield return "Voice";
                yield break;
            }
            foreach (var group in ServerGroups)
            {
                var key = group.Item1;
                // Overview and Voice are special-cased because AreasOfGroup returns no areas for
                // them, so the generic check below would always hide them.
                if (key == "Overview")
                {
                    if (includeOverview && aldaDexGroups)
                        yield return key;
                }
                else if (key == "Voice")
                {
                    if (VoiceGroupVisible(aldaDexGroups))
                        yield return key;
                }
                else if (AreasOfGroup(key).Any(Allowed))
                    yield return key;
            }
            // Diagnostics is appended after the configured groups, so it is listed last.
            if (Allowed(AdminArea.Diagnostics))
                yield return "Diagnostics";
        }

        internal IAldaDexAdminSessionHost? AdminSessionHost
        {
            get => _adminSessionHost;
            // The setter also passes the host to AttachAccessHost, so assigning through this
            // property rather than the field keeps both in step.
            private set
            {
                _adminSessionHost = value;
                AttachAccessHost(value);
            }
        }

        void InitAdminSessionHostIfEnabled()
        {
            // When writes are disabled AdminSessionHost stays null, which every method here treats
            // as "no AldaDex write features".
            if (!App.AldaDexAdminWritesEnabled)
                return;
            // getCurrentSource returns null until the web admin view is ready. The identity name
            // falls back from the Discord name to the SteamId, then to "unknown", with the raw
            // SteamId as the second element. A blank server id gives no overview URL.
            var host = new AldaDexAdminSessionHost(
                ensureWebViewReady: _ => EnsureWebViewCoreAsync(),
                navigate: (url, ct) => NavigateAndWaitAsync(url, ct),
                getCurrentSource: () => _webAdminReady ? _webAdminBrowser.CoreWebView2?.Source : null,
                executeScript: (script, _) => _webAdminBrowser.CoreWebView2.ExecuteScriptAsync(script),
                executeAsyncScript: (script, correlationId, ct) => ExecuteAsyncScriptViaWebMessageAsync(script, correlationId, ct),
                urlMatchesPlayerPage: UrlMatchesPlayerPage,
                buildPlayerUrl: BuildSelectedPlayerUrl,
                getExpectedAldaDexServerId: () => _context.AldaDexServerId,
                getAlvefenServerId: () => _context.ServerId,
                getAdminIdentity: () => (!string.IsNullOrWhiteSpace(App.Settings.DiscordName) ? App.Settings.DiscordName : App.Settings.SteamId ?? "unknown", App.Settings.SteamId),
                buildTicketUrl: BuildTicketUrl,
                buildServerSubPageUrl: BuildServerSubPageUrl,
                buildServerOverviewUrl: aldaDexServerId => string.IsNullOrWhiteSpace(aldaDexServerId) ? null : BuildHomeUrl(aldaDexServerId));
            // Population and group-limit reads are each pushed as a partial mirror update, with
            // the other half passed as null.
            host.PopulationStateRead += (aldaDexServerId, state) =>
                PushServerLimitsMirror(
                    aldaDexServerId,
                    population: ServerLimitsMirrorSync.ToMirror(state),
                    groupLimits: null);
            host.GroupLimitsStateRead += (aldaDexServerId, state) =>
                PushServerLimitsMirror(
                    aldaDexServerId,
                    population: null,
                    groupLimits: ServerLimitsMirrorSync.ToMirror(state));
            // Assigned only after both event handlers are attached.
            AdminSessionHost = host;
        }

        // read-only diagnostics for the whole permission
        void AppendAccessDiagnostics()
        {
            // The member row is fixed to Yes, and ownership is badged as a warning when true.
            // Permissions and features are sorted ordinally, so the pills keep a stable order
            // whatever order the source uses.
            BeginCard();
            SectionHeader(AdminText.AccessSummary, AdminText.AccessSummaryHint);
            MetricRow(AdminText.AccessMember, AdminText.Yes, BadgeKind.Enabled);
            MetricRow(AdminText.AccessOwner, _access.IsOwner ? AdminText.Yes : AdminText.No,
                      _access.IsOwner ? BadgeKind.Warning : BadgeKind.Disabled);
            MetricRow(AdminText.AccessManageAdmins, _access.CanManageAdmins ? AdminText.Yes : AdminText.No);
            Caption(string.Format(AdminText.AccessPermissions, _access.Permissions.Count), 12);
            var perms = new WrapPanel();
            foreach (var k in _access.Permissions.OrderBy(k => k, StringComparer.Ordinal))
                perms.Children.Add(Pill(AdminAccessMap.PermissionLabel(k), ResBrush("AdminBodyTextBrush")));
            CurrentTarget.Children.Add(perms);
            Caption(string.Format(AdminText.AccessFeatures, _access.Features.Count), 12);
            var feats = new WrapPanel();
            foreach (var k in _access.Features.OrderBy(k => k, StringComparer.Ordinal))
                feats.Children.Add(Pill(AdminAccessMap.PermissionLabel(k), ResBrush("AdminMutedTextBrush")));
            CurrentTarget.Children.Add(feats);
            EndCard();
        }

        // Catalog diagnostics: failures are visible here, never silent.
        void AppendCatalogDiagnostics()
        {
            // Without a session host there are no catalogs to report, so the whole card is
            // skipped.
            var host = AdminSessionHost;
            if (host is null)
                return;
            BeginCard();
            SectionHeader(AdminText.CatalogsTitle, AdminText.CatalogsHint);
            var cat = host.Catalogs;
            // Ready maps to an Enabled badge and Failed to a Warning badge; Loading and any other
            // state map to Disabled.
            MetricRow(AdminText.CatalogsStatus, host.CatalogStatus switch
                      {
                          AdminCatalogStatus.Ready => Loc.T("AdminUi_Catalogs_Loaded"),
                          AdminCatalogStatus.Loading => Loc.T("AdminUi_Catalogs_Loading"),
                          AdminCatalogStatus.Failed => Loc.T("AdminUi_Catalogs_Failed"),
                          _ => Loc.T("AdminUi_Catalogs_NotLoaded"),
                      }, host.CatalogStatus == AdminCatalogStatus.Ready ? BadgeKind.Enabled
                         : host.CatalogStatus == AdminCatalogStatus.Failed ? BadgeKind.Warning
                         : BadgeKind.Disabled);
            // With no catalog loaded these rows get null values. The build row falls back to
            // host.CurrentFrontendBuildId.
            MetricRow(AdminText.CatalogsMutations, cat?.Mutations.Count.ToString(CultureInfo.InvariantCulture));
            MetricRow(AdminText.CatalogsSpecies, cat?.Species.Count.ToString(CultureInfo.InvariantCulture));
            MetricRow(AdminText.CatalogsBuild, cat?.BuildId ?? host.CurrentFrontendBuildId, mono: true);
            // The read time is shown in local time with a fixed German day.month.year format,
            // regardless of the UI culture.
            MetricRow(AdminText.CatalogsReadAt, cat?.ReadAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss",
                      CultureInfo.GetCultureInfo("de-DE")));
            if (!string.IsNullOrWhiteSpace(host.CatalogFailureReason))
                MetricRow(AdminText.CatalogsReason, host.CatalogFailureReason, mono: true);
            var reload = new Button { Content = AdminText.CatalogsReload, Style = Res("AdminSecondaryButtonStyle"),
                                      Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // The button is disabled at once to block repeated clicks. It uses the selected
            // player, or else the first loaded row; with neither, no load runs. Once open and
            // still on the Server tab, the section is rebuilt, which creates a new button, so this
            // one is never re-enabled.
            reload.Click += async (_, _) =>
            {
                reload.IsEnabled = false;
                var sid = Selected ?? _data?.FirstOrDefault()?.SteamId;
                if (sid is not null)
                {
                    try { await host.EnsureCatalogsAsync(sid, true, _closed.Token); }
                    catch { /* reported via CatalogStatus */ }
                }
                if (!_closed.IsCancellationRequested && _tab == "Server")
                    ShowServerSection(true);
            };
            CurrentTarget.Children.Add(reload);
            EndCard();
        }

        #region Navigation
        /// <summary>
        /// Cached page state is keyed "players/" plus the SteamId, so a null SteamId reads the key
        /// "players/".
        /// </summary>
        PlayerAdminPageState? PlayerPage(string? steamId) => AdminSessionHost?.GetCachedPageState<PlayerAdminPageState>("players/" + steamId).Item1;

        /// <summary>
        /// Counts as loading until LoadPlayerPageAsync stores this SteamId as the completed target,
        /// which it also does after a failed read.
        /// </summary>
        bool PlayerPageLoading(string? steamId) => _playerPageFor != steamId;

        // A stamp left over from a previous FAILED load for the same target must not read as fresh data:
        // the error stays the truth until a read succeeds.
        PlayerAdminPageState? FreshPlayerPage(string? steamId)
            => _playerPageFor == steamId && _playerPageError is null ? PlayerPage(steamId) : null;

        /// <summary>
        /// Starts at most one load per target: it is skipped when a load for the same SteamId is
        /// running or has finished. A different SteamId starts a new load even while another runs;
        /// the older result is dropped later if the selection moved.
        /// </summary>
        void EnsurePlayerPageLoading(string? steamId)
        {
            if (AdminSessionHost is null)
                return;
            if (_playerPageLoadingFor == steamId || _playerPageFor == steamId)
                return;
            _playerPageLoadingFor = steamId;
            _ = LoadPlayerPageAsync(steamId!);
        }

        async Task LoadPlayerPageAsync(string steamId)
        {
            string? error = null;
            // Cancellation returns without recording anything, and any other exception becomes the
            // error "unexpected_response". The running marker is cleared only if it still names
            // this SteamId, so a newer load's marker survives.
            try { error = (await AdminSessionHost!.ReadPlayerAdminPageStateAsync(steamId, _closed.Token)).ReadError; }
            catch (OperationCanceledException) { return; }
            catch { error = "unexpected_response"; }
            finally { if (_playerPageLoadingFor == steamId) _playerPageLoadingFor = null; }
            if (_closed.IsCancellationRequested) return;
            if (Selected != steamId) return;          // another row is focused now
            // The error (null on success) is stored with the target, so FreshPlayerPage can refuse
            // cached data after a failed read.
            _playerPageFor = steamId;
            _playerPageError = error;
            // Only repaint when this target's card is actually on screen.
            if (_bundleSteamId == steamId && _tab is "Players" or "Garage")
                RerenderLater();
        }

        /// <summary>
        /// _catalogLoading keeps catalog loads to one at a time. The SteamId falls back to the
        /// selection, then the first row; if none exists, nothing starts.
        /// </summary>
        void EnsureCatalogsLoading(string? steamId, bool force = false)
        {
            var host = AdminSessionHost;
            if (host is null || _catalogLoading)
                return;
            // Ready/Failed are terminal until something force-reloads — no loop.
            if (!force && host.Catalogs is not null && host.CatalogStatus == AdminCatalogStatus.Ready)
                return;
            if (!force && host.CatalogStatus == AdminCatalogStatus.Failed)
                return;
            var sid = steamId ?? Selected ?? _data?.FirstOrDefault()?.SteamId;
            if (sid is null) return;
            _catalogLoading = true;
            _ = LoadCatalogsAsync(sid, force);
        }

        /// <summary>
        /// The flag is cleared in finally, even on cancellation. A repaint follows only while a
        /// player bundle is open on Players or Garage.
        /// </summary>
        async Task LoadCatalogsAsync(string steamId, bool force)
        {
            try
            {
                await AdminSessionHost!.EnsureCatalogsAsync(steamId, force, _closed.Token);
            }
            catch (OperationCanceledException) { return; }
            catch { /* reported via CatalogStatus */ }
            finally { _catalogLoading = false; }
            if (_closed.IsCancellationRequested) return;
            if (_bundleSteamId is not null && _tab is "Players" or "Garage")
                RerenderLater();
        }

        // Defer a repaint one frame so it cannot preempt the load that triggered this code on the same stack.
        void RerenderLater()
        {
            // Background priority lets pending higher-priority work run first. The conditions are
            // checked again when it runs, because the tab or the window state may have changed in
            // between.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!_closed.IsCancellationRequested && _bundleSteamId is not null && _tab is "Players" or "Garage")
                    RenderTab();
            });
        }

        /// <summary>
        /// Preloads catalogs only when the Players or Garage area is allowed and a session host
        /// exists.
        /// </summary>
        void WarmCatalogs()
        {
            if (AdminSessionHost is null || !(Allowed(AdminArea.Players) || Allowed(AdminArea.Garage)))
                return;
            var sid = Selected ?? _data?.FirstOrDefault()?.SteamId;
            EnsureCatalogsLoading(sid);
        }
        /// <summary>
        /// Reports failure only while no reload is running, so a retry in progress shows as loading
        /// rather than failed.
        /// </summary>
        bool CatalogFailed => AdminSessionHost?.CatalogStatus == AdminCatalogStatus.Failed && !_catalogLoading;

        /// <summary>
        /// Clearing the stored page target and error makes PlayerPageLoading true, so the next
        /// render's EnsurePlayerPageLoading reads the page again. Catalogs are force-reloaded, and
        /// the tab repaints at once to show the loading state.
        /// </summary>
        void RetryCatalogs(string? steamId, bool includePlayerPage)
        {
            if (includePlayerPage && steamId is not null)
            {
                _playerPageFor = null;
                _playerPageError = null;
            }
            EnsureCatalogsLoading(steamId, force: true);
            RenderTab();
        }
        #endregion

        #region Page cards
        /// <summary>
        /// The edit cards for the selected player, gated by the verified capabilities of the active session.
        /// </summary>
        void AppendAdminWriteSections(OverlayAdminPlayerDto player)
        {
            if (AdminSessionHost is null)
                return;
            var sid = player.SteamId;
            var character = player.Character;
            // With no character, only the prime card (if verified and writable) and dino restore
            // are shown. The prime check reads the capability set currently held, without
            // requesting one for this player.
            if (character is null)
            {
                if (AdminSessionHost.Capabilities.GetValueOrDefault(AdminCapability.SetPrimeEligible) == AdminCapabilityState.Verified
                    && CanWrite(AdminCapability.SetPrimeEligible))
                    AppendPrimeCard(sid, null);
                AppendDinoRestoreSection(player);
                return;
            }
            // A capability set nobody checked yet must show a checking hint, not pretend "no rights".
            if (!EnsureCapabilitiesLoadingFor(sid))
            {
                Caption(AdminText.SectionAdminActions, 0);
                Help(AdminText.CapabilitiesChecking);
                LoadingRows(2);
                return;
            }
            var caps = AdminSessionHost.Capabilities;
            bool Has(AdminCapability cap) => caps.GetValueOrDefault(cap) == AdminCapabilityState.Verified && CanWrite(cap);
            // When no capability is verified at all, every later card returns early here,
            // including dino restore.
            if (!caps.Values.Any(s => s == AdminCapabilityState.Verified)) return;
            EnsurePlayerPageLoading(sid);
            // The page is null while loading or after a failed read, and the stamina and nutrition
            // sections receive it as is.
            var page = FreshPlayerPage(sid);                     // stamina + nutrition value sources
            if (Has(AdminCapability.SetPlayerStats))
                AppendCharacterSection(sid, character);
            if (Has(AdminCapability.SetLiveMutations))
                AppendMutationsSection(sid, player.Online);
            if (Has(AdminCapability.SetPrimeEligible))
                AppendPrimeCard(sid, character);
            AppendDinoRestoreSection(player);
            if (Has(AdminCapability.SetStamina) || Has(AdminCapability.SetNutrition))
            {
                BeginCard();
                MarkWheelAnchor("admin.player.supply");
                SectionHeader(AdminText.SectionSupply);
                // While the page read is pending, placeholder rows stand in for the stamina and
                // nutrition editors.
                if (PlayerPageLoading(sid))
                {
                    Help(AdminText.SupplyLoading);
                    LoadingRows(1);
                }
                else
                {
                    BeginCardRow();
                    if (Has(AdminCapability.SetStamina)) AppendStaminaSection(sid, page);
                    if (Has(AdminCapability.SetNutrition)) AppendNutritionSection(sid, page);
                    EndCardRow();
                }
                EndCard();
            }
        }

        /// <summary>
        /// Returns null unless the loaded capabilities belong to this player and at least one is
        /// verified. Otherwise the predicate matches the Has check used in
        /// AppendAdminWriteSections.
        /// </summary>
        Func<AdminCapability, bool>? PlayerWriteChecks(OverlayAdminPlayerDto player)
        {
            if (AdminSessionHost is null || player.Character is null || _capabilitiesSteamId != player.SteamId)
                return null;
            var caps = AdminSessionHost.Capabilities;
            if (!caps.Values.Any(s => s == AdminCapabilityState.Verified))
                return null;
            return c => caps.GetValueOrDefault(c) == AdminCapabilityState.Verified && CanWrite(c);
        }

        /// <summary>
        /// Returns true only when the loaded capabilities belong to steamId. Only one refresh runs
        /// at a time; a call for another player during a refresh returns false and relies on the
        /// repaint after it to start its own check.
        /// </summary>
        bool EnsureCapabilitiesLoadingFor(string? steamId)
        {
            if (AdminSessionHost is null)
                return false;
            if (_capabilitiesSteamId == steamId)
                return true;
            if (!_capabilitiesLoading)
            {
                _capabilitiesLoading = true;
                _ = RefreshCapabilitiesThenRerenderAsync(steamId!, _selectionVersion);
            }
            return false;
        }

        /// <summary>
        /// The selection version is captured when the refresh starts. Exceptions are swallowed and
        /// the flow continues, so a failed refresh still records steamId as checked, which ends the
        /// checking hint without starting a retry loop.
        /// </summary>
        async Task RefreshCapabilitiesThenRerenderAsync(string steamId, int version)
        {
            try
            {
                await AdminSessionHost!.RefreshCapabilitiesAsync(steamId, _closed.Token);
            }
            catch { /* writes stay hidden */ }
            finally { _capabilitiesLoading = false; }
            if (_closed.IsCancellationRequested) return;
            if (version != _selectionVersion)
            {
                // The selection moved on while this refresh ran: repaint so the current player starts its own check.
                if (_bundleSteamId is not null && _tab is not ("WebAdmin" or "Server" or "Support")) RenderTab();
                return;
            }
            _capabilitiesSteamId = steamId;
            UpdateSessionIndicator();
            if (_bundleSteamId == steamId && _tab is not ("WebAdmin" or "Server" or "Support")) RenderTab();
        }

        /// <summary>
        /// Places the growth and vitals blocks side by side in one card row.
        /// </summary>
        void AppendCharacterSection(string steamId, CharacterDto character)
        {
            BeginCard();
            MarkWheelAnchor("admin.player.character");
            SectionHeader(AdminText.SectionCharacter);
            BeginCardRow();
            AppendGrowthBlock(steamId, character);
            AppendVitalsBlock(steamId, character);
            EndCardRow();
            EndCard();
        }

        /// <summary>
        /// Wraps the prime section in its own card; character may be null when the player has none.
        /// </summary>
        void AppendPrimeCard(string steamId, CharacterDto? character)
        {
            BeginCard();
            AppendPrimeSection(steamId, character);
            EndCard();
        }
        #endregion

        /// <summary>
        /// Uses at most one decimal and Loc.Culture's separator; for example, 12.345 gives "12.3"
        /// and 50.0 gives "50".
        /// </summary>
        static string FormatPercent(double percent) =>
            percent.ToString("0.#", Loc.Culture);
    }
}
