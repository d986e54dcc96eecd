using System.Globalization;

namespace Alvefen.Overlay.Services;

/// <summary>
/// The overlay's boundary check for percentages. A percent outside 0…100 (±0.5) names a
/// producer bug — it is reported and shown clamped, never corrected silently.
/// </summary>
public static class VitalPercent
{
    /// <summary>
    /// Example: 100.4 passes silently, while 100.6 is reported. Both are later shown as 100.
    /// </summary>
    public const double Tolerance = 0.5;

    /// <summary>
    /// Percent from value/max, boundary-checked; null when either is missing, and reported
    /// and null when max is not positive or a value is not finite.
    /// </summary>
    public static double? OfRatio(double? value, double? max, string field)
    {
        // Absent data is not a producer fault, so it returns null without a report.
        if (value is not { } v || max is not { } m)
            return null;
        if (!double.IsFinite(v) || !double.IsFinite(m) || m <= 0)
        {
            ReportOnce(field, $"field={field} value={Num(v)} max={Num(m)} reason=invalid-max");
            return null;
        }

        // Example: value 30, max 40 gives 75.
        return Checked(v / m * 100d, field, $"value={Num(v)} max={Num(m)}");
    }

    public static double? OfFraction(double? fraction, string field)
    {
        if (fraction is not { } f)
            return null;
        if (!double.IsFinite(f))
        {
            ReportOnce(field, $"field={field} value={Num(f)} reason=not-finite");
            return null;
        }

        // Example: fraction 0.755 gives 75.5.
        return Checked(f * 100d, field, $"fraction={Num(f)}");
    }

    /// <summary>Display clamp for every consumer of an already-checked percent.</summary>
    public static double? Clamp(double? percent) =>
        percent is { } p && double.IsFinite(p) ? Math.Clamp(p, 0, 100) : null;

    /// <summary>Clamped percent rounded half-away-from-zero.</summary>
    public static int? Whole(double? percent) =>
        Clamp(percent) is { } p ? (int)Math.Round(p, MidpointRounding.AwayFromZero) : null;

    /// <summary>Clamped percent as a display string; "–" when absent.</summary>
    public static string Format(double? percent) =>
        Whole(percent) is { } p ? p.ToString(CultureInfo.InvariantCulture) + " %" : "–";

    private static double Checked(double percent, string field, string detail)
    {
        // The percent is returned unclamped. Clamping for display is left to Clamp, Whole and
        // Format.
        if (percent < -Tolerance || percent > 100.0 + Tolerance)
            ReportOnce(field, $"field={field} {detail} percent={Num(percent)} reason=out-of-range (shown clamped)");
        return percent;
    }

    /// <summary>
    /// Keyed ordinally by field name. Entries are only removed by the test reset.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastReported = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>
    /// Where reports go; defaults to the runtime log under "vital-range" and can be replaced
    /// for tests and diagnostics.
    /// </summary>
    public static Action<string> Report { get; set; } = message =>
        OverlayRuntimeLog.Lifetime("vital-range", message);

    // One report per field and minute is enough
    private static void ReportOnce(string field, string message)
    {
        // Check and update happen under one lock, so two callers on the same field cannot both
        // report within the minute. Report runs outside the lock, so a slow sink does not hold it.
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            if (LastReported.TryGetValue(field, out var last) && now - last < TimeSpan.FromMinutes(1))
                return;
            LastReported[field] = now;
        }

        try { Report(message); } catch { /* reporting must never break a caller */ }
    }

    internal static void ResetReportsForTests()
    {
        lock (Gate)
            LastReported.Clear();
    }

    /// <summary>
    /// Invariant, with up to four decimals: 1/3 gives "0.3333" and NaN gives "NaN".
    /// </summary>
    private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
