namespace Alvefen.Overlay.Services;

/// <summary>
/// Breite des Populations-Panels relativ zum Fenster, plus die ableitbaren
/// Grössenentscheidungen — pure Funktion, damit das Resizing vorab beurteilbar bleibt.
/// </summary>
public sealed record ServerLimitsPanelLayout(double Width, bool LargeSegments)
{
    /// <summary>Untergrenze der Panelbreite.</summary>
    public const double MinWidth = 340;
    /// <summary>Obergrenze der Panelbreite.</summary>
    public const double MaxWidth = 390;
    /// <summary>Breite des linken Bereichs, die vom Fenster abgezogen wird.</summary>
    public const double LeftChrome = 289;
    /// <summary>Innenabstände, die von der Panelbreite abgezogen werden.</summary>
    public const double InnerChrome = 34;
    /// <summary>Ab dieser Innenbreite werden grosse Segmente verwendet.</summary>
    public const double LargeSegmentsFromInner = 340;

    public static ServerLimitsPanelLayout ForWindow(double windowWidth,
        double leftChrome = LeftChrome, double minWidth = MinWidth)
    {
        // Math.Min keeps the lower bound at or below MaxWidth, because Math.Clamp throws when min
        // exceeds max. Example: window 1500 gives (1500 − 289) × 0.30 = 363.3.
        var width = Math.Clamp((windowWidth - leftChrome) * 0.30, Math.Min(minWidth, MaxWidth), MaxWidth);
        // Large segments need a width of at least 374. At 363.3 the inner width is 329.3, so the
        // result is false.
        return new ServerLimitsPanelLayout(width, width - InnerChrome >= LargeSegmentsFromInner);
    }
}
