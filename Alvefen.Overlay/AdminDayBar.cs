using System;
using System.Windows;

namespace Alvefen.Overlay;

/// <summary>
/// Places hour-chart tooltips over their bars. This panel offers every child the bar width
/// (<see cref="MeasureOverride"/>) and places it with <see cref="AtProperty"/>, the bar's
/// centre as a 0..1 fraction.
/// </summary>
public sealed class AdminDayBar : System.Windows.Controls.Panel
{
    /// <summary>A child's horizontal centre as a 0..1 fraction of the bar; unset children are
    /// stretched across the whole bar instead of being placed.</summary>
    public static readonly DependencyProperty AtProperty =
        DependencyProperty.RegisterAttached("At", typeof(double), typeof(AdminDayBar),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static void SetAt(UIElement element, double position) => element.SetValue(AtProperty, position);
    public static double GetAt(UIElement element) => (double)element.GetValue(AtProperty);

    /// <summary>Left edge placing a child of the given width centred on the position, clamped
    /// to the bar — wider than it may go renders clipped instead of at a negative offset.</summary>
    public static double LeftOf(double position, double childWidth, double barWidth)
        => Math.Clamp(position * barWidth - childWidth / 2, 0, Math.Max(0, barWidth - childWidth));

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width would leave LeftOf without a bar to position against, and a panel may
        // not report an infinite desired size, so 400 stands in.
        var w = double.IsFinite(available.Width) ? available.Width : 400;
        var h = 0d;
        foreach (UIElement child in InternalChildren)
        {
            // Every child gets the full bar width and unbounded height; the panel is as tall as
            // its tallest child.
            child.Measure(new Size(w, double.PositiveInfinity));
            h = Math.Max(h, child.DesiredSize.Height);
        }

        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (UIElement child in InternalChildren)
        {
            var at = GetAt(child);
            if (double.IsNaN(at))
            {
                child.Arrange(new Rect(0, 0, final.Width, child.DesiredSize.Height));
                continue;
            }

            // With position 0.5, a 100-wide child on a 400 bar sits at 150. At 0.95 it clamps to
            // 300. A 500-wide child sits at 0.
            child.Arrange(new Rect(LeftOf(at, child.DesiredSize.Width, final.Width),
                0, child.DesiredSize.Width, child.DesiredSize.Height));
        }

        return final;
    }
}
