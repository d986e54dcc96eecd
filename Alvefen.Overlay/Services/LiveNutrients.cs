using System;
using Alvefen.Contracts;
using Alvefen.Overlay.StatusHud;

namespace Alvefen.Overlay.Services;

/// <summary>Normalised nutrient percentages shared by every consumer. <c>null</c>
/// keeps the exact HUD distinction: no read, not a zero diet.</summary>
public sealed record LiveNutrientPercents(double? Carb, double? Protein, double? Lipid);

/// <summary>The sidebar's display-ready nutrient snapshot.</summary>
public sealed record SidebarNutrients(string Carb, string Protein, string Lipid, bool Stale, bool Available, bool Malnutrition)
{
    /// <summary>"Not read" — never a silent 0%, which a player reads as diet truth.</summary>
    public static SidebarNutrients Unavailable { get; } = new("–", "–", "–", false, false, false);
}

/// <summary>Translation of one live nutrition reading into the overlay's views of
/// it (percentages for the status HUD, formatted text for the sidebar), including
/// the shared stale policy.</summary>
public static class LiveNutrients
{
    /// <summary>A read older than this is shown, but marked stale.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromSeconds(15);
    /// <summary>A read older than this is rejected.</summary>
    public static readonly TimeSpan Expire = TimeSpan.FromSeconds(120);

    /// <summary>Nutrient values → percentages against the max hunger, or
    /// <c>null</c> when the read isn't available.</summary>
    public static LiveNutrientPercents? Percents(LiveNutritionDto? n)
        => n is { Available: true }
           ? new LiveNutrientPercents(
               LiveNutritionDto.Percent(n.Carb, n.MaxHunger),
               LiveNutritionDto.Percent(n.Protein, n.MaxHunger),
               LiveNutritionDto.Percent(n.Lipid, n.MaxHunger))
           : null;

    /// <summary>The status HUD's reading, or <c>null</c> (the HUD's unread gate).</summary>
    public static StatusHudNutrients? ForHud(LiveNutritionDto? n)
        => Percents(n) is { Carb: { } c, Protein: { } p, Lipid: { } l }
           ? new StatusHudNutrients(c, p, l)
           : null;

    /// <summary>The sidebar's display-ready snapshot at <paramref name="now"/>.</summary>
    public static SidebarNutrients ForSidebar(LiveData<LiveNutritionDto>? live, DateTimeOffset now)
    {
        // A missing reading shows dashes, never 0%.
        if (live is not { HasValue: true } || live.Value is not { } nutrition)
            return SidebarNutrients.Unavailable;
        // With no timestamp the age is zero, so the read counts as fresh unless its status says
        // Stale. A future timestamp gives a negative age and is also treated as fresh.
        var age = live.UpdatedAt is { } updatedAt ? now - updatedAt : TimeSpan.Zero;
        // Past 120 s the read is dropped entirely. Between 15 s and 120 s it is shown but flagged
        // stale.
        if (age > Expire)
            return SidebarNutrients.Unavailable;
        // The same percentages the HUD draws, formatted for the sidebar.
        var p = Percents(nutrition);
        // Percents is null when the DTO reports Available false, so that read also shows as
        // unavailable.
        return p is null
            ? SidebarNutrients.Unavailable
            : new SidebarNutrients(
                VitalPercent.Format(p.Carb),
                VitalPercent.Format(p.Protein),
                VitalPercent.Format(p.Lipid),
                live.Status == LiveDataStatus.Stale || age > Fresh,
                true, nutrition.Malnutrition);
    }

    /// <summary>The moment a relayed read was SAMPLED, not received. No age or a
    /// garbage age (≤0, non-finite) → received, so the Expire check keeps its
    /// honest base; an age beyond the window darkens the HUD the moment it
    /// lands. Capped at Expire×10 so a corrupt ms count can't overflow
    /// DateTimeOffset.</summary>
    public static DateTimeOffset SampledAt(DateTimeOffset receivedAt, double? ageMs)
    {
        // An age of 3000 gives receivedAt minus 3 s. An age of 5,000,000 is capped at 1,200,000
        // ms, which is 20 minutes. NaN, infinity, zero or a negative age leaves receivedAt
        // unchanged.
        double ms = ageMs is { } a && double.IsFinite(a) && a > 0
            ? Math.Min(a, Expire.TotalMilliseconds * 10) : 0;
        return receivedAt - TimeSpan.FromMilliseconds(ms);
    }
}
