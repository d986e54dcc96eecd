using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
///     Preview copies of the HUD items, filled with realistic sample values.
///     Not a live reading.
/// </summary>
internal static class StatusHudPreview
{
    /// <summary>
    ///     Every visible item, placed at the position it would have on screen (its
    ///     offset from the item's anchor), shifted so the arrangement's top-left corner
    ///     lands at (0,0). Null when nothing is visible.
    /// </summary>
    public static FrameworkElement? Arrangement(
        IEnumerable<(string Item, Vector Offset)> visible,
        StatusHudValues values, bool showValues)
    {
        var shown = visible.ToList();
        // This check is also needed because Aggregate throws on an empty sequence.
        if (shown.Count == 0)
        {
            return null;
        }

        // Point is the item canvas's top-left corner: its anchor offset minus the anchor's place
        // inside the canvas. Offset (10,0) with origin (40,20) gives (-30,-20).
        var placed = shown
            .Select(i => (i.Item,
                Point: (Point)(i.Offset - (Vector)StatusHudItems.Origin(i.Item)),
                Size: StatusHudItems.CanvasSize(i.Item)))
            .ToList();
        // Union of all item rectangles. Subtracting its corner below moves the arrangement to
        // (0,0). With items at (-30,-20) and (50,10), bounds.X is -30, so they land at x 0 and 80.
        Rect bounds = placed.Select(p => new Rect(p.Point, p.Size)).Aggregate(Rect.Union);
        var canvas = new Canvas
        {
            Width = bounds.Width,
            Height = bounds.Height,
            UseLayoutRounding = false,
            IsHitTestVisible = false
        };

        foreach ((string item, Point point, Size _) in placed)
        {
            Canvas element = Item(item, values, showValues);
            Canvas.SetLeft(element, point.X - bounds.X);
            Canvas.SetTop(element, point.Y - bounds.Y);
            canvas.Children.Add(element);
        }

        return canvas;
    }

    public static readonly StatusHudValues Sample = new(
        Stamina: 91, Hunger: 64, Thirst: 78, Health: 100, Growth: 47,
        Nutrients: new StatusHudNutrients(Carb: 60, Protein: 35, Lipid: 80));

    /// <summary>
    ///     One item's badges, laid out at the same offsets from the item's anchor as on
    ///     the real screen (see <see cref="StatusHudItems.Origin(string)" />), in a canvas
    ///     just big enough to hold them. Not hit-testable, never marked stale.
    /// </summary>
    public static Canvas Item(string item, StatusHudValues values, bool showValues)
    {
        Size size = StatusHudItems.CanvasSize(item);
        var origin = StatusHudItems.Origin(item);
        var canvas = new Canvas
        {
            Width = size.Width,
            Height = size.Height,
            UseLayoutRounding = false,
            IsHitTestVisible = false
        };

        foreach (StatusHudGeometry.Node node in StatusHudItems.NodesOf(item).Select(StatusHudGeometry.Get))
        {
            StatusHudBadge badge = StatusHudStyle.BadgeFor(node);
            badge.ShowValue = showValues;
            // Any key not listed, not only lipid, reads the lipid value.
            badge.Set(node.Key switch
            {
                "stamina" => values.Stamina,
                "hunger" => values.Hunger,
                "thirst" => values.Thirst,
                "health" => values.Health,
                "growth" => values.Growth,
                "carb" => values.Nutrients?.Carb,
                "protein" => values.Nutrients?.Protein,
                _ => values.Nutrients?.Lipid
            }, false);
            // The badge is centred on its node's centre, measured from the anchor.
            Point at = origin + (Vector)node.Center;
            Canvas.SetLeft(badge.Root, at.X - badge.Width / 2);
            Canvas.SetTop(badge.Root, at.Y - badge.Height / 2);
            canvas.Children.Add(badge.Root);
        }

        return canvas;
    }

    /// <summary>A scaled-down copy of an item, <paramref name="height" /> tall.</summary>
    public static FrameworkElement Icon(string item, double height)
    {
        var viewbox = new Viewbox
        {
            Height = height,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Child = Item(item, Sample, false),
            IsHitTestVisible = false
        };
        return viewbox;
    }
}
