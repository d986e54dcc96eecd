using System.Globalization;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Pure presentation decisions for the travel drop — no windows, WebView2 or HTTP, so they
/// run headless: cost and requirement texts for a location.
/// </summary>
public static class TeleportPresentation
{
    /// <summary>"Free" for 0, grouped thousands rounded to whole units, null when unknown.</summary>
    public static string? Cost(double? cost, string? currencyLabel, CultureInfo culture)
    {
        // Null, NaN, infinite or negative costs count as unknown and produce no text at all, as
        // opposed to "Free".
        if (cost is not { } value || !double.IsFinite(value) || value < 0)
            return null;
        if (value == 0)
            return Loc.T("Teleport_Free");
        // N0 groups per culture after rounding: 1234.6 gives "1,235" in en-US and "1.235" in
        // de-DE.
        var amount = Math.Round(value).ToString("N0", culture);
        // The no-break space keeps amount and currency label from wrapping onto separate lines.
        return string.IsNullOrWhiteSpace(currencyLabel) ? amount : amount + "\u00A0" + currencyLabel.Trim();
    }

    /// <summary>Short requirement fragments, health first; empty when none is set.</summary>
    public static IReadOnlyList<string> Requirements(double? minHealthPct, double? maxGrowthPct) =>
        RequirementTexts(minHealthPct, maxGrowthPct, "Teleport_MinHealth", "Teleport_MaxGrowth");

    /// <summary>Long twins for the location details; empty when none is set.</summary>
    public static IReadOnlyList<string> RequirementsLong(double? minHealthPct, double? maxGrowthPct) =>
        RequirementTexts(minHealthPct, maxGrowthPct, "Teleport_MinHealthLong", "Teleport_MaxGrowthLong");

    /// <summary>
    /// Badge content (text + whether it is the cost chip) for a location, cost first; empty
    /// when neither a cost nor any requirement is known.
    /// </summary>
    public static IReadOnlyList<(string Text, bool IsCost)> Chips(TeleportLocationDto location, string? currencyLabel, CultureInfo culture)
    {
        var chips = new List<(string, bool)>(3);
        var cost = Cost(location.Cost, currencyLabel, culture);
        if (cost is not null)
            chips.Add((cost, true));
        // Order is fixed: cost chip first, then health, then growth.
        chips.AddRange(Requirements(location.MinHealthPct, location.MaxGrowthPct).Select(r => (r, false)));
        return chips;
    }

    private static IReadOnlyList<string> RequirementTexts(double? minHealthPct, double? maxGrowthPct, string healthKey, string growthKey)
    {
        var parts = new List<string>(2);
        // A health minimum of 0 or less, or a growth maximum of 100 or more, restricts nothing and
        // is left out.
        if (minHealthPct is { } health && double.IsFinite(health) && health > 0)
            parts.Add(Loc.F(healthKey, Percent(health)));
        if (maxGrowthPct is { } growth && double.IsFinite(growth) && growth < 100)
            parts.Add(Loc.F(growthKey, Percent(growth)));
        return parts;
    }

    /// <summary>"Free · Gesundheit ≥ 75 % · Wachstum ≤ 80 %", or null when nothing is known.</summary>
    public static string? MetaLine(TeleportLocationDto location, string? currencyLabel, CultureInfo culture)
    {
        var parts = new List<string>(3);
        if (Cost(location.Cost, currencyLabel, culture) is { } cost)
            parts.Add(cost);
        parts.AddRange(Requirements(location.MinHealthPct, location.MaxGrowthPct));
        // Null rather than an empty string, so callers can hide the line entirely.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// A paid location may be taken when the cost is unknown or free, or when it is known and
    /// the server balance is known and covers it. A known cost without a known balance is NOT
    /// decided locally — the server answers.
    /// </summary>
    public static bool CanAfford(double? cost, long? balance) =>
        cost is not { } expected || !double.IsFinite(expected) || expected <= 0 || balance is not { } have || have >= expected;

    /// <summary>
    /// Math.Round defaults to banker's rounding: 74.5 gives "74" and 75.5 gives "76". Invariant
    /// culture keeps the digits unlocalized.
    /// </summary>
    private static string Percent(double value) =>
        Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
}
