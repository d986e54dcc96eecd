/*
 * Tracks zoom and pan for content drawn in a fixed-size viewport, where a screen point equals
 * content point times Zoom plus Offset. Wheel and ZoomAt keep the point under the cursor fixed on
 * screen. BeginPress, DragTo and EndPress form one press gesture, with a movement threshold so
 * that small jitter stays a click. Each change ends in Clamp, which keeps the scaled content
 * covering the viewport and pins the offset to zero at zoom 1 or below.
 */
namespace Alvefen.Overlay.Map;

public sealed class MapViewport
{
    /// <summary>
    /// Additive zoom change per wheel notch, not a multiplier.
    /// </summary>
    public const double WheelStep = 0.18;
    /// <summary>
    /// Measured as Manhattan distance in pixels from the press point.
    /// </summary>
    public const double DragThreshold = 4.0;

    /// <summary>
    /// Null when no press is in progress; DragTo ignores moves then.
    /// </summary>
    private (double X, double Y)? _pressAt;
    private (double X, double Y) _pressOffset;

    public MapViewport(double width, double height, double minZoom = 1.0, double maxZoom = 3.2)
    {
        Width = width;
        Height = height;
        MinZoom = minZoom;
        // MaxZoom is never allowed below MinZoom.
        MaxZoom = Math.Max(minZoom, maxZoom);
        Zoom = minZoom;
    }

    public double Width { get; }
    public double Height { get; }
    public double MinZoom { get; private set; }
    public double MaxZoom { get; private set; }

    public void SetLimits(double minZoom, double maxZoom)
    {
        MinZoom = minZoom;
        MaxZoom = Math.Max(minZoom, maxZoom);
        Zoom = Math.Clamp(Zoom, MinZoom, MaxZoom);
        Clamp();
    }
    public double Zoom { get; private set; }
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }
    public bool IsDragging { get; private set; }

    /// <summary>
    /// Only the sign of delta counts; zero is treated as zooming out.
    /// </summary>
    public bool Wheel(double x, double y, int delta) =>
        ZoomAt(x, y, Zoom + (delta > 0 ? WheelStep : -WheelStep));

    public bool ZoomAt(double x, double y, double zoom)
    {
        var next = Math.Clamp(zoom, MinZoom, MaxZoom);
        // Changes under 0.001, including requests at a limit, return false so callers can skip a
        // repaint.
        if (Math.Abs(next - Zoom) < 0.001)
        {
            return false;
        }

        (OffsetX, OffsetY) = ZoomAround(Zoom, OffsetX, OffsetY, x, y, next);
        Zoom = next;
        Clamp();
        return true;
    }

    public void BeginPress(double x, double y)
    {
        _pressAt = (x, y);
        _pressOffset = (OffsetX, OffsetY);
        IsDragging = false;
    }

    public bool DragTo(double x, double y)
    {
        if (_pressAt is not { } press)
        {
            return false;
        }

        // Once dragging has started, the threshold is not checked again.
        if (!IsDragging && Math.Abs(x - press.X) + Math.Abs(y - press.Y) < DragThreshold)
        {
            return false;
        }

        IsDragging = true;
        // IsDragging is already set at this point, so EndPress still reports this gesture as a
        // drag.
        if (Zoom <= MinZoom + 0.001 && MinZoom <= 1.001)
        {
            return false; // no travel at 100%; the click still acts as a press.
        }

        // Offset is computed from the press-time offset, not added step by step, so repeated moves
        // do not accumulate.
        OffsetX = _pressOffset.X + (x - press.X);
        OffsetY = _pressOffset.Y + (y - press.Y);
        Clamp();
        return true;
    }

    public bool EndPress()
    {
        var drag = IsDragging;
        _pressAt = null;
        IsDragging = false;
        return drag;
    }

    public void Reset(double zoom = 1.0)
    {
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        OffsetX = OffsetY = 0;
        Clamp();
    }

    public void CenterOn(double x, double y, double zoomIfFull = 2.0)
    {
        // At full view the offset would clamp back to zero, so zoom in first.
        if (Zoom <= 1.001)
        {
            Zoom = Math.Clamp(zoomIfFull, MinZoom, MaxZoom);
        }

        // x and y are content coordinates. For example, width 400, x 100 and zoom 2 give OffsetX =
        // 200 - 200 = 0.
        OffsetX = Width / 2 - x * Zoom;
        OffsetY = Height / 2 - y * Zoom;
        Clamp();
    }

    public void Clamp() => (OffsetX, OffsetY) = ClampOffset(Zoom, OffsetX, OffsetY, Width, Height);

    public static (double X, double Y) ZoomAround(
        double zoom, double offsetX, double offsetY, double cx, double cy, double next)
    {
        // Example: zoom 1, offset 0, cursor 100 gives ux 100; with next 2 the offset becomes -100,
        // and 100 times 2 minus 100 is still 100.
        var ux = (cx - offsetX) / zoom;
        var uy = (cy - offsetY) / zoom;
        return (cx - ux * next, cy - uy * next);
    }

    public static (double X, double Y) ClampOffset(
        double zoom, double offsetX, double offsetY, double width, double height)
    {
        if (zoom <= 1.001)
        {
            return (0, 0);
        }

        // Offset ranges from width times (1 - zoom) up to 0. For example, width 400 at zoom 2
        // gives [-400, 0].
        return (
            Math.Clamp(offsetX, width - width * zoom, 0),
            Math.Clamp(offsetY, height - height * zoom, 0));
    }
}
