using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Alvefen.Overlay;

/// <summary>
/// Two-up layout for the admin player-info view: at or above
/// <see cref="Breakpoint"/> the wide cards keep their own row and the narrow ones pack
/// into a capped aside to their right; below that both groups stack, so a narrow window
/// loses nothing. Pure placement: each stack only ever receives its own children, so the
/// element lookups behind the beside/stacked refresh paths are untouched.
/// </summary>
public sealed class AdminPlayerColumnsPanel : Panel
{
    public const double Breakpoint = 860;
    public const double AsideWidth = 320;
    public const double Gap = 20;

    public StackPanel Top { get; } = new();
    public StackPanel Aside { get; } = new();
    public StackPanel Rest { get; } = new();

    public AdminPlayerColumnsPanel()
    {
        Children.Add(Top);
        Children.Add(Aside);
        Children.Add(Rest);
        AutomationProperties.SetAutomationId(this, "AdminPlayerWorkspace");
        AutomationProperties.SetAutomationId(Aside, "AdminPlayerAside");
    }

    /// <summary>
    /// NaN and infinity are never beside; NaN already fails the comparison.
    /// </summary>
    public static bool Beside(double contentWidth) => contentWidth >= Breakpoint && double.IsFinite(contentWidth);

    /// <summary>Last layout decision, for the two-column / stacked regression tests.</summary>
    public bool IsBeside { get; private set; }

    /// <summary>
    /// Only visible children count. An aside whose children are all collapsed falls back to
    /// stacked, so the main column is not narrowed for nothing.
    /// </summary>
    private bool HasAside => Aside.Children.Cast<UIElement>().Any(c => c.Visibility != Visibility.Collapsed);

    protected override Size MeasureOverride(Size available)
    {
        // Unbounded width is treated as just under the breakpoint, which forces the stacked
        // layout.
        var w = double.IsFinite(available.Width) ? available.Width : Breakpoint - 1;
        if (Beside(w) && HasAside)
        {
            // At 1000 wide, the main column is 660 and the aside starts at 680. This must match
            // the arithmetic in ArrangeOverride.
            var main = Math.Max(0, w - AsideWidth - Gap);
            Top.Measure(new Size(main, double.PositiveInfinity));
            Rest.Measure(new Size(main, double.PositiveInfinity));
            Aside.Measure(new Size(AsideWidth, double.PositiveInfinity));
            // Top and Rest share the main column, so its height is their sum, set against the
            // aside's height.
            return new Size(w, Math.Max(Top.DesiredSize.Height + Rest.DesiredSize.Height, Aside.DesiredSize.Height));
        }

        Top.Measure(new Size(w, double.PositiveInfinity));
        Aside.Measure(new Size(w, double.PositiveInfinity));
        Rest.Measure(new Size(w, double.PositiveInfinity));
        return new Size(w, Top.DesiredSize.Height + Aside.DesiredSize.Height + Rest.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // IsBeside records the decision for the arranged width, which is the layout actually
        // shown.
        IsBeside = Beside(final.Width) && HasAside;
        if (IsBeside)
        {
            var main = Math.Max(0, final.Width - AsideWidth - Gap);
            Top.Arrange(new Rect(0, 0, main, Top.DesiredSize.Height));
            Rest.Arrange(new Rect(0, Top.DesiredSize.Height, main, Rest.DesiredSize.Height));
            Aside.Arrange(new Rect(main + Gap, 0, AsideWidth, Aside.DesiredSize.Height));
        }
        else
        {
            var y = 0.0;
            // When stacked, the aside sits between Top and Rest rather than at the end.
            foreach (var p in new[] { Top, Aside, Rest })
            {
                p.Arrange(new Rect(0, y, final.Width, p.DesiredSize.Height));
                y += p.DesiredSize.Height;
            }
        }

        return final;
    }
}
