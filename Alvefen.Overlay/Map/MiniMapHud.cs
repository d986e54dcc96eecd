/*
 * Pure helpers for the minimap HUD: normalizing yaw to a bearing, signed angle differences,
 * compass tick layout and a distance scale bar. Compass ticks fall every 15 degrees. Ticks at
 * 45-degree multiples get a cardinal label and are marked Major, and bearing 0 is flagged North.
 * CompassMarks lays out one fixed panel around a heading. CompassStripMarks builds a long strip
 * once, and CompassStripOffset slides it under the panel for the current heading.
 */
namespace Alvefen.Overlay.Map;

public static class MiniMapHud
{
    // Degrees of heading visible across the compass panel.
    public const double CompassSpan = 120.0;

    /// <summary>
    /// Only these eight angles carry labels; the other ticks get a null Label.
    /// </summary>
    private static readonly (double Angle, string Label)[] Cardinals =
    {
        (0, "N"), (45, "NE"), (90, "E"), (135, "SE"),
        (180, "S"), (225, "SW"), (270, "W"), (315, "NW"),
    };

    public sealed record CompassMark(string Label, double X, bool Major, bool North);

    // Normalizes a yaw to a bearing in [0, 360); null when missing or not finite.
    public static double? Heading(double? yaw) =>
        yaw is { } v && double.IsFinite(v) ? ((v % 360) + 360) % 360 : null;

    // The arithmetic difference folded into (-180, 180].
    public static double Delta(double a, double b)
    {
        // Example: a 5, b 351 gives (-346 + 540) % 360 - 180 = 14.
        var d = ((a - b) % 360 + 540) % 360 - 180;
        // A difference of exactly 180, for example a 180 and b 0, reaches -180 here and is
        // returned as 180.
        return d == -180 ? 180 : d;
    }
    public static IReadOnlyList<CompassMark> CompassMarks(
        double heading, double width, double span = CompassSpan)
    {
        var result = new List<CompassMark>();
        if (width <= 0 || span <= 0)
        {
            return result;
        }

        var center = width / 2;
        // Example: width 240 and span 120 give 2 px per degree with center 120; at heading 350 the
        // North tick is 10 degrees right, at x 140.
        var perDegree = width / span;
        for (var angle = 0; angle < 360; angle += 15)
        {
            var relative = Delta(angle, heading);
            // The edge is inclusive: a tick exactly span/2 away is kept.
            if (Math.Abs(relative) > span / 2)
            {
                continue;
            }

            // A default value tuple has a null Label, which is how unlabeled ticks arise.
            var label = Cardinals.FirstOrDefault(c => Math.Abs(c.Angle - angle) < 0.01).Label;
            result.Add(new CompassMark(label, center + relative * perDegree, label != null, angle == 0));
        }

        return result;
    }

    // Marks for a left-to-right strip covering bearings -180..540, so any
    // heading can be centered by shifting the strip with CompassStripOffset.
    public static IReadOnlyList<CompassMark> CompassStripMarks(
        double width, double span = CompassSpan)
    {
        var result = new List<CompassMark>();
        if (width <= 0 || span <= 0)
        {
            return result;
        }

        var perDegree = width / span;
        // Runs from -180 through 540 inclusive, 49 ticks, placed from x 0 upward.
        for (var bearing = -180; bearing <= 540; bearing += 15)
        {
            var normalized = ((bearing % 360) + 360) % 360;
            var label = Cardinals.FirstOrDefault(c => Math.Abs(c.Angle - normalized) < 0.01).Label;
            result.Add(new CompassMark(label, (bearing + 180) * perDegree, label is not null, normalized == 0));
        }

        return result;
    }

    /// <summary>
    /// Example: heading 0, width 240, span 120 gives 120 - 360 = -240, which moves the bearing-0
    /// tick at 360 to the center, 120.
    /// </summary>
    public static double CompassStripOffset(
        double heading, double width, double span = CompassSpan) =>
        width / 2 - (((heading % 360) + 360) % 360 + 180) * (width / span);

    // The largest of 25/50/100/200/500/1000/2000 m whose on-screen length fits,
    // with that length in pixels.
    public static (int Meters, double Pixels)? ScaleBar(double pixelsPer100M, double maxPixels)
    {
        if (!double.IsFinite(pixelsPer100M) || pixelsPer100M <= 0 || maxPixels <= 0)
        {
            return null;
        }

        (int, double)? best = null;
        // Ascending order, so the last length that fits wins. Returns null if even 25 m does not
        // fit. Example: 80 px per 100 m with a 150 px maximum gives (100, 80).
        foreach (var meters in new[] { 25, 50, 100, 200, 500, 1000, 2000 })
        {
            var pixels = pixelsPer100M * meters / 100.0;
            if (pixels <= maxPixels)
            {
                best = (meters, pixels);
            }
        }

        return best;
    }

    /// <summary>
    /// Example: 500 gives "500 m" and 1500 gives "1.5 km".
    /// </summary>
    public static string FormatMeters(int meters) =>
        meters < 1000 ? $"{meters} m" : $"{meters / 1000.0:0.#} km";
}
