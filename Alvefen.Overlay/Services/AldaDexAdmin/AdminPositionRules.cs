namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.Globalization;
using Alvefen.Overlay.Models;

// Pure facts and rendering of the player-context cards — no UI, no network.
// Current position and the dino line derive only from backend-provided data.
public static class AdminPositionRules
{
    // A complete (x,y,z) or null; never guess missing axes, and reject the
    // all-zero "no position" sentinel.
    public static AdminWorldPosition? Known(double? x, double? y, double? z)
    {
        if (x is not { } px || y is not { } py || z is not { } pz) return null;
        if (!double.IsFinite(px) || !double.IsFinite(py) || !double.IsFinite(pz)) return null;
        // Only all three axes being exactly zero is rejected. A position such as (0, 5, 0) passes.
        if (px == 0 && py == 0 && pz == 0) return null;
        return new AdminWorldPosition(px, py, pz);
    }

    // "Current position" fact source: online with a known position, nothing else.
    public static AdminWorldPosition? Current(bool online, double? x, double? y, double? z) =>
        online ? Known(x, y, z) : null;

    // Growth 0..1 (or 0..100) → "xx %"; absent without backend data.
    public static string? GrowthPercent(double? growth)
    {
        if (growth is not { } g || !double.IsFinite(g) || g < 0) return null;
        // Values up to 1 are read as fractions and larger values as percent already: 0.5 → 50, 1 →
        // 100, but 1.5 → 1.5 (shown as "2 %"), not 150.
        var pct = g <= 1 ? g * 100.0 : g;
        // Capped at 100 and rounded to a whole number, so 99.6 gives "100 %".
        return $"{Math.Min(100d, pct).ToString("0", CultureInfo.InvariantCulture)} %";
    }

    // Dino fact line: "Species · xx %" while any backend fact exists.
    public static string? DinoLine(string? species, double? growth)
    {
        var display = AldaDexSpecies.Display(species);
        var pct = GrowthPercent(growth);
        // With no species text, the growth part stands alone, and the line is null when growth is
        // absent too.
        return display.Length == 0 ? pct : pct is null ? display : $"{display} · {pct}";
    }
}
