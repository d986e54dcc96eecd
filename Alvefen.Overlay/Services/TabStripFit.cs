namespace Alvefen.Overlay.Services;

/// <summary>
/// Picks one font size for an evenly-divided tab strip: tabs share a common size, and a cell is never
/// narrower than its own padding. Separated from the control so it stays unit-testable without windows.
/// </summary>
public static class TabStripFit
{
    public const double BaseFontSize = 12.5;
    public const double MinFontSize = 10d;

    /// <summary>
    /// <paramref name="widestCaptionAtBase"/> is the widest caption measured at <paramref name="baseSize"/>;
    /// the result is the largest size the widest caption still fits at, snapped to the .25 pixel grid.
    /// </summary>
    public static double FontSize(double cellWidth, double horizontalPadding, double widestCaptionAtBase,
        double baseSize = BaseFontSize, double minSize = MinFontSize)
    {
        // Non-finite widths, or a caption that measured zero or less, give no basis for scaling,
        // so the base size is kept.
        if (!double.IsFinite(cellWidth) || !double.IsFinite(widestCaptionAtBase) || widestCaptionAtBase <= 0)
            return baseSize;
        var available = cellWidth - Math.Max(0, horizontalPadding);
        if (available >= widestCaptionAtBase)
            return baseSize;
        // Assumes caption width scales linearly with font size, with one pixel of slack. Flooring
        // to quarters never rounds up past the fit. Example: base 12.5, available 90, widest 100
        // gives 11.125, which floors to 11.
        var scaled = Math.Floor(baseSize * (available - 1) / widestCaptionAtBase * 4) / 4;
        return Math.Clamp(scaled, minSize, baseSize);
    }
}
