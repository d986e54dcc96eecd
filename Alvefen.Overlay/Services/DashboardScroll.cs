/*
 * Turns WPF and browser wheel deltas into notches, then notches into a clamped scroll offset in
 * pixels.
 */
using System;

namespace Alvefen.Overlay.Services;

/// <summary>Pure dashboard-detail wheel semantics for the WPF and browser surfaces.</summary>
public static class DashboardScroll
{
    public const double WpfNotch = 120;
    public const double BrowserNotchPixels = 100;
    public const double PixelsPerNotch = 48;

    /// <summary>
    /// Inverts WPF's sign so scrolling down is positive, as with browser deltaY; e.g. -120 gives 1
    /// notch.
    /// </summary>
    public static double NotchesFromWpf(int delta) => -delta / WpfNotch;

    /// <summary>
    /// Three lines or one third of a page per notch; pixel deltas divide by 100.
    /// </summary>
    public static double NotchesFromBrowser(double deltaY, int deltaMode)
    {
        if (!double.IsFinite(deltaY))
        {
            return 0;
        }
        return deltaMode switch
        {
            1 => deltaY / 3, // DOM_DELTA_LINE
            2 => deltaY * 3, // DOM_DELTA_PAGE
            _ => deltaY / BrowserNotchPixels,
        };
    }

    /// <summary>
    /// E.g. current 100, 2 notches gives 196, clamped to 0..scrollable.
    /// </summary>
    public static double OffsetAfter(double current, double scrollable, double notches)
    {
        if (!double.IsFinite(scrollable) || scrollable <= 0)
        {
            return 0;
        }
        var start = double.IsFinite(current) ? current : 0;
        var delta = double.IsFinite(notches) ? notches * PixelsPerNotch : 0;
        return Math.Clamp(start + delta, 0, scrollable);
    }
}
