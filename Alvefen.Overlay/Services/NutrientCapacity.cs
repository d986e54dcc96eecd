namespace Alvefen.Overlay.Services;

/// <summary>
/// How much of a nutrient a dino holds. Every ratio needs a maximum, and that
/// maximum is Hunger.Max halved.
/// </summary>
public sealed record NutrientCapacity(double Max);

public static class NutrientScale
{
    /// <summary>
    /// The capacity is Hunger.Max * 0.5.
    /// </summary>
    public const double CapacityPerMaxHunger = 0.5;

    /// <summary>
    /// Null for unknown, 0 and non-finite maxima.
    /// </summary>
    public static NutrientCapacity? FromMaxHunger(double? maxHunger)
    {
        if (maxHunger is not { } max || !double.IsFinite(max) || max <= 0)
            return null;

        // Example: a maxHunger of 4000 gives a capacity of 2000. Negative maxima are rejected
        // above as well, so Max is always positive here.
        return new NutrientCapacity(max * CapacityPerMaxHunger);
    }

    public static double? Percent(double raw, NutrientCapacity? capacity)
    {
        // Example: raw 500 against Max 2000 gives 25. Raw above Max clamps to 100, and a NaN or
        // infinite raw gives null.
        return capacity is { Max: > 0 } c && double.IsFinite(raw)
            ? Math.Clamp(raw / c.Max * 100, 0, 100)
            : null;
    }
}
