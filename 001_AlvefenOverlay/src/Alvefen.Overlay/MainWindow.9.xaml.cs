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
    private void BuildMapCard(Border mapCard)
    {
        var mapGrid = new Grid();
        var map = new Image
        {
            Source = LoadBitmap(".gateway-map.png") ?? LoadBitmap("map.png"),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Opacity = 0.96,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };
        mapGrid.Children.Add(map);

        var mapHost = new Grid
        {
            ClipToBounds = true,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            FocusVisualStyle = null
        };
        var mapScale = new ScaleTransform(_playerMapZoom, _playerMapZoom);
        var mapTranslate = new TranslateTransform();
        var mapTransform = new TransformGroup();
        mapTransform.Children.Add(mapScale);
        mapTransform.Children.Add(mapTranslate);
        mapHost.RenderTransform = mapTransform;
        mapHost.RenderTransformOrigin = new Point(0.5, 0.5);
        mapHost.Children.Add(mapGrid);
        mapHost.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width <= 0) return;
            var newH = Math.Clamp(e.NewSize.Width * 1.0021794871794871, MapCardMinHeight, MapCardMaxHeight);
            if (Math.Abs(mapCard.Height - newH) > 0.5) mapCard.Height = newH;
        };

        var trailCanvas = new Canvas { IsHitTestVisible = false };
        mapHost.Children.Add(trailCanvas);
        var poiCanvas = new Canvas { IsHitTestVisible = false };
        DrawAldaDexPois(poiCanvas);
        mapHost.Children.Add(poiCanvas);

        var mapToolbar = new WrapPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var playerMapBtn = MapToolbarButton(Loc.T("Ov_Map_PlayerMap"), (_, _) => CenterPlayerMapOnSelf(mapHost, mapScale, mapTranslate));
        playerMapBtn.ToolTip = Loc.T("Ov_Map_OpenPlayerMapTip");
        mapToolbar.Children.Add(playerMapBtn);
        System.Windows.Controls.Button poiToggle = null!;
        poiToggle = MapToolbarButton(Loc.T(_showAldaDexPois ? "Ov_Map_PoisOn" : "Ov_Map_PoisOff"), (_, _) =>
        {
            _showAldaDexPois = !_showAldaDexPois;
            poiToggle.Content = Loc.T(_showAldaDexPois ? "Ov_Map_PoisOn" : "Ov_Map_PoisOff");
            App.Settings.MapShowAldaDexPois = _showAldaDexPois;
            App.SaveSettings();
            if (_aldaDexPoiCanvas != null) DrawAldaDexPois(_aldaDexPoiCanvas);
            UpdateMiniMap();
        });
        _aldaDexPoiCanvas = poiCanvas;
        mapToolbar.Children.Add(poiToggle);
        mapToolbar.Children.Add(MapToolbarButton(Loc.T("Ov_Map_ResetView"), (_, _) => ResetPlayerMap(mapHost, mapScale, mapTranslate)));
        mapCard.Child = new Grid
        {
            Children =
            {
                mapHost,
                new Border
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    Child = mapToolbar
                }
            }
        };
        _playerMapZoom = Math.Clamp(_playerMapZoom, 1.0, 3.0);
        ClampPlayerMapOffset(mapHost);
        mapScale.ScaleX = _playerMapZoom;
        mapScale.ScaleY = _playerMapZoom;
        mapTranslate.X = _playerMapOffsetX;
        mapTranslate.Y = _playerMapOffsetY;
        mapCard.Cursor = System.Windows.Input.Cursors.Hand;
        mapCard.MouseWheel += (_, e) => PlayerMapWheel(e, mapHost, mapScale, mapTranslate);
        mapHost.MouseLeftButtonDown += (_, e) => PlayerMapDragStart(e, mapHost);
        mapHost.MouseMove += (_, e) => PlayerMapDragMove(e, mapHost, mapTranslate);
        mapHost.MouseLeftButtonUp += (_, e) => PlayerMapDragEnd(e, mapHost);
        mapHost.MouseLeave += (_, e) => PlayerMapDragEnd(e, mapHost);

        mapHost.SizeChanged += (_, _) =>
        {
            if (_playerMapZoom <= 1.001 && (_playerMapOffsetX != 0 || _playerMapOffsetY != 0))
            {
                _playerMapOffsetX = 0;
                _playerMapOffsetY = 0;
                mapTranslate.X = 0;
                mapTranslate.Y = 0;
            }
        };

        trailCanvas.Loaded += (_, _) => DrawTrailLayer(trailCanvas);
        trailCanvas.SizeChanged += (_, _) => DrawTrailLayer(trailCanvas);
        poiCanvas.Loaded += (_, _) => DrawAldaDexPois(poiCanvas);
        poiCanvas.SizeChanged += (_, _) => DrawAldaDexPois(poiCanvas);
    }

    private Border BuildTeleportSidebarRow(
        TeleportLocationDto location,
        bool allowed,
        string denialReason,
        bool hasActiveTeleport,
        Tuple<ActiveTeleportDto?, TeleportError?>? activeTeleportState)
    {
        var (label, _, note, id) = TeleportRow(location);
        var locationId = id;
        string? tooltip = null;
        if (!allowed)
            tooltip = hasActiveTeleport ? Loc.F("Ov_Map_TeleportDeniedAlreadyTeleporting", label) : TeleportErrorUserMessage.PlannerDenialShort(denialReason);

        var root = new Grid
        {
            Height = 72,
            Background = Brushes.Transparent,
            Cursor = allowed && !hasActiveTeleport ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.No,
            SnapsToDevicePixels = true
        };
        var accent = new Border
        {
            Width = 3,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Background = Brush("#0050F6FF")
        };
        root.Children.Add(accent);
        var button = new Button
        {
            Padding = new Thickness(0),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Cursor = allowed && !hasActiveTeleport ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.No,
            Background = Brushes.Transparent,
            Template = BuildTeleportSidebarRowTemplate(null),
            FocusVisualStyle = null,
            IsEnabled = allowed && !hasActiveTeleport,
            Tag = locationId
        };
        if (!string.IsNullOrWhiteSpace(tooltip))
            button.ToolTip = tooltip;

        bool active = _teleportPendingId == locationId;
        var indicator = new TextBlock
        {
            Text = active ? "…" : (allowed ? "›" : "·"),
            Foreground = Brush("#9FF8FF"),
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Width = 12
        };

        void Apply(bool hover)
        {
            bool on = hover || active;
            button.Background = on
                ? (active ? Brush("#2A1FA0B4") : Brush("#141E7F92"))
                : Brush("#00000000");
            accent.Background = on ? Brush("#FF50F6FF") : Brush("#0050F6FF");
            indicator.Foreground = on ? Brush("#FF50F6FF") : Brush(allowed ? "#9FF8FF" : "#5A6C76");
        }

        var text = LandingButtonText.Tall(label, Brush(button.IsEnabled ? "#DDF8FF" : "#6C818C"), FontSizeBody - 7);
        button.MouseEnter += (_, _) => Apply(true);
        button.MouseLeave += (_, _) => Apply(false);
        button.IsEnabledChanged += (_, _) => text.Foreground = Brush(button.IsEnabled ? "#DDF8FF" : "#6C818C");

        void setActive(bool value)
        {
            active = value;
            button.IsEnabled = !value && allowed;
            indicator.Text = value ? "…" : (allowed ? "›" : "·");
            Apply(false);
        }

        button.Click += async (_, _) =>
        {
            await RunTeleportFromSidebarAsync(locationId, label, setActive);
        };
        button.Content = new Grid
        {
            Children =
            {
                new StackPanel
                {
                    Margin = new Thickness(18, 9, 26, 18),
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    Children =
                    {
                        text,
                    }
                },
                indicator
            }
        };

        root.Children.Add(button);
        return new Border
        {
            Child = root,
            Margin = new Thickness(8, 0, 8, 1)
        };
    }

    private async Task<ApiError?> ConnectOverlayTokenAsync(string token, string sid)
    {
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
            _overlayMeTimer.Interval = OverlayMeTargetInterval();
            _overlayMeTimer.Start();
            await PollOverlayMeAsync();
            await RefreshOverlayAuthDiagnosticsAsync();
            if (_tab == "dashboard") RenderCurrentTab();
            OverlayRuntimeLog.Lifetime("player-account-connect",
                $"overlay=ok liveData={(_overlayMe?.HasData == true ? "yes" : "no")}");
            return null;
        }
        finally
        {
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
            do
            {
                if (failures > 0)
                    await Task.Delay(OverlayLinkRules.RetryDelay(failures));
                result = await App.AlvefenApi.GetOverlayStatusAsync(CancellationToken.None);
                failures++;
            } while (result.Error != null && OverlayLinkRules.IsTransient(result.Error.Code) && failures < 3);

            _overlayConnected = OverlayLinkRules.Decide(result.Error?.Code, result.Value?.Connected);
            OverlayRuntimeLog.PlayerAuth($"overlay-link check result={(_overlayConnected.HasValue ? (_overlayConnected.Value ? "Connected" : "Missing") : "Unknown")} error={result.Error?.Code ?? "-"}");
            App.PlayerAuth.SetOverlayConnected(_overlayConnected);

            if (_overlayConnected == null)
                ScheduleOverlayLinkRecheck();
            
            if (_overlayConnected == true)
            {
                _currentPlayer.ApplyOverlayMe(null, connected: true);
                _overlayMeTimer.Start();
                PollOverlayMeAsync();
            }
            await RefreshOverlayAuthDiagnosticsAsync();
        }
        catch
        {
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
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var bytes = await client.GetByteArrayAsync(url);
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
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
                PushMiniMapSample(new MiniMapSampleTiming(
                    result.Value?.SampleAgeMs,
                    (sampleReady - sampleStart) * MapImageWidth,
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
                    _trail.AddSample(world.Item1, world.Item2, pos.Z ?? 0, Environment.TickCount64 / 1000.0);
                }
                if (!MainContentVisible)
                    _renderSkippedWhileHidden = true;
                else if (_tab == "dashboard")
                {
                    if (DateTime.UtcNow - _lastLiveDashboardRender >= PerformanceProfiles.LiveDashboardRenderGap(App.Settings.PerformanceMode))
                    {
                        _lastLiveDashboardRender = DateTime.UtcNow;
                        RenderCurrentTab();
                    }
                }
                else if (_tab == "map" && _mapCardBuilt && _mapMarkerCanvas != null)
                {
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
                    _currentPlayer.ApplyOverlayMe(null, connected: true);
                }
            }
        }
        finally
        {
            _overlayMePollInFlight = false;
            if (_tab == "dashboard")
                RenderMutationsAndEffects();
            else if (MainContentVisible)
                RenderNutrientsSidebar();
        }
    }
}
