using System.Windows;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// Pure bottom-right placement for the native HUD cluster. The spatial source
/// stays <see cref="StatusHudGeometry"/>. This class decides one uniform
/// scale, where the cluster lands on the target monitor's working area, and
/// where each independently offset item is placed. It holds no window or UI
/// state.
/// </summary>
public static partial class StatusHudLayout
{
    public const string SizeNormal = "normal";
    public const string SizeCompact = "compact";

    /// <summary>Work-area height at which the normal size renders at 100 %.
    /// </summary>
    public const double ReferenceHeight = 1080;

    /// <summary>Where the geometry origin sits relative to the monitor's bottom-right
    /// corner, in source px at 100 %.</summary>
    public static Vector Anchor { get; }

    static StatusHudLayout()
    {
        Anchor = new Vector(-183.5, -121.7);
    }

    public static string NormalizeSize(string? value) =>
        value == SizeCompact ? SizeCompact : SizeNormal;

    /// <summary>Uniform canvas-to-monitor scale: normal = 100 % of the height
    /// factor, compact = 80 % of it. The width is not consulted.
    /// </summary>
    public static double Scale(Rect screen, string? size) =>
        screen.Height / ReferenceHeight * (NormalizeSize(size) == SizeCompact ? 0.8 : 1.0);

    public static Size HudSize(Rect screen, string? size)
    {
        var scale = Scale(screen, size);
        return new Size(
            System.Math.Ceiling(StatusHudGeometry.CanvasSize.Width * scale),
            System.Math.Ceiling(StatusHudGeometry.CanvasSize.Height * scale));
    }

    /// <summary>Top-left of the root canvas: the monitor's bottom-right corner
    /// offset by the scaled <see cref="Anchor"/> less the geometry origin. It is
    /// clamped so the outline stays on screen and rounded to whole pixels.</summary>
    public static Point Place(Rect screen, string? size)
    {
        var scale = Scale(screen, size);
        var origin = StatusHudGeometry.Origin;
        var outline = StatusHudGeometry.OutlineBounds;
        var left = screen.Right + (Anchor.X - origin.X) * scale;
        var top = screen.Bottom + (Anchor.Y - origin.Y) * scale;

        // When the outline is larger than the screen on an axis, the
        // left/top edge is kept inside.
        left = System.Math.Clamp(left, screen.Left - (origin.X + outline.Left) * scale,
            System.Math.Max(screen.Left - (origin.X + outline.Left) * scale,
                screen.Right - (origin.X + outline.Right) * scale));
        top = System.Math.Clamp(top, screen.Top - (origin.Y + outline.Top) * scale,
            System.Math.Max(screen.Top - (origin.Y + outline.Top) * scale,
                screen.Bottom - (origin.Y + outline.Bottom) * scale));
        return new Point(System.Math.Round(left), System.Math.Round(top));
    }

    /// <summary>The on-screen stamina center, which is the reference every
    /// item offset is measured against.</summary>
    public static Point StaminaCenter(Rect screen, string? size)
    {
        var anchor = Place(screen, size);
        var scale = Scale(screen, size);
        var origin = StatusHudGeometry.Origin;
        return new Point(anchor.X + origin.X * scale, anchor.Y + origin.Y * scale);
    }

    /// <summary>Clamps an item's offset (source px from the stamina center) so
    /// its outline stays on screen. A non-finite component becomes zero.</summary>
    public static Vector ClampOffset(Rect screen, string? size, string item, Vector offset)
    {
        static double Limit(double value, double min, double max) =>
            double.IsFinite(value) ? System.Math.Clamp(value, min, System.Math.Max(min, max)) : 0;

        var scale = Scale(screen, size);
        var center = StaminaCenter(screen, size);
        var outline = StatusHudItems.OutlineBounds(item);
        return new Vector(
            Limit(offset.X, (screen.Left - center.X) / scale - outline.Left,
                (screen.Right - center.X) / scale - outline.Right),
            Limit(offset.Y, (screen.Top - center.Y) / scale - outline.Top,
                (screen.Bottom - center.Y) / scale - outline.Bottom));
    }

    /// <summary>Screen top-left of an item's window for a given offset.</summary>
    public static Point ItemPlace(Rect screen, string? size, string item, Vector offset)
    {
        var scale = Scale(screen, size);
        var center = StaminaCenter(screen, size);
        var clamped = ClampOffset(screen, size, item, offset);
        var origin = StatusHudItems.Origin(item);
        return new Point(center.X + (clamped.X - origin.X) * scale,
            center.Y + (clamped.Y - origin.Y) * scale);
    }

    /// <summary>How far toasts must be lifted above the screen bottom to clear
    /// the visible HUD.</summary>
    public static double ToastLift(bool hudVisible, Rect screen, string? size) =>
        hudVisible ? screen.Bottom - Place(screen, size).Y : 0;
}
