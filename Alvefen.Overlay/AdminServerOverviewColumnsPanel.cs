using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Alvefen.Overlay;

/// <summary>
/// Two-up layout for the admin server overview: at or above <see cref="Breakpoint"/>
/// the tabless dashboard stacks in the first column and a capped, non-scrolling aside
/// (identity / live status) takes the second; below it both stack. Pure placement — each
/// stack only ever receives its own children, so the fill paths, the scroll position and
/// the pinned nav are untouched. Mirrors <see cref="AdminPlayerColumnsPanel"/> —
/// measure/arrange only, no index arithmetic — with a wider aside.
/// </summary>
public sealed class AdminServerOverviewColumnsPanel : Panel
{
    public const double Breakpoint = 860;
    public const double AsideWidth = 390;
    public const double Gap = 24;

    public StackPanel Main { get; } = new();
    public StackPanel Aside { get; } = new();

    public AdminServerOverviewColumnsPanel()
    {
        Children.Add(Main);
        Children.Add(Aside);
        AutomationProperties.SetAutomationId(this, "AdminServerOverview");
        AutomationProperties.SetAutomationId(Aside, "AdminServerOverviewAside");
    }

    /// <summary>
    /// NaN and infinity are never beside; NaN already fails the comparison.
    /// </summary>
    public static bool Beside(double contentWidth) => contentWidth >= Breakpoint && double.IsFinite(contentWidth);

    /// <summary>Last layout decision, for the two-column / stacked regression tests.</summary>
    public bool IsBeside { get; private set; }

    // An aside whose children are all hidden or empty panels owes no width to the main column.
    private bool HasAside => Aside.Children.Cast<UIElement>().Any(c =>
        c.Visibility != Visibility.Collapsed && (c is not Panel p || p.Children.Count > 0));

    protected override Size MeasureOverride(Size available)
    {
        // Unbounded width is treated as just under the breakpoint, which forces the stacked
        // layout.
        var w = double.IsFinite(available.Width) ? available.Width : Breakpoint - 1;
        if (Beside(w) && HasAside)
        {
            // At 1000 wide, Main is measured at 586 and the aside at its fixed 390.
            Main.Measure(new Size(Math.Max(0, w - AsideWidth - Gap), double.PositiveInfinity));
            Aside.Measure(new Size(AsideWidth, double.PositiveInfinity));
            // Side by side, the panel is as tall as the taller column.
            return new Size(w, Math.Max(Main.DesiredSize.Height, Aside.DesiredSize.Height));
        }

        Main.Measure(new Size(w, double.PositiveInfinity));
        Aside.Measure(new Size(w, double.PositiveInfinity));
        return new Size(w, Main.DesiredSize.Height + Aside.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // IsBeside records the decision for the arranged width, which is the layout actually
        // shown.
        IsBeside = Beside(final.Width) && HasAside;
        if (IsBeside)
        {
            // This must match the width Main was measured at. At 1000 wide, the aside starts at
            // 610.
            var main = Math.Max(0, final.Width - AsideWidth - Gap);
            Main.Arrange(new Rect(0, 0, main, Main.DesiredSize.Height));
            Aside.Arrange(new Rect(main + Gap, 0, AsideWidth, Aside.DesiredSize.Height));
        }
        else
        {
            Main.Arrange(new Rect(0, 0, final.Width, Main.DesiredSize.Height));
            // When stacked, the aside goes directly below Main at full width.
            Aside.Arrange(new Rect(0, Main.DesiredSize.Height, final.Width, Aside.DesiredSize.Height));
        }

        return final;
    }
}
