/*
 * Builds the player map's controls and readouts and renders the dashboard for the main window. A
 * self position comes from a fresh overlay position, converted with FromCentralOverlay and
 * projected with the gateway map definition, or else from the current dino's JSON, projected
 * through RawWorldToNormalized; both give map percentages that are scaled to image pixels. Zoom
 * and pan live in the shared fields _playerMapZoom, _playerMapOffsetX and _playerMapOffsetY. Each
 * handler updates them, clamps the offset through ClampPlayerMapOffset, and then copies them into
 * the ScaleTransform and TranslateTransform it was given. Dragging carries its state from start to
 * move to end in _playerMapDragStart and the saved start offsets.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Ink;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Overlay.Dino3D;
using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;
namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// The shape's points sit around (0,0), so (left, top) becomes the shape's centre, and the
    /// rotation, which has no centre set, turns it about that same point. A finite yaw gives an
    /// arrow whose tip is 8*s above the centre; any other yaw gives an unrotated diamond.
    /// </summary>
    private Polygon PlayerDirectionMarker(double left, double top, double? yawDegrees, string tooltip, string? color = null, double size = 1)
    {
        var b = Brush(color ?? "#50F6FF");
        // Scale is floored at 0.25, so a size of 0 or less still draws, for example an arrow tip 2
        // units above the centre.
        var s = Math.Max(0.25, size);
        FrameworkElement marker = yawDegrees is { } yawRaw && double.IsFinite(yawRaw)
            ? new Polygon
            {
                Points = new PointCollection { new(0, -8 * s), new(7 * s, 8 * s), new(0, 3 * s), new(-7 * s, 8 * s) },
                Fill = b, Stroke = Brush("#061018"), StrokeThickness = 1.5, ToolTip = tooltip
            }
            : new Polygon { Points = new PointCollection { new(0, -6 * s), new(6 * s, 0), new(0, 6 * s), new(-6 * s, 0) }, Fill = b, Stroke = Brush("#061018"), StrokeThickness = 1.5, ToolTip = tooltip };

        // The check is repeated so that only the arrow is rotated; a null, NaN or infinite yaw
        // leaves the diamond upright.
        if (yawDegrees is { } yaw && double.IsFinite(yaw))
            marker.RenderTransform = new RotateTransform(Alvefen.Overlay.Utils.MapYaw.NormalizeDegrees(yaw));
        Canvas.SetLeft(marker, left);
        Canvas.SetTop(marker, top);
        // The cast holds because both branches above construct a Polygon.
        return (Polygon)marker;
    }

    private double? ReadMapYaw(JsonNode? node)
    {
        if (node is null)
            return null;

        // Keys are tried in the listed order and the first numeric one wins; NaN is the fallback,
        // so "nothing found" is told apart from a real 0.
        var raw = JsonFx.FirstNumber(node, double.NaN,
            "yaw", "Yaw", "heading", "Heading", "rotation.yaw", "rotation.z", "rot.z", "transform.rotation.z",
            "rotation", "rot", "angle");
        if (!double.IsFinite(raw))
            return null;

        // A raw yaw is turned into compass degrees first and then into a screen heading; a null
        // node or a missing yaw returns null, and the marker then falls back to the diamond.
        var compass = Alvefen.Overlay.Utils.MapYaw.YawToDegrees(raw);
        return AldaDexScreenHeading(compass);
    }

    /// <summary>Yaw → marker rotation on the map.</summary>
    private static double AldaDexScreenHeading(double yawDegrees) =>
        MapDefinition.ScreenHeadingFromYaw(yawDegrees);

    /// <summary>
    /// Every map button shares this styling; no Click handler is attached here.
    /// </summary>
    private Button MapControlButton(string label, string color, string tooltip)
    {
        var button = new Button
        {
            Content = label,
            Background = Brush("#D9081420"),
            Foreground = Brush(color),
            BorderBrush = Brush("#3A50F6FF"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0),
            FontWeight = FontWeights.Black,
            FontSize = PlayerMapLabelSize,
            Cursor = Cursors.Hand,
            ToolTip = tooltip
        };
        return button;
    }

    private void CenterPlayerMapOnSelf(Grid mapHost, ScaleTransform scale, TranslateTransform translate)
    {
        if (SelfWorldPositionForMap() is not { } world)
        {
            ToastWindow.ShowMessage(this, Loc.T("Ov_Map_PositionUnknown"), error: false);
            return;
        }

        // The projection must match the source of the position: overlay-derived coordinates use
        // the gateway projection, and dino JSON coordinates use the raw normalised projection.
        var pos = world.Prefer3DPipeline
            ? ProjectGatewayMapToPercent(world.X, world.Y)
            : ProjectPlayerMapToPercent(world.X, world.Y);
        if (pos is not { } mapPos)
        {
            ToastWindow.ShowMessage(this, Loc.T("Ov_Map_PositionLoadFailed"), error: false);
            return;
        }

        // Percent becomes image pixels, for example 50% of a 2000-wide image gives x = 1000.
        var x = mapPos.Item1 / 100d * MapImageWidth;
        var y = mapPos.Item2 / 100d * MapImageHeight;

        // At (almost) no zoom, centring would have no visible effect, so the zoom is raised to 2,
        // or to the maximum if that is lower.
        if (_playerMapZoom <= 1.001)
            _playerMapZoom = Math.Min(2, _playerMapMaxZoom);

        // These offsets put the point at the image centre: width 2000, x = 1000, zoom 2 gives 1000
        // - 2000 = -1000. Near an edge the clamp that follows may move it off-centre.
        _playerMapOffsetX = MapImageWidth / 2 - x * _playerMapZoom;
        _playerMapOffsetY = MapImageHeight / 2 - y * _playerMapZoom;
        // Clamping happens before the transforms are written, so the view never shows an unclamped
        // offset.
        ClampPlayerMapOffset(mapHost);

        scale.ScaleX = _playerMapZoom;
        scale.ScaleY = _playerMapZoom;
        translate.X = _playerMapOffsetX;
        translate.Y = _playerMapOffsetY;
    }

    private void ResetPlayerMap(Grid mapHost, ScaleTransform scale, TranslateTransform translate)
    {
        // Reset always shows the full map (fit) — zoom/pan clear.
        _playerMapZoom = Math.Clamp(1, _playerMapMinZoom, _playerMapMaxZoom);
        _playerMapOffsetX = 0;
        _playerMapOffsetY = 0;
        scale.ScaleX = _playerMapZoom;
        scale.ScaleY = _playerMapZoom;
        translate.X = 0;
        translate.Y = 0;
    }

    private static string MapHintText() =>
        Loc.T("Ov_Map_Hint");

    /// <summary>
    /// Card explaining that the live map is disabled.
    /// </summary>
    private Border LiveMapDisabledCard()
    {
        var card = Card();
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = Loc.T("Ov_Map_LiveMapDisabledTitle"),
            Foreground = Brush("#FFB020"), FontSize = 15,
            FontWeight = FontWeights.Black
        });
        sp.Children.Add(Muted(Loc.T("Ov_Map_LiveMapDisabledBody")));
        card.Child = sp;
        return card;
    }

    private Border MapDebugOverlay()
    {
        // The position source mirrors SelfWorldPositionForMap, with yaw added, so the readout
        // matches what the marker uses.
        var dino = CurrentDino();
        double x, y;
        double? yaw;
        var overlayGateway = false;
        if (OverlayMeIsFresh() && _overlayMe?.Position is { } p && p.X is { } ox && p.Y is { } oy)
        {
            (x, y) = AldaDexWorldCoords.FromCentralOverlay(ox, oy);
            // The overlay yaw goes straight to the screen heading, whereas the dino yaw first
            // passes through YawToDegrees in ReadMapYaw.
            yaw = p.Yaw is { } oyaw ? AldaDexScreenHeading(oyaw) : null;
            overlayGateway = true;
        }
        else
        {
            x = JsonFx.FirstNumber(dino, double.NaN, "x", "location.x", "position.x", "coords.x");
            y = JsonFx.FirstNumber(dino, double.NaN, "y", "location.y", "position.y", "coords.y");
            yaw = ReadMapYaw(dino);
        }
        // Both coordinates must be finite to project; otherwise every map row below shows a dash.
        var position = double.IsFinite(x) && double.IsFinite(y)
            ? overlayGateway
                ? ProjectGatewayMapToPercent(x, y)
                : ProjectPlayerMapToPercent(x, y)
            : null;
        var spieler = IsPlayerOnline() ? 1 : 0;
        var inv = CultureInfo.InvariantCulture;
        // Values use invariant culture; NORM U and V are the percentages divided by 100, for
        // example 37.5 gives 0.375.
        var rows = new[]
        {
            ("WORLD X", double.IsFinite(x) ? x.ToString("0.##", inv) : "–"),
            ("WORLD Y", double.IsFinite(y) ? y.ToString("0.##", inv) : "–"),
            ("MAP X %", position is { } px ? px.Item1.ToString("0.##", inv) : "–"),
            ("MAP Y %", position is { } py ? py.Item2.ToString("0.##", inv) : "–"),
            ("NORM U", position is { } nu ? (nu.Item1 / 100.0).ToString("0.####", inv) : "–"),
            ("NORM V", position is { } nv ? (nv.Item2 / 100.0).ToString("0.####", inv) : "–"),
            ("YAW", yaw is { } yawDeg ? $"{yawDeg:0}°" : "–"),
            ("ZOOM", _playerMapZoom.ToString("0.##", inv)),
            ("PAN X", _playerMapOffsetX.ToString("0", inv)),
            ("PAN Y", _playerMapOffsetY.ToString("0", inv)),
            ("SPIELER", $"{spieler}")
        };

        var stack = new StackPanel();
        foreach (var (name, value) in rows)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"{name}:  {value}",
                Foreground = Brush("#50F6FF"),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            });
        }

        // The panel ignores hit testing so it never blocks wheel or drag input on the map beneath
        // it, and its bottom margin keeps it above an area of ShopPreviewSize height.
        var border = new Border
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(10, 0, 0, ShopPreviewSize),
            Padding = new Thickness(9, 6, 9, 6),
            CornerRadius = new CornerRadius(10),
            Background = Brush("#E0051018"),
            BorderBrush = Brush("#3650F6FF"),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        return border;
    }

    /// <summary>Map debug line for the Locations list.</summary>
    private string TeleportPanelDebugText()
    {
        var inv = CultureInfo.InvariantCulture;
        // A missing location list counts as 0, so the text still builds before locations load.
        var count = _teleportLocations?.Locations.Count ?? 0;
        if (_teleportSidebar is null)
            return "LOCATIONS PANEL: not-built  Count: " + count.ToString(inv);

        var sidebar = _teleportSidebar;
        var w = sidebar.ActualWidth.ToString("0.#", inv);
        var h = sidebar.ActualHeight.ToString("0.#", inv);
        var cardW = LocationsSidebarCard.ActualWidth.ToString("0.#", inv);
        return $"LOCATIONS PANEL: Visible={sidebar.IsVisible} Visibility={sidebar.Visibility} " +
               $"W={w} H={h} CardVisible={LocationsSidebarCard.IsVisible} CardW={cardW} " +
               $"InLeftPanel={ReferenceEquals(sidebar, LocationsList)} InMapTab={_tab == "map"} " +
               $"Count={count.ToString(inv)}";
    }

    private void RefreshMapDebugTeleportText()
    {
    }

    private (double, double)? ProjectPlayerMapToPercent(double worldX, double worldY)
    {
        // Normalised u/v become percentages, for example 0.25 gives 25.
        var uv = MapDefinition.RawWorldToNormalized(worldX, worldY);
        var leftPct = uv.Item1 * 100.0;
        var topPct = uv.Item2 * 100.0;
        return (leftPct, topPct);
    }

    /// <summary>
    /// World → map percent via the map definition.
    /// </summary>
    // The gateway map's calibration (server calibration applied over the verified default).
    private static Map.AldaDexMapDefinition MapDefinition => Map.AldaDexMapDefinition.Current;

    /// <summary>
    /// Overlay-derived coordinates are projected through the current gateway calibration instead of
    /// the raw normalisation.
    /// </summary>
    private (double PercentX, double PercentZ) ProjectGatewayMapToPercent(double worldX, double worldY) =>
        MapDefinition.ProjectToPercent(worldX, worldY);

    /// <summary>
    /// Self world position for the map marker. Prefers the fresh overlay position, converted via
    /// <see cref="AldaDexWorldCoords.FromCentralOverlay"/> (<c>Prefer3DPipeline</c> is then true),
    /// otherwise the current dino's coordinates.
    /// </summary>
    private (double X, double Y, bool Prefer3DPipeline)? SelfWorldPositionForMap()
    {
        // Both overlay X and Y must be present and the overlay data fresh; otherwise the dino JSON
        // is used.
        if (OverlayMeIsFresh()
            && _overlayMe?.Position is { X: { } ox, Y: { } oy })
        {
            var (x, y) = AldaDexWorldCoords.FromCentralOverlay(ox, oy);
            return (x, y, true);
        }

        var dino = CurrentDino();
        var sx = JsonFx.FirstNumber(dino, double.NaN, "x", "location.x", "position.x", "coords.x");
        var sy = JsonFx.FirstNumber(dino, double.NaN, "y", "location.y", "position.y", "coords.y");
        // Missing dino coordinates stay NaN from the FirstNumber fallback, so either one missing
        // returns null.
        if (!double.IsFinite(sx) || !double.IsFinite(sy)) return null;
        return (sx, sy, false);
    }

    /// <summary>Wheel zoom around the cursor.</summary>
    private void PlayerMapWheel(MouseWheelEventArgs e, FrameworkElement map, ScaleTransform scale, TranslateTransform translate)
    {
        var before = _playerMapZoom;
        // Each wheel notch moves the zoom by 0.18 whatever the Delta size, for example from 1.9
        // with a maximum of 2 to 2.
        var target = Math.Clamp(_playerMapZoom + (e.Delta > 0 ? 0.18 : -0.18), _playerMapMinZoom, _playerMapMaxZoom);
        // At a zoom limit the target equals the current zoom, so the method returns without
        // marking the event handled.
        if (Math.Abs(target - before) < 0.001) return;

        // ZoomAround gets the old zoom, the offsets, the cursor point and the new zoom, and
        // returns the new offsets, which the clamp then keeps in range.
        var p = PlayerMapSurfacePoint(e, map);
        (_playerMapOffsetX, _playerMapOffsetY) = MapViewport.ZoomAround(before, _playerMapOffsetX, _playerMapOffsetY, p.X, p.Y, target);
        _playerMapZoom = target;
        ClampPlayerMapOffset(map);
        scale.ScaleX = target;
        scale.ScaleY = target;
        translate.X = _playerMapOffsetX;
        translate.Y = _playerMapOffsetY;
        e.Handled = true;
    }

    private void PlayerMapDragStart(MouseButtonEventArgs e, FrameworkElement map)
    {
        // Panning is allowed only while zoomed in; at zoom of about 1 the press is left unhandled.
        if (_playerMapZoom <= 1.001) return;
        _playerMapDragStart = PlayerMapSurfacePoint(e, map);
        _playerMapDragStartX = _playerMapOffsetX;
        _playerMapDragStartY = _playerMapOffsetY;
        // Capture keeps move and release events coming even when the cursor leaves the map during
        // a drag.
        map.CaptureMouse();
        e.Handled = true;
    }

    private void PlayerMapDragMove(MouseEventArgs e, FrameworkElement map, TranslateTransform translate)
    {
        // A null start means no drag is active; a move without the left button held changes
        // nothing.
        if (_playerMapDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var p = PlayerMapSurfacePoint(e, map);
        // The offset is the start offset plus the total cursor movement since the press, not a sum
        // of small steps.
        _playerMapOffsetX = _playerMapDragStartX + p.X - start.X;
        _playerMapOffsetY = _playerMapDragStartY + p.Y - start.Y;
        ClampPlayerMapOffset(map);
        translate.X = _playerMapOffsetX;
        translate.Y = _playerMapOffsetY;
        e.Handled = true;
    }

    private void PlayerMapDragEnd(MouseEventArgs e, FrameworkElement map)
    {
        // Clearing the start makes later moves ignored until the next press.
        _playerMapDragStart = null;
        if (map.IsMouseCaptured) map.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void ClampPlayerMapOffset(FrameworkElement map)
    {
        (_playerMapOffsetX, _playerMapOffsetY) = MapViewport.ClampOffset(
            _playerMapZoom,
            _playerMapOffsetX,
            _playerMapOffsetY,
            Math.Max(1, map.ActualWidth),
            Math.Max(1, map.ActualHeight));
    }

    // Mouse position mapped through the map's render transform.
    private static Point PlayerMapSurfacePoint(MouseEventArgs e, FrameworkElement map) =>
        map.RenderTransform.Transform(e.GetPosition(map));

    private void RenderDashboard()
    {
        // The field is cleared first; CompactOfflineCard sets it again only when it creates a
        // countdown text.
        _dashboardCountdownLiveText = null;
        MainScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var dinoCard = DashboardDinoCard();
        // Iterating backwards keeps RemoveAt indices valid; everything except the dino card is
        // removed, so that card instance is kept.
        for (var i = DashboardPinnedHost.Children.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(DashboardPinnedHost.Children[i], dinoCard))
                DashboardPinnedHost.Children.RemoveAt(i);
        }

        if (!DashboardPinnedHost.Children.Contains(dinoCard))
            DashboardPinnedHost.Children.Add(dinoCard);

        var pinnedDinoIdx = DashboardPinnedHost.Children.IndexOf(dinoCard);

        ContentRoot.Children.Clear();

        ShowDashboardPinnedHost(true);
        // Inserting at the card's index puts the offline notice directly before the dino card.
        if (!IsPlayerOnline())
            DashboardPinnedHost.Children.Insert(pinnedDinoIdx, CompactOfflineCard());
        ApplyDashboardDinoCardLayout();

        ContentRoot.Children.Add(VitalsCard());
        AddWydalanieCard();
    }

    private Border CompactOfflineCard()
    {
        // Owner preview: show a hint instead of the offline countdown.
        if (_ownerPreviewOpen)
        {
            return DashNotice(
                Loc.T("Dash_NotOnServer"),
                Loc.T("OwnerPreview_DashHint"),
                right: null);
        }

        // The countdown starts from the current OfflineCountdownText, or from "10:00" when that is
        // missing, and is kept in the field.
        _dashboardCountdownLiveText = new TextBlock
        {
            Text = OfflineCountdownText?.Text ?? "10:00",
            FontFamily = (FontFamily)FindResource("NxMonoFont"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = DashBrush("NxTextPrimary")
        };
        return DashNotice(
            Loc.T("Dash_NotOnServer"),
            Loc.T("Dash_NotOnServerHint"),
            right: _dashboardCountdownLiveText);
    }

    /// <summary>Read-only 3D dino viewer for the dashboard, created on first use.</summary>
    private Dino3DViewerControl GetDashboardDinoViewer()
    {
        // The viewer is created once; later calls return the same instance, so the wheel handler
        // is subscribed and the settings are applied only at creation.
        if (_dashboardDinoViewer is not null)
            return _dashboardDinoViewer;

        _dashboardDinoViewer = new Dino3DViewerControl();
        _dashboardDinoViewer.SetInteractive(false);
        _dashboardDinoViewer.WheelForwarded += OnDashboardViewerWheel;
        FitReadOnlyViewerToHost(_dashboardDinoViewer);
        _dashboardDinoViewer.SetMaxFps(App.Settings.Dino3DFps);
        // A viewer created while it should not run is paused at once.
        if (!DinoViewerShouldRun(_tab == "dashboard"))
            _dashboardDinoViewer.Pause();
        return _dashboardDinoViewer;
    }
}
