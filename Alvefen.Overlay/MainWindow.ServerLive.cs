using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Overlay.Services.Live;

namespace Alvefen.Overlay
{
    public partial class MainWindow : Window
    {
        /// <summary>Keeps the admin's AldaDex server config available to staff even when they don't shop.</summary>
        private void StartServerLimitsConfigRefresh()
        {
            if (_standaloneSkinEditor || _serverLimitsConfigTimer is not null) return;
            _serverLimitsConfigTimer = new()
            {
                Interval = ServerLimitsMirrorSync.RefreshInterval
            };
            _serverLimitsConfigTimer.Tick += async (_, _) => await RefreshServerLimitsConfigAsync();
            _serverLimitsConfigTimer.Start();
            _ = FirstServerLimitsConfigRefreshAsync();
        }

        /// <summary>Waits 30 seconds, then runs the first refresh.</summary>
        private async Task FirstServerLimitsConfigRefreshAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            await RefreshServerLimitsConfigAsync();
        }

        /// <summary>Whether an API denial means "this PC is not an admin session".</summary>
        internal static bool IsAdminDenial(string? code)
            => code == "forbidden" || code == "unauthorized" || code == "http_403" || code == "http_401";

        /// <summary>
        /// Whether a denied AldaDex probe should still let the earned map style through.
        /// Only the two states that mean "this account cannot read the config":
        /// an account off the server group, or one without the capability.
        /// </summary>
        internal static bool MapStyleReadableWithout(AdminGateOutcome outcome)
            => outcome is AdminGateOutcome.NotMember or AdminGateOutcome.NoCapability;

        /// <summary>
        /// One reconciliation: live player population plus the full AldaDex per-group Limits
        /// tables, mirrored to the server independently of the Shop tab.
        /// </summary>
        private async Task RefreshServerLimitsConfigAsync()
        {
            if (_serverLimitsConfigRefreshing || App.AlvefenApi is null || DateTime.UtcNow < _serverLimitsConfigNotAdminUntil)
                return;
            // This PC is not an admin session, and asking would gain nothing.
            if (!Directory.Exists(AldaDexAccessProbe.AdminProfileFolder))
            {
                OverlayRuntimeLog.Live("SERVERLIMITS-REFRESH", "skipped: no admin session on this PC");
                return;
            }
            _serverLimitsConfigRefreshing = true;
            try
            {
                var access = await App.AlvefenApi.GetAdminAccessAsync(CancellationToken.None);
                if (access.Error is { } accessError)
                {
                    if (IsAdminDenial(accessError.Code))
                        _serverLimitsConfigNotAdminUntil = DateTime.UtcNow.AddMinutes(30);
                    OverlayRuntimeLog.Live("SERVERLIMITS-REFRESH", $"skipped: admin access {accessError.Code}");
                    return;
                }

                var context = access.Value;
                if (context?.Role is not ("Admin" or "Owner") || string.IsNullOrWhiteSpace(context.AldaDexServerId))
                {
                    _serverLimitsConfigNotAdminUntil = DateTime.UtcNow.AddMinutes(30);
                    OverlayRuntimeLog.Live("SERVERLIMITS-REFRESH", $"skipped: role={access.Value?.Role ?? "-"} aldaDexServer={(string.IsNullOrWhiteSpace(access.Value?.AldaDexServerId) ? "missing" : "set")}");
                    return;
                }

                using var probe = new AldaDexAccessProbe(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var (outcome, population, groupLimits) = await probe.ReadServerLimitsConfigAsync(
                    context.AldaDexServerId, context.ServerId, timeout.Token);
                if (outcome != AdminGateOutcome.Allowed)
                {
                    // Debug, not live: this repeats on every refresh and is simply silent when
                    // AldaDex is off or the browsing admin is not in it.
                    OverlayRuntimeLog.Lifetime("serverlimits-refresh", $"not-read outcome={outcome}");
                    // Only an account that cannot read the config still gets the earned map style.
                    await PushMapStyleMirrorAsync(probe, context, MapStyleReadableWithout(outcome), timeout.Token);
                    return;
                }

                await PushExtrasMirrorAsync(probe, context, timeout.Token);
                await PushGarageLimitsMirrorAsync(probe, context, timeout.Token);

                var now = DateTimeOffset.UtcNow;
                if (population is not null &&
                    !ServerLimitsMirrorSync.ShouldPush(context.ServerId, "population", ServerLimitsMirrorSync.Signature(population), now))
                {
                    // Nothing changed since the server last accepted it. Sending it again gains
                    // nothing and would put a write on every refresh for ever.
                    population = null;
                }
                if (groupLimits is not null &&
                    !ServerLimitsMirrorSync.ShouldPush(context.ServerId, "group", ServerLimitsMirrorSync.Signature(groupLimits), now))
                {
                    groupLimits = null;
                }
                if (population is not null || groupLimits is not null)
                {
                    var result = await App.AlvefenApi.UpdateServerLimitsMirrorAsync(
                        new ServerLimitsMirrorUpdateDto(context.AldaDexServerId, population, groupLimits),
                        CancellationToken.None);
                    if (result.Error is not null)
                    {
                        // Let the next refresh try again rather than silently believing the
                        // website has them.
                        if (population is not null) ServerLimitsMirrorSync.Forget(context.ServerId, "population");
                        if (groupLimits is not null) ServerLimitsMirrorSync.Forget(context.ServerId, "group");
                    }
                    OverlayRuntimeLog.Lifetime(
                        "serverlimits-refresh",
                        result.Error is null ? $"stored population={population is not null} groupLimits={groupLimits is not null}" : $"rejected code={result.Error.Code}");
                    // The shop caches its read of the group; drop it.
                    _serverLimitsLastFetchedAt = null;
                }
                await PushMapStyleMirrorAsync(probe, context, canRead: true, timeout.Token);
            }
            catch (OperationCanceledException)
            {
                OverlayRuntimeLog.Lifetime("serverlimits-refresh", "timeout");
            }
            catch (Exception ex)
            {
                OverlayRuntimeLog.Lifetime("serverlimits-refresh", $"failed {ex.GetType().Name}");
            }
            finally
            {
                _serverLimitsConfigRefreshing = false;
            }
        }

        // --- AlvefenServerLive: transport (Alvefen API -> ticket -> LiveClient worker) ---

        /// <summary>The clock the live pipeline stamps its frames with.</summary>
        private static double LiveClock()
            => MiniMapSampleTiming.Clock();

        /// <summary>
        /// Whether the live pipeline should be the source of truth right now: fresh vitals
        /// within the staleness window. False holds the client on the polled overlay signal,
        /// even while the connection stays up.
        /// </summary>
        private bool ServerLiveFresh => _liveModel.HasLiveVitals(LiveClock());

        // Idempotent reconciliation: the Alvefen API decides (group membership), the live client runs.
        private void SyncServerLive()
        {
            var shouldRun = IsGateActive
                            && !_ownerPreviewOpen
                            && !_standaloneSkinEditor
                            && App.AlvefenApi is not null;
            if (shouldRun)
            {
                _serverLive ??= new ServerLiveClient(
                    ct => App.AlvefenApi!.GetLiveTicketAsync(ct),
                    (frame, receivedAt) => Dispatcher.BeginInvoke(() => OnServerLiveFrame(frame, receivedAt)),
                    status => Dispatcher.BeginInvoke(() => OnServerLiveStatus(status)),
                    LiveClock);
                if (!_serverLive.Running) LogLiveGate(true, "player on server");
                _serverLive.Start();
            }
            else if (_serverLive?.Running == true)
            {
                LogLiveGate(false, !IsGateActive ? "player not on server"
                    : _ownerPreviewOpen ? "owner preview"
                    : App.AlvefenApi is null ? "not signed in"
                    : "standalone skin editor");
                _serverLive.Stop();

                // Don't leave the client model believing a position/vitals that nothing will
                // refresh — a later swap to the local map path must not serve them as fresh.
                _liveModel.EndConnection();
            }
        }

        // One line per start/stop of the gate — deliberately not per reconciliation.
        private void LogLiveGate(bool start, string reason)
            => OverlayRuntimeLog.LiveGate(
                $"onServer={IsGateActive} serverId={ServerContext.Current?.Server?.Id.ToString("N")[..8] ?? "-"} " +
                $"liveClientRunning={start} reason={reason}");

        /// <summary>
        /// Restart the client against the currently presented server (a server switch): new
        /// identity means new group membership, hence a fresh ticket.
        /// </summary>
        private void RestartServerLive()
        {
            _serverLive?.Stop();
            _serverLive = null;
            _liveModel.EndConnection();
            _liveHeading.Reset();
            _lastLivePosition = null;
            _overlayPositionAtLiveLoss = null;
            SyncServerLive();
        }

        private void OnServerLiveStatus(ServerLiveStatus status)
        {
            if (status == ServerLiveStatus.Connected)
            {
                _liveModel.BeginConnection();
                _liveDeltasWithoutSnapshot = 0;
            }
            else if (status is ServerLiveStatus.Down or ServerLiveStatus.Reconnecting or ServerLiveStatus.Backoff)
            {
                _liveModel.EndConnection();
            }
            if (status != _serverLiveStatus) OverlayRuntimeLog.ServerLive($"status={status}");
            _serverLiveStatus = status;
        }

        // --- AlvefenServerLive: apply ---

        private void OnServerLiveFrame(LiveFrameDto frame, double receivedAt)
        {
            var now = LiveClock();
            var hadVitals = _liveModel.HasLiveVitals(now);
            var result = _liveModel.Apply(frame, now);
            if (!result.Accepted)
            {
                var rejection = result.Rejection ?? "unknown";
                _liveStatsRejected[rejection] = _liveStatsRejected.GetValueOrDefault(rejection) + 1;

                // A client holding no roster drops every delta as "no_snapshot"; after a few,
                // reconnect for a fresh snapshot.
                if (rejection == "no_snapshot"
                    && ++_liveDeltasWithoutSnapshot >= 3)
                {
                    _liveDeltasWithoutSnapshot = 0;
                    OverlayRuntimeLog.ServerLive("resync: deltas without a snapshot → reconnect");
                    _serverLive?.Reconnect();
                }

                MaybeLogServerLive(now);
                return;
            }

            // The only frame that proves a roster.
            if (frame.Type == "player.snapshot") _liveDeltasWithoutSnapshot = 0;

            _liveStatsFrames++;
            if (result.PositionChanged && _liveModel.Position is { } position)
            {
                _lastLivePosition = position;
                _overlayPositionAtLiveLoss = null;
                if (ProjectPlayerMapToPercent(position.X, position.Y) is { } percent)
                    _liveHeading.Add(position.X, position.Y,
                        percent.Item1 / 100 * MapImageWidth, percent.Item2 / 100 * MapImageHeight);
                if (double.IsFinite(_liveStatsLastPositionAt))
                    _liveStatsPositionIntervalSum += now - _liveStatsLastPositionAt;
                _liveStatsLastPositionAt = now;
                _liveStatsPositions++;

                // The measured send→overlay sample, arriving with the position it measures.
                PushMiniMapSample(new MiniMapSampleTiming(
                    null,
                    _serverLive?.LastRttMs is { } rtt && double.IsFinite(rtt) ? rtt : 0,
                    receivedAt));

                // UI apply cost: from receipt to here, in ms.
                _liveStatsFirstFrameSum += (LiveClock() - receivedAt) * 1000;
                _liveStatsFirstFrames++;
            }
            if (result.VitalsChanged || result.PresenceChanged || frame.Type == "player.snapshot"
                || hadVitals != _liveModel.HasLiveVitals(now))
            {
                UpdateStatusHud();
                // Vital evidence only when a vital may have changed; rate limited per field.
                if (frame.Data is { } data) LogLiveVitals(data, frame.ServerTime, receivedAt);
            }
            NoteLiveSource(now);
            MaybeLogServerLive(now);
        }

        /// <summary>
        /// Evidence line when the pipeline loses its own grip and the overlay's path takes over
        /// (or the reverse).
        /// </summary>
        private void NoteLiveSource(double now)
        {
            var reason = _liveModel.NotLiveReason(now);
            var fresh = reason is null;
            if (fresh == _liveWasFresh) return;
            _liveWasFresh = fresh;
            OverlayRuntimeLog.LiveSourceSwitch(fresh
                ? "fallback -> server-direct reason=fresh"
                : $"server-direct -> fallback reason={reason}");

            // Remember where the overlay was at the hand-off, so the last live place can be held
            // while the overlay still reads the same spot.
            if (!fresh)
                _overlayPositionAtLiveLoss = (_overlayMe?.Position?.X, _overlayMe?.Position?.Y);
        }

        /// <summary>
        /// The current live player sample — place AND heading — or null when the pipeline has no
        /// fresh position (the caller then falls back to the polled overlay path). Both halves are
        /// the server's own.
        /// </summary>
        private ((double X, double Y) Point, double? Heading)? LiveSelfSample()
        {
            var now = LiveClock();
            if (_liveModel.HasLivePosition(now) && _liveModel.Position is { } position
                && ProjectPlayerMapToPercent(position.X, position.Y) is { } point)
                return (point, _liveHeading.Degrees);
            NoteLiveSource(now);
            return null;
        }

        /// <summary>
        /// The place and heading to hold when the LIVE position is gone: the last live position
        /// and heading, only while the overlay still reads the same place it read at the loss.
        /// The held position is withdrawn the moment the overlay reads somewhere else.
        /// </summary>
        private ((double X, double Y) Point, double? Heading)? LiveHoldSample()
        {
            if (_lastLivePosition is not { } at
                || _overlayPositionAtLiveLoss is not { } stillHere)
                return null;

            if (_overlayMe?.Position?.X != stillHere.X || _overlayMe?.Position?.Y != stillHere.Y)
            {
                _overlayPositionAtLiveLoss = null;
                return null;
            }

            if (ProjectPlayerMapToPercent(at.X, at.Y) is not { } point) return null;

            return (point, _liveHeading.Degrees);
        }

        /// <summary>
        /// The current live vital percents for the HUD.
        /// </summary>
        private (double? Health, double? Stamina, double? Hunger, double? Thirst, double? Growth)? LiveHudVitals()
            => _liveModel.VitalsPercent(LiveClock());

        // --- AlvefenServerLive: hot-path evidence ---

        /// <summary>
        /// One line per vital that changed, every two seconds at most each: the server's value
        /// under its own name, the age of the frame it arrived in, and the ms from the worker
        /// receiving it to the UI having applied it.
        /// </summary>
        private void LogLiveVitals(LivePlayerDataDto data, DateTimeOffset serverTime, double receivedAt)
        {
            var now = LiveClock();
            var uiApplyMs = (now - receivedAt) * 1000;
            var frameAgeMs = (DateTimeOffset.UtcNow - serverTime).TotalMilliseconds;

            foreach (var (name, value) in new (string Name, double? Value)[]
                     {
                         ("health", data.Health), ("stamina", data.Stamina), ("hunger", data.Hunger),
                         ("thirst", data.Thirst), ("growth", data.Growth)
                     })
            {
                if (value is not { } v) continue;
                if (_liveVitalLoggedAt.TryGetValue(name, out var at) && now - at < 2) continue;
                _liveVitalLoggedAt[name] = now;

                OverlayRuntimeLog.LiveVital(
                    $"field={name} serverValue={v.ToString("0.00", CultureInfo.InvariantCulture)} " +
                    $"frameAgeMs={frameAgeMs:0} uiApplyMs={uiApplyMs:0.0} source=server-direct");
            }
        }

        private void MaybeLogServerLive(double now)
        {
            if (double.IsNaN(_liveStatsSince)) _liveStatsSince = now;
            if (now - _liveStatsSince < 10) return;

            var intervals = Math.Max(0, _liveStatsPositions - 1);
            var sampleAgeMs = _liveModel.LastServerTime is { } serverTime
                ? (DateTimeOffset.UtcNow - serverTime).TotalMilliseconds
                : double.NaN;
            OverlayRuntimeLog.ServerLive(
                $"connected={_serverLiveStatus == ServerLiveStatus.Connected} " +
                $"rttMs={(_serverLive?.LastRttMs is { } rtt && double.IsFinite(rtt) ? rtt.ToString("0") : "-")} " +
                $"sampleAgeMs={(double.IsFinite(sampleAgeMs) ? sampleAgeMs.ToString("0") : "-")} frames={_liveStatsFrames} " +
                $"positions={_liveStatsPositions} " +
                $"positionIntervalMs={(intervals > 0 ? (_liveStatsPositionIntervalSum / intervals * 1000).ToString("0") : "-")} " +
                $"firstFrameMs={(_liveStatsFirstFrames > 0 ? (_liveStatsFirstFrameSum / _liveStatsFirstFrames).ToString("0.0") : "-")} " +
                $"rejected={(_liveStatsRejected.Count == 0 ? "0" : string.Join(",", _liveStatsRejected.Select(r => $"{r.Key}:{r.Value}")))} " +
                $"source={(_liveWasFresh ? "server-direct" : "fallback")}");
            _liveStatsRejected.Clear();
            _liveStatsSince = now;
            _liveStatsFrames = _liveStatsPositions = _liveStatsFirstFrames = 0;
            _liveStatsFirstFrameSum = _liveStatsPositionIntervalSum = 0;
            _liveStatsLastPositionAt = double.NaN;
        }

        /// <summary>
        /// An objective bar, built by proportion rather than by measured pixels: two columns
        /// sized in stars.
        /// </summary>
        private FrameworkElement QuestProgressBar(double fraction, QuestState state)
        {
            var bar = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(fraction, 0.0001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - fraction, 0.0001), GridUnitType.Star) });

            var track = new Border { CornerRadius = new CornerRadius(2), Background = SupportBrush("NxProgressTrack") };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            if (fraction > 0)
            {
                bar.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(2),
                    Background = SupportBrush(state == QuestState.Open ? "NxAccent" : "NxSuccess")
                });
            }
            return bar;
        }

        /// <summary>State chip: border + tint, same vocabulary as NxBadgeStyle.</summary>
        private Border QuestStatusChip(QuestState state)
        {
            var (foreground, tint) = QuestPresentation.StatusTone(state) switch
            {
                QuestPresentation.Tone.Success => ("NxSuccess", "NxSuccessSoft"),
                QuestPresentation.Tone.Muted => ("NxTextMuted", (string?)null),
                _ => ("NxAccent", "NxAccentSoft")
            };
            var chip = new Border
            {
                Style = SupportStyle("NxBadgeStyle"),
                Padding = new Thickness(6, 0, 6, 1)
            };
            chip.BorderBrush = SupportBrush(foreground == "NxTextMuted" ? "NxBorderStrong" : foreground);
            chip.Background = tint is null ? Brushes.Transparent : SupportBrush(tint);
            chip.Child = new TextBlock
            {
                Text = QuestPresentation.StatusText(state),
                Foreground = SupportBrush(foreground),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold
            };
            return chip;
        }

        private void RenderShop(bool forceRender = false)
        {
            MainScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            if (!_shopLanguageHooked)
            {
                // Language change re-renders the open shop.
                _shopLanguageHooked = true;
                Loc.LanguageChanged += () => { if (_tab == "shop") RenderShop(forceRender: true); };
            }
            if (forceRender || _shopHeaderRenderedFor != _shopSection)
            {
                ContentRoot.Children.Clear();
                ContentRoot.Children.Add(ShopHeader());
                _shopHeaderRenderedFor = _shopSection;
                RenderShopSectionContent();
            }
            else if (_shopRenderedWalletKey != WalletKey)
            {
                RenderShopSectionContent();
            }

            if (_shopSection == "skin") EnsureSkinShopLoadedAsync(forceRender);
            else if (_shopSection == "extras") EnsureExtrasLoadedAsync(forceRender);
            else EnsureDinoShopLoadedAsync(forceRender);
        }

        internal static int ShopColumns(double width)
            => width >= ShopTwoColumnMinWidth ? 2 : 1;

        /// <summary>Bank balance for display; null when offline or unconfigured.</summary>
        private long? ShopBalance => (!_walletLoadFailed && _wallet is { ProviderConfigured: true })
            ? _wallet.Balance
            : null;

        /// <summary>Identity for the ambient render-once state (bank balance + currency):
        /// the shop body rebuilds when this changes.</summary>
        private string WalletKey => $"{ShopBalance?.ToString() ?? "?"}|{_wallet?.CurrencyLabel}";
    }
}
