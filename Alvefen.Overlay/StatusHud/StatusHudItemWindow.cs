using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// A transparent, topmost, click-through window that hosts one movable status
/// body. Each body owns its own offset, and <see cref="Place"/> positions the
/// window. In edit mode the body shows a dashed frame and a label. It can be
/// dragged, moved by a delta, or reset with a double-click.
/// </summary>
internal sealed partial class StatusHudItemWindow : Window
{
    private readonly Canvas _host;
    private readonly Canvas _item;
    private readonly Grid _editFrame;
    private string _size = StatusHudLayout.SizeNormal;
    private bool _editMode;
    private Rect _screen;
    private Vector _offset;
    private Point? _dragStartCursor;
    private Vector _dragStartOffset;

    public string Item { get; }
    public Vector Offset => _offset;
    public bool EditMode => _editMode;

    public event Action<string, Vector>? Committed;

    /// <summary>Asked before a move; false keeps the body where it is (another body is there).</summary>
    public Func<string, Vector, bool>? CanPlace { get; init; }

    public StatusHudItemWindow(string item,
        IEnumerable<(StatusHudGeometry.Node Node, StatusHudBadge Badge)> badges, string label)
    {
        Item = item;
        Title = "Alvefen Status HUD – " + item;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.Manual;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        var box = StatusHudItems.CanvasSize(item);
        var local = StatusHudItems.Origin(item); // outline→window-local for every node

        // The scene shifts into window-local coordinates; this Canvas is the
        // only element scaled.
        _item = new Canvas
        {
            Width = box.Width,
            Height = box.Height,
            UseLayoutRounding = false,
            IsHitTestVisible = false // window-level only; badges never eat drags
        };
        foreach (var (node, badge) in badges)
        {
            var center = local + (Vector)node.Center;
            Canvas.SetLeft(badge.Root, center.X - badge.Width / 2);
            Canvas.SetTop(badge.Root, center.Y - badge.Height / 2);
            _item.Children.Add(badge.Root);
        }

        _host = new Canvas { UseLayoutRounding = false };

        // Edit-mode frame around this body.
        _editFrame = new Grid
        {
            Width = box.Width,
            Height = box.Height,
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0))
        };
        _editFrame.Children.Add(new Rectangle
        {
            Stroke = StatusHudStyle.BrushOf("#50F6FF", 0.9),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 4, RadiusY = 4,
            Fill = StatusHudStyle.BrushOf("#50F6FF", 0.06),
            Margin = new Thickness(3)
        });
        // The edit-mode label pill.
        _editFrame.Children.Add(new Border
        {
            Background = StatusHudStyle.BrushOf("#0B1820", 0.92),
            BorderBrush = StatusHudStyle.BrushOf("#50F6FF", 0.9),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Child = new TextBlock
            {
                Text = label, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = StatusHudStyle.BrushOf("#E9FBFF")
            }
        });
        _item.Children.Add(_editFrame);

        _host.Children.Add(_item);
        Content = _host;

        SourceInitialized += (_, _) => ApplyWindowStyle();
        MouseLeftButtonDown += BeginDrag;
        MouseMove += Drag;
        MouseLeftButtonUp += EndDrag;
        LostMouseCapture += (_, _) => _dragStartCursor = null;
    }

    public void ApplyLayout(Rect screen, string size, Vector offset)
    {
        _screen = screen;
        _size = StatusHudLayout.NormalizeSize(size);
        _offset = StatusHudLayout.ClampOffset(screen, _size, Item, offset);
        Place();
    }

    private void Place()
    {
        var scale = StatusHudLayout.Scale(_screen, _size);
        var box = StatusHudItems.CanvasSize(Item);
        _item.LayoutTransform = new ScaleTransform(scale, scale);

        var anchor = StatusHudLayout.ItemPlace(_screen, _size, Item, _offset);
        // Snap the window origin to a whole device pixel and paint the
        // sub-pixel remainder through the Canvas, so the window edge never
        // sits on a fractional pixel boundary.
        var device = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11
                     ?? VisualTreeHelper.GetDpi(this).DpiScaleX;
        var left = Math.Floor(anchor.X * device) / device;
        var top = Math.Floor(anchor.Y * device) / device;
        Canvas.SetLeft(_item, anchor.X - left);
        Canvas.SetTop(_item, anchor.Y - top);

        Width = Math.Ceiling(box.Width * scale) + 2;
        Height = Math.Ceiling(box.Height * scale) + 2;
        Left = left;
        Top = top;
    }

    public void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        _dragStartCursor = null; // never strand a drag across a mode change
        IsHitTestVisible = enabled;
        _item.IsHitTestVisible = enabled;
        _editFrame.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        Cursor = enabled ? Cursors.SizeAll : null;
        ApplyWindowStyle();
    }

    private void ApplyWindowStyle() => ApplyOverlayWindowStyle(this, _editMode);

    /// <summary>An overlay window that never activates and stays off the task switcher; the mouse passes through it
    /// unless it <paramref name="takesMouse"/>.</summary>
    internal static void ApplyOverlayWindowStyle(Window window, bool takesMouse)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;

        const int gwlExStyle = -20;
        const int wsExTransparent = 32;
        const int wsExToolWindow = 128;
        const int wsExNoActivate = 0x08000000;

        var ex = GetWindowLongPtr(handle, gwlExStyle).ToInt64();
        ex |= wsExToolWindow | wsExNoActivate;
        if (takesMouse) ex &= ~(long)wsExTransparent;
        else ex |= wsExTransparent;
        SetWindowLongPtr(handle, gwlExStyle, (IntPtr)ex);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newStyle);

    private const int GwlExStyle = -20;
    internal const int WsExTransparent = 32;
    internal const int WsExToolWindow = 128;
    internal const int WsExNoActivate = 0x08000000;

    internal long ExStyle()
    {
        var handle = new WindowInteropHelper(this).Handle;
        return handle == IntPtr.Zero ? 0 : GetWindowLongPtr(handle, GwlExStyle).ToInt64();
    }

    // --- drags ---------------------------------------------------------
    //
    // Cursor delta against the offset captured at grab time, converted to
    // source px by the current scale. Only active in edit mode.

    private Point CursorDip()
    {
        GetCursorPos(out var p);
        var xform = PresentationSource.FromVisual(this)?.CompositionTarget;
        return xform is null
            ? new Point(p.X, p.Y)
            : xform.TransformFromDevice.Transform(new Point(p.X, p.Y));
    }

    private void BeginDrag(object? sender, MouseButtonEventArgs e)
    {
        if (!_editMode) return;
        if (e.ClickCount == 2)
        {
            // Double-click resets this body alone to its default spot.
            _offset = new Vector(0, 0);
            _dragStartCursor = null;
            Place();
            Committed?.Invoke(Item, _offset);
            e.Handled = true;
            return;
        }
        _dragStartCursor = CursorDip();
        _dragStartOffset = _offset;
        CaptureMouse();
        e.Handled = true;
    }

    private void Drag(object? sender, MouseEventArgs e)
    {
        if (_dragStartCursor is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var scale = StatusHudLayout.Scale(_screen, _size);
        var next = _dragStartOffset + (CursorDip() - start) / scale;
        var clamped = StatusHudLayout.ClampOffset(_screen, _size, Item,
            StatusHudItems.Snap(next));
        if (clamped == _offset ||
            CanPlace?.Invoke(Item, clamped) == false) return;
        _offset = clamped;
        Place();
    }

    private void EndDrag(object? sender, MouseButtonEventArgs e)
    {
        if (_dragStartCursor is null) return;
        _dragStartCursor = null;
        ReleaseMouseCapture();
        // Only a moved body is committed.
        if (_offset != _dragStartOffset) Committed?.Invoke(Item, _offset);
        e.Handled = true;
    }

    /// <summary>Moves the body by a delta in source px, snapped and clamped.</summary>
    internal void DragBy(Vector delta)
    {
        var previous = _offset;
        var next = StatusHudLayout.ClampOffset(_screen, _size, Item,
            StatusHudItems.Snap(_offset + delta));
        if (CanPlace?.Invoke(Item, next) == false) return;
        _offset = next;
        Place();
        if (_offset != previous) Committed?.Invoke(Item, _offset);
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
