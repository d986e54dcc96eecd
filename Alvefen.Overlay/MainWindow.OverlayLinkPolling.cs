/*
 * Tracks whether the overlay link to the API is connected and keeps live player data flowing into
 * the window. ConnectOverlayTokenAsync and RefreshOverlayLinkAsync set the tri-state
 * _overlayConnected, report it to App.PlayerAuth and, when connected, start _overlayMeTimer with
 * an immediate PollOverlayMeAsync. A successful poll stores the data, feeds minimap timing and
 * trail samples, and rerenders the active tab within throttles. A rate-limit error lengthens the
 * timer interval, and a lost-link error stops it. In-flight flags keep connect calls, and poll
 * calls, from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    private async Task<ApiError?> ConnectOverlayTokenAsync(string token, string sid)
    {
        // A concurrent or impossible connect returns a "busy" error instead of waiting, so the
        // caller sees a failure rather than a silent no-op.
        if (_overlayConnectInFlight || App.AlvefenApi == null)
        {
            return new ApiError("busy", null);
        }

        _overlayConnectInFlight = true;
        try
        {
            var result = await App.AlvefenApi.ConnectOverlayAsync(
                token,
                null,
                CancellationToken.None,
                sid);
            if (result.Error is not null)
            {
                OverlayRuntimeLog.Lifetime("player-account-connect", $"rejected code={result.Error.Code}");
                return result.Error;
            }

            _overlayConnected = true;
            App.PlayerAuth.SetOverlayConnected(_overlayConnected);
            // The interval is reset to the target first, so any backoff left from earlier rate
            // limiting does not carry over into the new session.
            _overlayMeTimer.Interval = OverlayMeTargetInterval();
            _overlayMeTimer.Start();
            // Polling once right away means the dashboard render and the liveData log value below
            // reflect fresh data rather than an empty state.
            await PollOverlayMeAsync();
            await RefreshOverlayAuthDiagnosticsAsync();
            if (_tab == "dashboard") RenderCurrentTab();
            OverlayRuntimeLog.Lifetime("player-account-connect",
                $"overlay=ok liveData={(_overlayMe?.HasData == true ? "yes" : "no")}");
            return null;
        }
        finally
        {
            // The flag is cleared even when the connect throws; otherwise every later attempt
            // would get "busy".
            _overlayConnectInFlight = false;
        }
    }

    private async Task RefreshOverlayLinkAsync()
    {
        try
        {
            if (App.AlvefenApi == null) return;
            ApiResult<AldaDexOverlayStatusDto> result = default!;
            int failures = 0;
            // This makes at most three attempts, and only transient codes retry. Two transient
            // failures wait RetryDelay(1) and then RetryDelay(2) before the third call, and the
            // loop ends at failures == 3 whatever the result.
            do
            {
                if (failures > 0)
                    await Task.Delay(OverlayLinkRules.RetryDelay(failures));
                result = await App.AlvefenApi.GetOverlayStatusAsync(CancellationToken.None);
                failures++;
            } while (result.Error != null && OverlayLinkRules.IsTransient(result.Error.Code) && failures < 3);

            // A null result means the state is unknown rather than disconnected, which is what
            // triggers the recheck below.
            _overlayConnected = OverlayLinkRules.Decide(result.Error?.Code, result.Value?.Connected);
            OverlayRuntimeLog.PlayerAuth($"overlay-link check result={(_overlayConnected.HasValue ? (_overlayConnected.Value ? "Connected" : "Missing") : "Unknown")} error={result.Error?.Code ?? "-"}");
            App.PlayerAuth.SetOverlayConnected(_overlayConnected);

            if (_overlayConnected == null)
                ScheduleOverlayLinkRecheck();
            
            if (_overlayConnected == true)
            {
                _currentPlayer.ApplyOverlayMe(null, connected: true);
                _overlayMeTimer.Interval = OverlayMeTargetInterval();
                _overlayMeTimer.Start();
                // This poll is not awaited, so diagnostics refresh while it runs, and its
                // exceptions do not reach the catch below.
                PollOverlayMeAsync();
            }
            await RefreshOverlayAuthDiagnosticsAsync();
        }
        catch
        {
            // Any exception is treated as an unknown state and retried later, rather than reported
            // as disconnected.
            _overlayConnected = null;
            App.PlayerAuth.SetOverlayConnected(null);
            ScheduleOverlayLinkRecheck();
        }
    }

    private async void LoadAvatarAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            AvatarImage.Source = null;
            return;
        }
        
        try
        {
            url = ResolveAvatarUrl(url);
            // Empty input clears the image, but a resolved URL that is not http(s) leaves the
            // current image in place.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var bytes = await client.GetByteArrayAsync(url);
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream
            // afterwards is harmless. Freeze makes the bitmap immutable and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            AvatarImage.Source = bitmap;
            UpdateAvatarClip();
        }
        catch
        {
            AvatarImage.Source = null;
        }
    }

    private async Task PollOverlayMeAsync()
    {
        if (_overlayMePollInFlight || App.AlvefenApi == null) return;
        _overlayMePollInFlight = true;
        var sampleStart = MiniMapSampleTiming.Clock();
        try
        {
            var result = await App.AlvefenApi.GetOverlayMeAsync(CancellationToken.None);
            var sampleReady = MiniMapSampleTiming.Clock();
            if (result.Error == null)
            {
                _overlayMe = result.Value;
                _overlayMeLastFetchedAt = DateTime.UtcNow;
                // The timing record pairs the server-reported sample age with the fetch round
                // trip, which is the clock difference scaled by 1000.
                PushMiniMapSample(new MiniMapSampleTiming(
                    result.Value?.SampleAgeMs,
                    (sampleReady - sampleStart) * 1000,
                    sampleReady));
                LogLiveResponse(result.Value);
                _currentPlayer.ApplyOverlayMe(result.Value, connected: true);
                ApplyOverlayGate(PlayerReadOutcome.None);
                UpdateStatusHud();
                LogLiveState();
                ApplyOverlayMeCadence();
                if (_showTrail && _overlayMe?.Position is { } pos &&
                    pos.X is { } rawX && pos.Y is { } rawY)
                {
                    var world = AldaDexWorldCoords.FromCentralOverlay(rawX, rawY);
                    // A missing Z is recorded as 0, and the timestamp is seconds since system
                    // start.
                    _trail.AddSample(world.Item1, world.Item2, pos.Z ?? 0, Environment.TickCount64 / 1000.0);
                }
                // While hidden, rendering is skipped and flagged so it can be caught up later.
                if (!MainContentVisible)
                    _renderSkippedWhileHidden = true;
                else if (_tab == "dashboard")
                {
                    // Dashboard redraws are throttled to the gap chosen by the performance mode,
                    // even though polls may arrive faster.
                    if (DateTime.UtcNow - _lastLiveDashboardRender >= PerformanceProfiles.LiveDashboardRenderGap(App.Settings.PerformanceMode))
                    {
                        _lastLiveDashboardRender = DateTime.UtcNow;
                        RenderCurrentTab();
                    }
                }
                else if (_tab == "map" && _mapCardBuilt && _mapMarkerCanvas != null)
                {
                    // Only the player markers and the trail are redrawn, using an empty node list,
                    // so the map card itself is not rebuilt.
                    DrawPlayerMapMarkers(_mapMarkerCanvas, new List<System.Text.Json.Nodes.JsonNode>());
                    if (_trailCanvas != null)
                        DrawTrailLayer(_trailCanvas);
                }
            }
            else
            {
                if (result.Error.Code == "provider_rate_limited")
                {
                    // Upstream asked us to slow down: back off the poll interval.
                    var next = Math.Max(
                        OverlayMeTargetInterval().TotalMilliseconds,
                        Math.Min(OverlayMeMaxInterval.TotalMilliseconds, _overlayMeTimer.Interval.TotalMilliseconds * 1.5));
                    _overlayMeTimer.Interval = TimeSpan.FromMilliseconds(next);
                    return;
                }
                // These codes mean the link itself is gone, so live data is cleared and polling
                // stops until a connect or link refresh restarts the timer.
                if (result.Error.Code is "overlay_not_connected" or "overlay_token_invalid")
                {
                    _overlayConnected = false;
                    App.PlayerAuth.SetOverlayConnected(_overlayConnected);
                    _overlayMe = null;
                    _overlayMeLastFetchedAt = null;
                    _currentPlayer.ApplyOverlayMe(null, connected: false);
                    _overlayMeTimer.Stop();
                    if (_tab == "dashboard") RenderCurrentTab();
                }
                else
                {
                    // Other errors keep the connected state but show the player without live data
                    // for this cycle.
                    _currentPlayer.ApplyOverlayMe(null, connected: true);
                }
            }
        }
        finally
        {
            _overlayMePollInFlight = false;
            // This side-panel render runs after every poll, including errors and rate-limit
            // returns.
            if (_tab == "dashboard")
                RenderMutationsAndEffects();
            else if (MainContentVisible)
                RenderNutrientsSidebar();
        }
    }
}
