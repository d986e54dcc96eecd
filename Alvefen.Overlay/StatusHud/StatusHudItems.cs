using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// The movable status-bar bodies. Every body owns its own offset. A body's
/// geometry is the union of its nodes from <see cref="StatusHudGeometry"/>,
/// with their original centres. This is pure data, and the badges only
/// render the placement decided here.
/// </summary>
public static class StatusHudItems
{
    public const string Stamina = "stamina";
    public const string Hunger = "hunger";
    public const string Thirst = "thirst";
    public const string Health = "health";
    public const string Growth = "growth";
    public const string Nutrients = "nutrients"; // carb + protein + lipid; one body

    public static IReadOnlyList<string> Keys { get; } =
        new[] { Stamina, Hunger, Thirst, Health, Growth, Nutrients };

    /// <summary>
    /// Every key except Nutrients is also the name of its single geometry node.
    /// </summary>
    public static IReadOnlyList<string> NodesOf(string item) =>
        item == Nutrients ? new[] { "carb", "protein", "lipid" } : new[] { item };

    /// <summary>Snap unit for nudge and drag, in source px.</summary>
    public const double SnapGrid = 4;

    /// <summary>An offset within this distance snaps back to the default
    /// spot. It is three snap units, so the home spot stays reachable.</summary>
    public const double SnapHome = 12;

    public static bool IsKnown(string item) => item is not null && Keys.Contains(item);

    /// <summary>Bounding box of an item's own nodes, in geometry coordinates.
    /// </summary>
    public static Rect OutlineBounds(string item) => NodesOf(item)
        .Select(StatusHudGeometry.Get)
        .Select(n => new Rect(n.Center.X - StatusHudGeometry.Width(n.Size) / 2,
            n.Center.Y - StatusHudGeometry.Height(n.Size) / 2,
            StatusHudGeometry.Width(n.Size), StatusHudGeometry.Height(n.Size)))
        .Aggregate(Rect.Union);

    /// <summary>Canvas size of an item in its own coordinate space: the
    /// outline bounds plus a 6 px margin per side, rounded up.</summary>
    public static Size CanvasSize(string item)
    {
        var box = OutlineBounds(item);
        // SnapHome doubles as the total margin here, 6 px per side, so it must stay twice the 6
        // used in Origin. For example, a 50.3 x 30 outline gives a 63 x 42 canvas.
        return new Size(System.Math.Ceiling(box.Width + SnapHome),
            System.Math.Ceiling(box.Height + SnapHome));
    }

    /// <summary>Item-space offset (before scaling) that maps the outline's
    /// top-left corner onto the canvas' 6 px margin.</summary>
    public static Point Origin(string item)
    {
        var box = OutlineBounds(item);
        // For example, an outline whose left edge is at X = -20 gets an origin X of 26, which puts
        // that edge at 6.
        return new Point(6 - box.X, 6 - box.Y);
    }

    /// <summary>True when any node of the item at the given offset would
    /// overlap a node of another body at that body's offset.</summary>
    public static bool Collides(string item, Vector offset, IEnumerable<(string Item, Vector Offset)> others)
    {
        // Materialised once because it is re-walked for every other body.
        var mine = NodesOf(item).Select(StatusHudGeometry.Get).ToList();
        foreach (var (otherItem, otherOffset) in others)
        {
            // Entries for the item itself are skipped, so callers may pass the full body list.
            if (otherItem == item) continue;
            // Only a clearance below -0.01 counts as overlap, so nodes that exactly touch, or
            // overlap by rounding noise, do not collide.
            foreach (var a in mine)
                foreach (var b in NodesOf(otherItem).Select(StatusHudGeometry.Get))
                    if (StatusHudGeometry.Clearance(a.Center + offset, a.Size,
                        b.Center + otherOffset, b.Size) < -0.01)
                        return true;
        }
        return false;
    }

    /// <summary>Returns the default spot (zero) for a non-finite offset or one
    /// within <see cref="SnapHome"/>. Otherwise the offset is rounded to
    /// <see cref="SnapGrid"/>. Overlap is validated by the caller.</summary>
    public static Vector Snap(Vector offset) => !double.IsFinite(offset.X) ||
        !double.IsFinite(offset.Y) || offset.Length <= SnapHome ? new Vector(0, 0)
        : new Vector(System.Math.Round(offset.X / SnapGrid) * SnapGrid,
            System.Math.Round(offset.Y / SnapGrid) * SnapGrid);
}
