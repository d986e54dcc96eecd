using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Preferences;

namespace Alvefen.Overlay;

// Radial action wheel: renders prepared slots as a pie that opens at the
// pointer when its hotkey is pressed.
// `toggle` mode: a plain left click on a segment runs it and closes; Esc /
// clicking outside / losing activation / pressing the hotkey again close it
// without running anything.
// `hold` mode: while open, the hovered segment follows the pointer and
// releasing the watched key runs it and closes.
//
// Focus bridge: when the wheel opens while another process owns the
// foreground, it acquires input focus through OverlayInputFocus; every close
// path releases it again (after the action when one ran and did not commit).
internal sealed class ActionWheelWindow : Window
{
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    private static bool ForegroundIsOtherProcess()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return false;
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid != Environment.ProcessId;
    }

    public static ActionWheelWindow? Open { get; private set; }
    public string Kind { get; }

    private readonly IReadOnlyList<Segment> _slots;
    private readonly bool _hold;
    private readonly uint _holdVk;
    private readonly Func<string, bool> _run;
    private readonly string _title;
    private readonly string _subtitle;
    private readonly double _outer;
    private readonly double _inner;
    private readonly double _size;
    private readonly Path[] _paths;
    private readonly Path[] _highlights;
    private readonly TextBlock _centerTitle = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _centerSub = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly DispatcherTimer _poll = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
    private int _hovered = -1;
    private bool _closing;
    private bool _tookFocus;   // focus bridge acquired — release on every close path
    private bool _ran;         // a selection was handed to run()
    private int _ticks;

    /// slots: ordered segments. mode: "toggle" | "hold". scale: 0.75–1.4. opacity: 0.6–1.0.
    /// title/subtitle shown in the center; holdVk: virtual key watched in hold mode.
    /// run(id) → whether the action committed; it is invoked on the dispatcher.
    public ActionWheelWindow(
        string kind,
        IReadOnlyList<Segment> slots,
        string mode,
        double scale,
        double opacity,
        string title,
        string subtitle,
        uint holdVk,
        Func<string, bool> run)
    {
        Kind = kind;
        _slots = slots;
        _hold = ActionWheelRules.NormalizeMode(mode) == "hold" && holdVk != 0;
        _holdVk = holdVk;
        _run = run;
        _title = title;
        _subtitle = subtitle;
        _size = 380 * Math.Clamp(scale, 0.75, 1.4);
        _outer = _size / 2 - 6;
        _inner = _outer * 0.4;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = Height = _size;
        Title = "Alvefen Action Wheel";
        FontFamily = TryFindResource("NxFont") as FontFamily ?? new FontFamily("Segoe UI");

        var canvas = new Canvas { Width = _size, Height = _size, Background = Brushes.Transparent };
        var content = new Grid { Opacity = Math.Clamp(opacity, 0.6, 1.0), RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1) };
        content.Children.Add(canvas);
        Content = content;

        var n = _slots.Count;
        _paths = new Path[n];
        _highlights = new Path[n];
        var baseFill = new SolidColorBrush(Color.FromArgb(230, 10, 16, 22));
        var baseStroke = new SolidColorBrush(Color.FromArgb(85, 138, 155, 168));
        for (var i = 0; i < n; i++)
        {
            var slot = _slots[i];
            var (start, end) = ActionWheelRules.SegmentAngles(i, n);
            const double gap = 0.9;
            var d = Sector(start + gap, end - gap, _inner, _outer);
            _paths[i] = new Path { Data = d, Fill = baseFill, Stroke = baseStroke, StrokeThickness = 1, Opacity = slot == null ? 0.45 : (slot.Enabled ? 1.0 : 0.55) };
            _highlights[i] = new Path { Data = d, StrokeThickness = 2, IsHitTestVisible = false, Opacity = 0 };
            // Accent highlight reacts to the theme live; the destructive tint
            // is a fixed warn-ish wash.
            _highlights[i].SetResourceReference(Shape.StrokeProperty, "NxAccent");
            _highlights[i].Fill = slot?.Destructive == true ? new SolidColorBrush(Color.FromArgb(85, 255, 107, 107)) : AccentSoft();
            canvas.Children.Add(_paths[i]);
            canvas.Children.Add(_highlights[i]);
            if (slot != null)
            {
                var mid = (start + end) / 2;
                var labelR = (_inner + _outer) / 2;
                var label = new StackPanel { Width = (_outer - _inner) * 0.95, IsHitTestVisible = false, Opacity = slot.Enabled ? 1.0 : 0.55 };
                label.Children.Add(new TextBlock { Text = slot.Glyph, FontFamily = TryFindResource("NxIconFont") as FontFamily ?? new FontFamily("Segoe MDL2 Assets"), FontSize = 20 * Math.Clamp(scale, 0.75, 1.4), HorizontalAlignment = HorizontalAlignment.Center, Foreground = slot.Destructive ? new SolidColorBrush(Color.FromRgb(255, 138, 138)) : new SolidColorBrush(Color.FromRgb(232, 238, 243)) });
                label.Children.Add(new TextBlock { Text = slot.Label, FontSize = 11.5 * Math.Clamp(scale, 0.85, 1.3), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(201, 212, 220)), Margin = new Thickness(0, 3, 0, 0), MaxHeight = 34 });
                label.Measure(new Size(label.Width, double.PositiveInfinity));
                var p = PointAt(mid, labelR);
                Canvas.SetLeft(label, p.X - label.Width / 2);
                Canvas.SetTop(label, p.Y - label.DesiredSize.Height / 2);
                canvas.Children.Add(label);
            }
        }

        var hub = new Ellipse { Width = _inner * 2 - 8, Height = _inner * 2 - 8, Fill = new SolidColorBrush(Color.FromArgb(242, 7, 12, 17)), IsHitTestVisible = false };
        hub.SetResourceReference(Shape.StrokeProperty, "NxBorderStrong");
        hub.StrokeThickness = 1;
        Canvas.SetLeft(hub, _size / 2 - hub.Width / 2);
        Canvas.SetTop(hub, _size / 2 - hub.Height / 2);
        canvas.Children.Add(hub);

        var center = new StackPanel { Width = _inner * 1.6, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
        _centerTitle.FontSize = 13 * Math.Clamp(scale, 0.85, 1.3);
        _centerTitle.Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 243));
        _centerSub.FontSize = 10.5 * Math.Clamp(scale, 0.85, 1.3);
        _centerSub.Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 168));
        center.Children.Add(_centerTitle);
        center.Children.Add(_centerSub);
        canvas.Children.Add(center);
        Loaded += (_, _) =>
        {
            center.Measure(new Size(center.Width, double.PositiveInfinity));
            Canvas.SetLeft(center, _size / 2 - center.Width / 2);
            Canvas.SetTop(center, _size / 2 - center.DesiredSize.Height / 2);
        };
        RenderCenter();

        MouseMove += (_, e) =>
        {
            if (!_hold) SetHovered(SegmentAtPointer(e.GetPosition(canvas), limitOuter: true));
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_hold) return;   // hold mode commits on key release, not click
            var idx = SegmentAtPointer(e.GetPosition(canvas), limitOuter: true);
            if (idx < 0) { Finish(false); return; }
            SetHovered(idx);
            Finish(true);
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Finish(false); } };
        Deactivated += (_, _) => Finish(false);
        _poll.Tick += (_, _) => Poll();
        Closed += (_, _) =>
        {
            _poll.Stop();
            if (ReferenceEquals(Open, this)) Open = null;
            // Close paths that never reached Finish also release the focus bridge.
            if (!_closing)
            {
                _closing = true;
                if (_tookFocus) OverlayInputFocus.Release(force: true);
            }
        };
    }

    /// Open at the screen pointer, clamped into that screen's work area.
    public void ShowAtPointer(double dpiScale)
    {
        Open?.Finish(false);
        Open = this;
        NativePoint pt;
        GetCursorPos(out pt);
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(pt.X, pt.Y)).WorkingArea;
        var d = dpiScale > 0 ? dpiScale : 1;
        var (left, top) = Place(pt.X / d, pt.Y / d, _size, screen.Left / d, screen.Top / d, screen.Right / d, screen.Bottom / d);
        Left = left;
        Top = top;

        // Focus bridge: only needed when another process owns the foreground.
        var tookFocus = ForegroundIsOtherProcess();
        Show();
        // Put the pointer at the wheel's centre, which maps to no segment.
        SetCursorPos((int)Math.Round((left + _size / 2) * d), (int)Math.Round((top + _size / 2) * d));
        _tookFocus = tookFocus;
        if (tookFocus) OverlayInputFocus.Acquire(this);  // window handle exists now

        Activate();
        Focus();
        Animate(opening: true);
        _poll.Start();
    }

    /// Pure placement clamp — keeps the wheel fully inside the work area.
    public static (double L, double T) Place(double x, double y, double size,
        double areaLeft, double areaTop, double areaRight, double areaBottom)
    {
        var left = Math.Clamp(x - size / 2, areaLeft, Math.Max(areaLeft, areaRight - size));
        var top = Math.Clamp(y - size / 2, areaTop, Math.Max(areaTop, areaBottom - size));
        return (left, top);
    }

    /// The hotkey was pressed again while the wheel is open: in toggle mode,
    /// close it without running anything.
    public void HotkeyAgain()
    {
        if (!_hold) Finish(false);
    }

    /// Close-without-run contract for host-driven dismissal (e.g. the overlay
    /// closing). Releases the focus bridge through the same single Finish path.
    public void CloseWithoutRun() => Finish(false);

    private void Poll()
    {
        if (_closing) return;
        _ticks++;
        if (!_hold)
        {
            // Toggle mode: close when not active shortly after opening, or after a long time.
            if ((_ticks == 30 && !IsActive) || _ticks > 4000) { Finish(false); return; }
        }
        if (_hold)
        {
            // Hold mode: hover tracks the pointer (no click needed)...
            if (GetCursorPos(out var pt))
            {
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
                var local = new Point(pt.X / dpi - Left, pt.Y / dpi - Top);
                SetHovered(SegmentAtPointer(local, limitOuter: false));
            }
            // ...and releasing the watched key runs the hovered segment.
            if ((GetAsyncKeyState((int)_holdVk) & 0x8000) == 0) Finish(true);
        }
    }

    /// Index of the segment under 'local' window DIPs, or -1 for the dead zone
    /// (and the outside, when limitOuter). Geometry lives in ActionWheelRules.SegmentAt.
    private int SegmentAtPointer(Point local, bool limitOuter)
    {
        var dx = local.X - _size / 2;
        var dy = local.Y - _size / 2;
        return ActionWheelRules.SegmentAt(dx, dy, _slots.Count, _outer, _inner / _outer, limitOuter);
    }

    private void SetHovered(int index)
    {
        if (index == _hovered) return;
        if (_hovered >= 0)
            Fade(_highlights[_hovered], 0);
        _hovered = index;
        if (_hovered >= 0 && _slots[_hovered] is { } s && s.Enabled)
            Fade(_highlights[_hovered], 1);
        else if (_hovered >= 0 && _slots[_hovered] != null)
            Fade(_highlights[_hovered], 0.35);
        RenderCenter();
    }

    private void RenderCenter()
    {
        var s = _hovered >= 0 ? _slots[_hovered] : null;
        _centerTitle.Text = s?.Label ?? _title;
        _centerSub.Text = s is { Enabled: false } ? (s.Hint ?? "")
            : s?.Destructive == true ? Loc.T("Wheel_ConfirmFollows")
            : (_subtitle ?? "");
    }

    private void Finish(bool runHovered)
    {
        if (_closing) return;
        _closing = true;
        _poll.Stop();
        var id = runHovered
            ? ActionWheelRules.ActionOnClose(_slots.Select(s => s?.Id ?? "").ToList(), _hovered, sid => _slots.Any(s => s?.Id == sid && s.Enabled))
            : null;
        _ran = id != null;
        if (ReferenceEquals(Open, this)) Open = null;
        Close();
        // Nothing to run: release the focus bridge right away.
        if (_tookFocus && !_ran) OverlayInputFocus.Release(force: true);
        if (id != null)
        {
            // Run after the window has closed, on the dispatcher.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                bool committed = false;
                try { committed = _run(id); }
                catch (Exception ex)
                {
                    // A failed action counts as not committed and is logged.
                    OverlayRuntimeLog.Lifetime("action-wheel",
                        $"action {id} failed: {ex.GetType().Name}");
                }
                // The action did not commit: release the focus bridge now.
                if (_tookFocus && !committed) OverlayInputFocus.Release(force: true);
            });
        }
    }

    private void Animate(bool opening)
    {
        if (Content is not Grid grid) return;
        if (!opening) return;
        var to = grid.Opacity;
        var anim = new DoubleAnimation(0, to, TimeSpan.FromMilliseconds(130)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        grid.BeginAnimation(OpacityProperty, anim);
        var st = (ScaleTransform)grid.RenderTransform;
        st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// Quick highlight fade (~90ms).
    private static void Fade(UIElement element, double to)
    {
        element.BeginAnimation(OpacityProperty,
            new DoubleAnimation(to, TimeSpan.FromMilliseconds(90)), HandoffBehavior.SnapshotAndReplace);
    }

    private Brush AccentSoft()
    {
        // Theme accent with alpha 68/255 (≈ 27%).
        var accent = TryFindResource("NxAccent") as SolidColorBrush;
        var d = accent != null ? accent.Color : Color.FromRgb(48, 247, 255);
        return new SolidColorBrush(Color.FromArgb(68, d.R, d.G, d.B));
    }

    private Point PointAt(double degrees, double radius)
    {
        var rad = degrees * Math.PI / 180;
        return new Point(_size / 2 + radius * Math.Sin(rad), _size / 2 - radius * Math.Cos(rad));
    }

    /// An annular sector between start and end degrees.
    private Geometry Sector(double start, double end, double inner, double outer)
    {
        var fig = new PathFigure { StartPoint = PointAt(start, inner), IsClosed = true };
        fig.Segments.Add(new LineSegment(PointAt(start, outer), isStroked: true));
        fig.Segments.Add(new ArcSegment(PointAt(end, outer), new Size(outer, outer), 0, end - start > 180, SweepDirection.Clockwise, isStroked: true));
        fig.Segments.Add(new LineSegment(PointAt(end, inner), isStroked: true));
        fig.Segments.Add(new ArcSegment(PointAt(start, inner), new Size(inner, inner), 0, end - start > 180, SweepDirection.Counterclockwise, isStroked: true));
        var geo = new PathGeometry(new[] { fig });
        geo.Freeze();
        return geo;
    }

    /// <summary>One wheel cell: Id routes the action; Label/Glyph/Hint drive the UI.</summary>
    public sealed record Segment(string Id, string Label, string Glyph, bool Enabled, bool Destructive, string Hint);
}
