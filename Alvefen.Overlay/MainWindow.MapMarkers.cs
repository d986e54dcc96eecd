using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using CoreColor = System.Drawing.Color;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using Brush = System.Windows.Media.Brush;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Alvefen.Contracts;
using Microsoft.Win32;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Window = System.Windows.Window;

namespace Alvefen.Overlay;
public partial class MainWindow
{
    internal static string TeleportSidebarSignature(
        IReadOnlyList<TeleportLocationDto> locations,
        bool online,
        string? pendingId = null,
        string? currency = null,
        bool? providerConfigured = null)
    {
        var rows = string.Join("|", locations.Select(l => $"{l.Id}:{l.Name}:{l.Cost}:{l.MinHealthPct}:{l.MaxGrowthPct}"));
        return $"{rows}#{online}#{pendingId}#{currency}#{providerConfigured?.ToString() ?? "null"}";
    }

    string TeleportSidebarSignature(IReadOnlyList<TeleportLocationDto> locations, bool online) =>
        TeleportSidebarSignature(locations, online, _teleportPendingId, _wallet?.CurrencyLabel, _teleportLocations?.ProviderConfigured);

    Button LocationsRow(string id, string name, bool allowed)
    {
        var accent = new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = Brush("#0050F6FF"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch };
        var text = new TextBlock { Text = name, Foreground = Brush(allowed ? "#DDF8FF" : "#6C818C"), FontSize = 12, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

        var loc = _teleportLocations?.Locations.FirstOrDefault(x => x.Id == id);
        var metaLine = loc is null ? null : TeleportPresentation.MetaLine(loc, _wallet?.CurrencyLabel, Loc.Culture);
        WrapPanel? metaPanel = null;
        IReadOnlyList<(string Text, bool Lit)> chips = loc is null ? Array.Empty<(string, bool)>() : TeleportPresentation.Chips(loc, _wallet?.CurrencyLabel, Loc.Culture);
        if (chips.Count > 0)
        {
            metaPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            foreach (var (chText, lit) in chips)
                metaPanel.Children.Add(new TextBlock
                {
                    Text = chText,
                    Foreground = Brush(!allowed ? "#5A6C76" : (lit ? "#63FFA0" : "#8FA9B5")),
                    FontSize = 10.5,
                    FontWeight = lit ? FontWeights.SemiBold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 8, 0),
                });
        }

        var indicator = new TextBlock { Text = allowed ? "›" : "·", Foreground = Brush(allowed ? "#9FF8FF" : "#5A6C76"), FontSize = 15, FontWeight = FontWeights.Black, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(accent);
        if (metaPanel is null)
        {
            row.Children.Add(text);
        }
        else
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 6, 0, 6) };
            stack.Children.Add(text);
            stack.Children.Add(metaPanel);
            row.Children.Add(stack);
        }
        Grid.SetColumn(indicator, 1);
        row.Children.Add(indicator);
        var button = new Button
        {
            Content = row,
            Height = metaPanel is null ? ShopRowPreviewSize : double.NaN,
            MinHeight = ShopRowPreviewSize,
            Margin = new Thickness(0, 0, 0, 3),
            Padding = new Thickness(7, 0, 5, 0),
            Background = Brush("#00000000"),
            BorderBrush = Brush("#00000000"),
            BorderThickness = new Thickness(0),
            IsEnabled = allowed,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = (allowed ? Loc.F("Teleport_RowTooltip", name) : Loc.T("Ov_Map_TeleportOnlineRequired"))
                + (metaLine is null ? "" : "\n" + metaLine)
        };
        var active = false;
        void refreshSurface()
        {
            var pending = _teleportPendingId == id && active;
            button.Background = Brush(active ? (pending ? "#184852" : "#123844") : "#00000000");
            button.BorderBrush = Brush(active ? "#8550F6FF" : "#6D4FA9BE");
            button.BorderThickness = new Thickness(active ? 1 : 0);
            accent.Background = Brush(active ? "#FF50F6FF" : (allowed ? "#374FA9BE" : "#306C818C"));
            indicator.Visibility = active ? Visibility.Hidden : Visibility.Visible;
        }
        button.MouseEnter += (_, _) => { active = allowed; refreshSurface(); };
        button.MouseLeave += (_, _) => { active = false; refreshSurface(); };
        button.IsEnabledChanged += (_, _) => { active = false; refreshSurface(); };
        button.Click += async (_, _) =>
        {
            if (_teleportPendingId is not null)
                return; // one teleport at a time; don't stack requests
            await RunTeleportFromSidebarAsync(id, name, pending =>
            {
                active = pending;
                refreshSurface();
            });
        };
        return button;
    }

    async Task RunTeleportFromSidebarAsync(string id, string name, Action<bool> setActive)
    {
        _teleportPendingId = id;
        setActive(true);
        try
        {
            await LiveRun(id, name);
        }
        finally
        {
            _teleportPendingId = null;
            setActive(false);
        }
    }

    async Task EnsureGatewayBasemapAsync()
    {
        if (_gatewayBasemapImage is not null || _gatewayBasemapLoadInFlight)
            return;

        _gatewayBasemapLoadInFlight = true;
        _gatewayBasemapLoadFailed = false;
        RefreshGatewayBasemapVisual();
        try
        {
            var assets = await Task.Run(() => _mapAssets.EnsureAsync());
            OverlayRuntimeLog.Lifetime("map-assets",
                $"map={assets.Manifest.MapId} etag-base={assets.Manifest.ETags.GetValueOrDefault("base.webp") ?? "-"} updated={assets.Updated} cacheOnly={assets.FromCacheOnly} calibration={MapDefinition.CalibrationSource}");
            _gatewayBasemapImage = LoadFrozenBitmap(assets.BasePath);
            _freshwaterImage = LoadFrozenBitmap(assets.OverlayPath);
        }
        catch (Exception)
        {
            _gatewayBasemapLoadFailed = true;
            _gatewayBasemapFailedAt = DateTime.UtcNow;
        }
        finally
        {
            _gatewayBasemapLoadInFlight = false;
            RefreshGatewayBasemapVisual();
            RefreshGatewayFreshwaterVisual();
            UpdateMiniMap(false);
        }
    }

    static BitmapImage LoadFrozenBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    ImageSource? GatewayBasemapImage() => _gatewayBasemapImage;

    void RefreshGatewayBasemapVisual()
    {
        if (_mapImageControl is null || _basemapStatusText is null) return;
        if (_gatewayBasemapImage is not null)
        {
            _mapImageControl.Source = _gatewayBasemapImage;
            _basemapStatusText.Visibility = Visibility.Collapsed;
        }
        else
        {
            _basemapStatusText.Text = _gatewayBasemapLoadFailed
                ? Loc.T("Ov_Map_BasemapFailed")
                : Loc.T("Ov_Map_BasemapLoading");
            _basemapStatusText.Visibility = Visibility.Visible;
        }
    }

    Task EnsureGatewayFreshwaterAsync() => EnsureGatewayBasemapAsync();

    void RefreshGatewayFreshwaterVisual()
    {
        if (_freshwaterImageControl is null) return;
        _freshwaterImageControl.Source = _freshwaterImage;
        _freshwaterImageControl.Visibility = _freshwaterImage is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void DrawPlayerMapMarkers(Canvas canvas, List<System.Text.Json.Nodes.JsonNode> pois)
    {
        canvas.Children.Clear();
        if (canvas.ActualWidth < 20 || canvas.ActualHeight < 20) return;
        var w = Math.Max(1, canvas.ActualWidth);
        var h = Math.Max(1, canvas.ActualHeight);

        // Snapshot (teleport) dots — small green markers.
        var markerSize = 13.0;
        var labelSize = PlayerMapLabelSize;
        foreach (var poi in pois)
        {
            var poiX = JsonFx.FirstNumber(poi, 0, "x", "location.x");
            var poiY = JsonFx.FirstNumber(poi, 0, "y", "location.y");
            if (ProjectPlayerMapToPercent(poiX, poiY) is not var (poiLeft, poiTop)) continue;
            var px = Math.Clamp(poiLeft / 100.0 * w, markerSize, Math.Max(markerSize, w - markerSize));
            var py = Math.Clamp(poiTop / 100.0 * h, markerSize, Math.Max(markerSize, h - markerSize));

            var marker = new Ellipse
            {
                Width = markerSize,
                Height = markerSize,
                Fill = Brush("#63FFA0"),
                Stroke = Brush("#051018"),
                StrokeThickness = 2,
                ToolTip = JsonFx.FirstString(poi, "Teleport", "name"),
            };
            Canvas.SetLeft(marker, px - markerSize / 2.0);
            Canvas.SetTop(marker, py - markerSize / 2.0);
            canvas.Children.Add(marker);
        }

        var livePosition = _overlayMap is not null;
        var showLiveOnMiniMap = _overlayMap?.LiveMapEnabled == true && _overlayMap.Allowed == true
                                || (_overlayMap is not null && _overlayMap.LiveMapEnabled is null && _overlayMap.Allowed is null);

        {
            var dino = CurrentDino();
            double x = double.NaN, y = double.NaN;
            double? yaw = null;
            var usedCanonical = false;
            if (OverlayMeIsFresh() && (livePosition && showLiveOnMiniMap || !livePosition))
            {
                var pos = _overlayMe?.Position;
                if (pos?.X is { } rx && pos.Y is { } ry)
                {
                    (x, y) = AldaDexWorldCoords.FromCentralOverlay(rx, ry);
                    if (pos.Yaw is { } py)
                        yaw = AldaDexScreenHeading(py);
                    usedCanonical = true;
                }
            }

            if (!usedCanonical)
            {
                x = JsonFx.FirstNumber(dino, double.NaN, "x", "location.x", "position.x", "coords.x");
                y = JsonFx.FirstNumber(dino, double.NaN, "y", "location.y", "position.y", "coords.y");
                yaw = ReadMapYaw(dino);
            }

            if (livePosition && !showLiveOnMiniMap)
            {
                var hint = new TextBlock
                {
                    Text = Loc.T("Ov_Map_LivePositionUnavailable"),
                    Foreground = Brush("#FFB020"),
                    FontSize = PlayerMapLabelSize,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Width = w,
                };
                Canvas.SetLeft(hint, 0);
                Canvas.SetTop(hint, h - 22);
                canvas.Children.Add(hint);
                return;
            }

            if (double.IsFinite(x) && double.IsFinite(y))
            {
                var coords = usedCanonical
                    ? ProjectGatewayMapToPercent(x, y)
                    : ProjectPlayerMapToPercent(x, y);
                if (coords is var (left, top))
                {
                    var px = Math.Clamp(left / 100.0 * w, 12, w - 12);
                    var py = Math.Clamp(top / 100.0 * h, 12, h - 12);
                    var species = usedCanonical && !string.IsNullOrWhiteSpace(_overlayMe?.Species)
                        ? _overlayMe.Species!
                        : CurrentSpecies();
                    var worldLabel = Loc.F("Ov_Map_YourPosition", species);
                    var tip = worldLabel + (yaw is { } yy ? $" · {yy:0}°" : "");
                    canvas.Children.Add(PlayerDirectionMarker(px, py, yaw, tip, "#50F6FF", 1.0));
                    AddMarkerLabel(canvas, px, py, labelSize, species, "#50F6FF");
                }
                else
                {
                    var err = new TextBlock
                    {
                        Text = Loc.T("Ov_Map_PositionLoadFailed"),
                        Foreground = Brush("#FFB020"),
                        FontSize = PlayerMapLabelSize,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Center,
                        Width = w,
                    };
                    Canvas.SetLeft(err, 0);
                    Canvas.SetTop(err, h - 22);
                    canvas.Children.Add(err);
                }
            }
        }
    }

    void DrawTrailLayer(Canvas canvas)
    {
        canvas.Children.Clear();
        if (!_showTrail) return;
        if (canvas.ActualWidth < 20 || canvas.ActualHeight < 20) return;

        DrawTrail(canvas, Math.Max(1, canvas.ActualWidth), Math.Max(1, canvas.ActualHeight));
    }

    /// <summary>Draws the trail polyline over the map.</summary>
    void DrawTrail(Canvas canvas, double w, double h)
    {
        foreach (var seg in _trail.Segments)
        {
            if (seg.Count < 2) continue;
            var pl = new Polyline
            {
                Stroke = Brush("#8850F6FF"),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
            };
            foreach (var (wx, wy) in seg)
            {
                var (mpx, mpy) = ProjectGatewayMapToPercent(wx, wy);
                pl.Points.Add(new System.Windows.Point(mpx / 100.0 * w, mpy / 100.0 * h));
            }
            canvas.Children.Add(pl);
        }
    }

    void DrawAldaDexPois(Canvas canvas)
    {
        canvas.Children.Clear();
        if (!_showAldaDexPois || _overlayMap is not { } map || map.Pois is not { Count: > 0 }) return;
        var w = Math.Max(1, canvas.ActualWidth);
        var h = Math.Max(1, canvas.ActualHeight);
        var projected = OverlayPoiProjector.Project(map);
        foreach (var item in projected)
        {
            Brush? fill = null;
            Brush? stroke = null;
            try { fill = Brush(item.Color); stroke = Brush(item.Color); } catch { }
            var labelColor = fill is null ? "#34d399" : item.Color;
            fill ??= Brush("#34d399");
            stroke ??= Brush("#34d399");

            var points = item.WorldPoints
                .Select(wp => ProjectGatewayMapToPercent(wp.x, wp.y))
                .Select(p => new System.Windows.Point(p.PercentX / 100.0 * w, p.PercentZ / 100.0 * h))
                .ToList();

            switch (item.Kind)
            {
                case ProjectedPoiKind.Point:
                {
                    var ellipse = new Ellipse { Width = 9, Height = 9, Fill = fill, Stroke = Brush("#051018"), StrokeThickness = 1.5, ToolTip = item.Name, Cursor = System.Windows.Input.Cursors.Hand };
                    Canvas.SetLeft(ellipse, points[0].X - ellipse.Width / 2);
                    Canvas.SetTop(ellipse, points[0].Y - ellipse.Height / 2);
                    canvas.Children.Add(ellipse);
                    if (!string.IsNullOrWhiteSpace(item.Name))
                        AddMarkerLabel(canvas, points[0].X, points[0].Y, 10, item.Name, labelColor);
                    break;
                }
                case ProjectedPoiKind.Line:
                {
                    var line = new Polyline { Stroke = stroke, StrokeThickness = 2.5, ToolTip = item.Name };
                    foreach (var p in points) line.Points.Add(p);
                    canvas.Children.Add(line);
                    break;
                }
                default:
                {
                    var fillCopy = fill.Clone();
                    fillCopy.Opacity = 0.22;
                    var polygon = new Polygon { Fill = fillCopy, Stroke = stroke, StrokeThickness = 1.5, ToolTip = item.Name };
                    foreach (var p in points) polygon.Points.Add(p);
                    canvas.Children.Add(polygon);
                    break;
                }
            }
        }
    }

    void AddMarkerLabel(Canvas canvas, double left, double top, double labelSize, string text, string color)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var label = new TextBlock
        {
            Text = text,
            Foreground = Brush(color),
            FontSize = Math.Max(7, labelSize),
            FontWeight = FontWeights.Bold,
            Background = Brush("#B0051018"),
            Padding = new Thickness(2, 0, 2, 0),
            MaxWidth = 170,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Canvas.SetLeft(label, left + 8);
        Canvas.SetTop(label, top - labelSize - 5);
        canvas.Children.Add(label);
    }
}
