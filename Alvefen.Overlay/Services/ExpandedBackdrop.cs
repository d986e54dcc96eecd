using System.IO;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Single source for the fullscreen dino backdrop. The artwork ships next to the
/// executable. Pure constants/selection only.
/// </summary>
public static class ExpandedBackdrop
{
    public const int MinIntensity = 0;
    public const int MaxIntensity = 100;
    public const int DefaultIntensity = 60;

    // Readability floor: at intensity 100 the overlay keeps this much black,
    // so text stays legible on the backdrop.
    public const double MinimumTint = 0.30;

    // Tint at intensity 0: enough veil that white text keeps contrast.
    public const double MaximumTint = 0.65;

    public const double CornerRadius = 11;

    public static string AssetPath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "backgrounds", "expanded-jungle.jpg");

    public static int Clamp(int intensity) => Math.Clamp(intensity, MinIntensity, MaxIntensity);

    /// <summary>
    /// Opacity of the artwork (0 → 0%, 100 → 100%) and the black tint laid over it
    /// (lighter when raised).
    /// </summary>
    public static (double Opacity, double Tint) Look(int intensity)
    {
        // Out-of-range input is clamped first. Example: 60 gives opacity 0.6 and tint 0.65 − 0.35
        // × 0.6 = 0.44.
        var value = Clamp(intensity) / 100.0;
        // MaximumTint (0.65 at 0) drops to MinimumTint (0.30 at 100).
        return (value, MaximumTint - (MaximumTint - MinimumTint) * value);
    }
}

/// <summary>
/// Vitals-column sizing for the expanded dashboard, derived from the available width only.
/// </summary>
public sealed record ExpandedDashboardPlan(int VitalColumns)
{
    public const double ThreeTilesFrom = 600;

    public const double FiveTilesFrom = 900;

    public static ExpandedDashboardPlan For(double availableWidth)
    {
        // A non-finite or non-positive width is treated as 600, which gives three columns.
        var width = double.IsFinite(availableWidth) && availableWidth > 0 ? availableWidth : ThreeTilesFrom;
        var columns = width >= FiveTilesFrom ? 5 : width >= ThreeTilesFrom ? 3 : 2;
        return new ExpandedDashboardPlan(columns);
    }
}

/// <summary>
/// Sizing decisions for the expanded F9 shop. Kept free of WPF so the width/gap
/// arithmetic that decides whether tiles can fit stays pure.
/// </summary>
public sealed record ExpandedShopLayout(int Columns, bool DetailBeside, double DetailWidth)
{
    public const double TileMinWidth = 200;
    public const double Gap = 8;
    public const double DetailBesideFrom = 900;
    public const double DetailMin = 300;
    public const double DetailMax = 400;

    /// <summary>The extras data card needs roughly 340 px to stay legible.</summary>
    public const double ExtrasCardMinWidth = 340;

    public const int MaxColumns = 5;

    public static ExpandedShopLayout For(double availableWidth)
    {
        // Invalid widths fall back to 900, which selects the side-by-side layout.
        var width = double.IsFinite(availableWidth) && availableWidth > 0
            ? availableWidth
            : DetailBesideFrom;

        var besideSize = width >= DetailBesideFrom;
        // Below 900 the detail spans the full width, so the whole width goes to tiles.
        var detailWidth = besideSize
            ? Math.Clamp(width * 0.32, DetailMin, DetailMax)
            : width;
        // Adding one Gap lets n tiles with n − 1 gaps fit when n × 208 − 8 ≤ area. Example: width
        // 1200 gives detail 384 and tile area 1200 − 384 − 16 + 8 = 808, so 3 columns.
        var tileArea = (besideSize ? width - detailWidth - Gap * 2 : width) + Gap;
        var columns = Math.Clamp((int)Math.Floor(tileArea / (TileMinWidth + Gap)), 1, MaxColumns);
        return new ExpandedShopLayout(columns, besideSize, detailWidth);
    }

    /// <summary>
    /// How many extras planes can sit side by side at a given host width.
    /// </summary>
    public static int ExtrasColumns(double availableWidth)
    {
        var width = double.IsFinite(availableWidth) && availableWidth > 0
            ? availableWidth
            : DetailBesideFrom;
        // Uses the same extra-gap rule. Example: 700 wide gives floor(708 / 348) = 2, and the
        // result is capped at 3.
        return Math.Clamp((int)Math.Floor((width + Gap) / (ExtrasCardMinWidth + Gap)), 1, 3);
    }
}
