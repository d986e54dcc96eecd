using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// The in-game mini map: a square, topmost, transparent window centred on the player. It shows
/// the Gateway basemap, the freshwater layer, the trail and the POIs that MainWindow hands over
/// (all in map percent), the player's arrow and a compass strip. Position samples glide through
/// <see cref="MiniMapMotion"/>. Place and size live in App.Settings (MiniMapLeft/Top/Size); it is
/// click-through while the widgets are locked (MiniMapClickThroughWhenLocked), draggable in edit mode.
/// </summary>
public sealed class MiniMapWindow : Window
{
    private const double SizeMin = 180, SizeMax = 600;
    private const double ZoomMin = 2, ZoomMax = 10, ZoomStep = 1.25;
    private const double EdgeMargin = 24;
    private const double SnapPercent = 4.0;
    private const double CompassHeight = 18;

    private readonly Border _frame;
    private readonly Canvas _viewport;
    private readonly Canvas _world;
    private readonly Image _basemap = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    private readonly Image _freshwater = new() { Stretch = Stretch.Fill, IsHitTestVisible = false, Opacity = 0.8 };
    private readonly Canvas _trail = new() { IsHitTestVisible = false };
    private readonly Canvas _pois = new() { IsHitTestVisible = false };
    private readonly Path _arrow;
    private readonly RotateTransform _arrowRotation = new();
    private readonly TranslateTransform _worldShift = new();
    private readonly RotateTransform _worldRotation = new();
    private readonly Canvas _compass;
    private readonly TextBlock _status;
    private readonly Rectangle _editFrame;
    private readonly MiniMapMotion _motion = new();

    private double _size;
    private double _zoom = 4;
    private bool _rotateWithHeading;
    private bool _editMode;
    private bool _online;
    private bool _animating;
    private bool _placing;
    private MiniMapLayers _layers = MiniMapLayers.Empty;

    public MiniMapWindow()
    {
        Title = "Alvefen – " + Loc.T("Widget_MiniMap");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.Manual;
        FontFamily = TryFindResource("NxFont") as FontFamily ?? FontFamily;

        _world = new Canvas
        {
            IsHitTestVisible = false,
            RenderTransform = new TransformGroup { Children = { _worldShift, _worldRotation } }
        };
        _world.Children.Add(_basemap);
        _world.Children.Add(_freshwater);
        _world.Children.Add(_trail);
        _world.Children.Add(_pois);

        _arrow = new Path
        {
            Data = Geometry.Parse("M 0,-9 L 7,8 L 0,4 L -7,8 Z"),
            Fill = TryFindResource("NxAccentCyan") as Brush ?? WidgetVisuals.Brush("#50F6FF"),
            Stroke = Brushes.Black,
            StrokeThickness = 1,
            RenderTransform = _arrowRotation,
            IsHitTestVisible = false
        };
        _compass = new Canvas { Height = CompassHeight, IsHitTestVisible = false, ClipToBounds = true };
        _status = new TextBlock
        {
            Foreground = WidgetVisuals.Brush(WidgetVisuals.TextColor),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        _viewport = new Canvas { ClipToBounds = true, IsHitTestVisible = false };
        _viewport.Children.Add(_world);
        _viewport.Children.Add(_arrow);

        var layers = new Grid();
        layers.Children.Add(_viewport);
        layers.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Background = WidgetVisuals.Brush("#990B1820"),
            Child = _compass
        });
        layers.Children.Add(_status);

        _frame = new Border
        {
            Background = TryFindResource("NxOverlayPanelBackground") as Brush ?? WidgetVisuals.Brush("#D90B1820"),
            BorderBrush = TryFindResource("NxBorderSubtle") as Brush ?? WidgetVisuals.Brush("#33FFFFFF"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Child = layers
        };
        _editFrame = new Rectangle
        {
            Stroke = WidgetVisuals.Brush("#E650F6FF"),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 10,
            RadiusY = 10,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        var root = new Grid { Background = WidgetVisuals.Brush("#01000000") };
        root.Children.Add(_frame);
        root.Children.Add(_editFrame);
        Content = root;

        _rotateWithHeading = App.Settings.MiniMapRotateWithHeading;
        ApplySizeSetting(App.Settings.MiniMapSize);
        Opacity = Math.Clamp(App.Settings.MiniMapOpacity, 0.2, 1.0);

        SourceInitialized += (_, _) =>
        {
            Place();
            ApplyWindowStyle();
        };
        MouseLeftButtonDown += OnMouseDown;
        MouseWheel += OnMouseWheel;
        Closed += (_, _) => StopAnimation();
    }

    /// <summary>Panel opacity from MainWindow times the mini map's own opacity setting.</summary>
    public void ApplyOpacity(double opacity) =>
        Opacity = Math.Clamp(opacity * App.Settings.MiniMapOpacity, 0.2, 1.0);

    public void ApplySizeSetting(double size)
    {
        _size = double.IsFinite(size) ? Math.Clamp(size, SizeMin, SizeMax) : 300;
        Width = Height = _size;
        _viewport.Width = _viewport.Height = _size;
        _compass.Width = _size;
        _status.MaxWidth = _size - 24;
        LayoutWorld();
        if (IsLoaded)
            Place();
        Render();
    }

    public void SetRotateWithHeading(bool rotateWithHeading)
    {
        _rotateWithHeading = rotateWithHeading;
        Render();
    }

    public void SetEditMode(bool interactive)
    {
        _editMode = interactive;
        _editFrame.Visibility = interactive ? Visibility.Visible : Visibility.Collapsed;
        Cursor = interactive ? Cursors.SizeAll : null;
        ApplyWindowStyle();
    }

    /// <summary>Forgets the saved place and puts the map back at its default spot.</summary>
    public void ResetPosition()
    {
        App.Settings.MiniMapLeft = -1;
        App.Settings.MiniMapTop = -1;
        App.SaveSettings();
        Place();
    }

    /// <summary>A full refresh from MainWindow: presence, own sample, basemap and layers.</summary>
    public void UpdateState(bool online, (double X, double Y)? self, double? heading, ImageSource? basemap,
        MiniMapLayers layers, string source)
    {
        _online = online;
        if (!ReferenceEquals(_basemap.Source, basemap))
            _basemap.Source = basemap;
        if (!ReferenceEquals(_freshwater.Source, layers.FreshwaterImage))
            _freshwater.Source = layers.FreshwaterImage;
        _freshwater.Visibility = layers.FreshwaterImage is null ? Visibility.Collapsed : Visibility.Visible;
        if (!ReferenceEquals(_layers, layers))
        {
            _layers = layers;
            DrawLayers();
        }
        if (self is null)
            _motion.Reset();
        else
            AddSample(self.Value, heading, source, null);
        Render();
    }

    /// <summary>A fresh live sample between full refreshes: only the player's pose moves.</summary>
    public void PushSample((double X, double Y)? position, double? yaw, string source, MiniMapSampleTiming? timing)
    {
        if (position is not { } p)
            return;
        AddSample(p, yaw, source, timing);
        Render();
    }

    private void AddSample((double X, double Y) p, double? yaw, string source, MiniMapSampleTiming? timing)
    {
        var now = timing?.ReceivedAt ?? MiniMapSampleTiming.Clock();
        var kind = _motion.AddSample(p.X, p.Y, yaw, now, SnapPercent);
        if (kind is MiniMapSampleKind.First or MiniMapSampleKind.Snapped)
            OverlayRuntimeLog.MiniMapMotion(
                $"{kind} source={source} x={p.X:0.###} y={p.Y:0.###} age={timing?.SourceAgeMs?.ToString("0") ?? "-"}ms rtt={timing?.RoundTripMs.ToString("0") ?? "-"}ms");
        if (kind == MiniMapSampleKind.Interpolating)
            StartAnimation();
    }

    // ── drawing ────────────────────────────────────────────────────────

    private double WorldWidth => _size * _zoom;
    private double WorldHeight => _size * _zoom * AldaDexMapDefinition.AspectRatio;

    private Point ToWorld(double percentX, double percentY) =>
        new(percentX / 100.0 * WorldWidth, percentY / 100.0 * WorldHeight);

    private void LayoutWorld()
    {
        _world.Width = WorldWidth;
        _world.Height = WorldHeight;
        foreach (var image in new[] { _basemap, _freshwater })
        {
            image.Width = WorldWidth;
            image.Height = WorldHeight;
        }
        DrawLayers();
    }

    private void DrawLayers()
    {
        _trail.Children.Clear();
        _pois.Children.Clear();
        if (_layers.ShowTrail)
        {
            foreach (var segment in _layers.TrailSegments.Where(s => s.Count >= 2))
            {
                var line = new Polyline
                {
                    Stroke = WidgetVisuals.Brush("#B363FFA0"),
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round
                };
                foreach (var (x, z) in segment)
                    line.Points.Add(ToWorld(x, z));
                _trail.Children.Add(line);
            }
        }

        foreach (var poi in _layers.Pois)
        {
            var brush = PoiBrush(poi.Color);
            if (poi.Outline is { Count: >= 2 } outline)
            {
                Shape shape = poi.Closed
                    ? new Polygon { Fill = PoiFill(poi.Color) }
                    : new Polyline();
                var points = new PointCollection(outline.Select(o => ToWorld(o.X, o.Y)));
                if (shape is Polygon polygon) polygon.Points = points;
                else ((Polyline)shape).Points = points;
                shape.Stroke = brush;
                shape.StrokeThickness = 1.5;
                shape.ToolTip = poi.Name;
                _pois.Children.Add(shape);
                continue;
            }
            var at = ToWorld(poi.PercentX, poi.PercentY);
            var dot = new Ellipse { Width = 7, Height = 7, Fill = brush, Stroke = Brushes.Black, StrokeThickness = 1, ToolTip = poi.Name };
            Canvas.SetLeft(dot, at.X - 3.5);
            Canvas.SetTop(dot, at.Y - 3.5);
            _pois.Children.Add(dot);
        }
    }

    private static Brush PoiBrush(string? color)
    {
        try { return string.IsNullOrWhiteSpace(color) ? WidgetVisuals.Brush("#FFD166") : WidgetVisuals.Brush(color); }
        catch (FormatException) { return WidgetVisuals.Brush("#FFD166"); }
    }

    private static Brush PoiFill(string? color)
    {
        var fill = PoiBrush(color).Clone();
        fill.Opacity = 0.18;
        return fill;
    }

    // Centres the world on the displayed pose and turns map or arrow by the heading.
    private void Render()
    {
        var centre = _size / 2;
        var hasPose = _motion.HasPosition;
        _status.Text = !_online
            ? Loc.T("Ov_Widget_NoLiveDino")
            : hasPose ? "" : Loc.T("Ov_Widget_NoPosition");
        _status.Visibility = _status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _arrow.Visibility = _online && hasPose ? Visibility.Visible : Visibility.Collapsed;
        _world.Opacity = _online ? 1.0 : 0.45;

        var heading = _motion.DisplayedYaw;
        var at = hasPose ? ToWorld(_motion.DisplayedX, _motion.DisplayedY) : new Point(WorldWidth / 2, WorldHeight / 2);
        _worldShift.X = centre - at.X;
        _worldShift.Y = centre - at.Y;
        _worldRotation.CenterX = centre;
        _worldRotation.CenterY = centre;
        _worldRotation.Angle = _rotateWithHeading && heading is { } h ? -h : 0;
        _arrowRotation.Angle = _rotateWithHeading ? 0 : heading ?? 0;
        Canvas.SetLeft(_arrow, centre);
        Canvas.SetTop(_arrow, centre);
        DrawCompass(_rotateWithHeading ? heading ?? 0 : 0);
    }

    private void DrawCompass(double heading)
    {
        _compass.Children.Clear();
        foreach (var mark in MiniMapHud.CompassMarks(heading, _size))
        {
            if (!mark.Major)
            {
                var tick = new Rectangle { Width = 1, Height = 4, Fill = WidgetVisuals.Brush(WidgetVisuals.MutedColor) };
                Canvas.SetLeft(tick, mark.X);
                Canvas.SetTop(tick, CompassHeight - 5);
                _compass.Children.Add(tick);
                continue;
            }
            var label = new TextBlock
            {
                Text = mark.Label,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = mark.North ? WidgetVisuals.Brush("#FF6B6B") : WidgetVisuals.Brush(WidgetVisuals.TextColor)
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, mark.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, 2);
            _compass.Children.Add(label);
        }
    }

    private void StartAnimation()
    {
        if (_animating) return;
        _animating = true;
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopAnimation()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = MiniMapSampleTiming.Clock();
        if (_motion.Advance(now))
            Render();
        if (!_motion.IsAnimating(now))
            StopAnimation();
    }

    // ── placement and input ───────────────────────────────────────────

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        double left = App.Settings.MiniMapLeft, top = App.Settings.MiniMapTop;
        if (left == -1 && top == -1)
        {
            left = area.Right - _size - EdgeMargin;
            top = area.Bottom - _size - EdgeMargin;
        }
        else
        {
            (left, top) = MiniWidgetWindow.OnVirtualScreen(left, top, _size, _size);
        }
        _placing = true;
        Left = left;
        Top = top;
        _placing = false;
    }

    private void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (!_editMode || _placing)
            return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            ResetPosition();
            return;
        }
        try { DragMove(); }
        catch (InvalidOperationException) { return; }
        App.Settings.MiniMapLeft = Left;
        App.Settings.MiniMapTop = Top;
        App.SaveSettings();
    }

    private void OnMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        var next = Math.Clamp(e.Delta > 0 ? _zoom * ZoomStep : _zoom / ZoomStep, ZoomMin, ZoomMax);
        e.Handled = true;
        if (Math.Abs(next - _zoom) < 0.001)
            return;
        _zoom = next;
        LayoutWorld();
        Render();
    }

    // Click-through unless the widgets take the mouse, or the player turned click-through off.
    private void ApplyWindowStyle() => StatusHud.StatusHudItemWindow.ApplyOverlayWindowStyle(this, _editMode || !App.Settings.MiniMapClickThroughWhenLocked);
}
