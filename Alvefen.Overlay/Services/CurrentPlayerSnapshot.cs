/*
 * Models the overlay's view of the current player. A snapshot record gathers dino presence,
 * identity, online and connection state, and one LiveData value per feed, while LiveVitals turns
 * raw stat values from an OverlayMeDto into clamped percentages. Initial builds the starting
 * snapshot before any data arrives.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

public sealed record LiveVitals(
    double? Health,
    double? Hunger,
    double? Thirst,
    double? Growth)
{
    /// <summary>
    /// Health, hunger and thirst are each computed from a value and its max, while growth is read
    /// as a single fraction; every result goes through VitalPercent.Clamp.
    /// </summary>
    internal static LiveVitals? From(OverlayMeDto me)
    {
        static double? Of(double? value, double? max, string field)
            => VitalPercent.Clamp(VitalPercent.OfRatio(value, max, field));

        var view = new LiveVitals(
            Health: Of(me.Health, me.MaxHealth, "health"),
            Hunger: Of(me.Hunger, me.MaxHunger, "hunger"),
            Thirst: Of(me.Thirst, me.MaxThirst, "thirst"),
            Growth: VitalPercent.Clamp(VitalPercent.OfFraction(me.Growth, "growth")));

        // Null is returned only when all four percentages are null, so one known stat is enough to
        // keep the view.
        return
            view.Health is not null ||
            view.Hunger is not null ||
            view.Thirst is not null ||
            view.Growth is not null
                ? view
                : null;
    }
}

public sealed record CurrentDinoIdentity(
    string Species,
    bool? Female,
    double? Growth,
    string Source);

public sealed record CurrentPlayerSnapshot(
    DinoPresence Presence,
    CurrentDinoIdentity? Dino,
    bool? IsOnline,
    bool OverlayConnected,
    LiveData<OverlayNutritionDto> Nutrition,
    LiveData<OverlayMutationsDto> Mutations,
    LiveData<OverlayPrimeDto> Prime,
    LiveData<OverlayPositionDto> Position,
    LiveData<StaminaValue> Stamina,
    DateTimeOffset UpdatedAt,
    LiveData<NutrientCapacity>? NutrientCapacity = null,
    LiveData<LiveVitals>? Vitals = null,
    LiveData<OverlayGameVitalsDto>? GameVitals = null,
    DateTimeOffset? PlayerUpdatedAt = null,
    LiveData<LiveNutritionDto>? LiveNutrition = null)
{
    /// <summary>
    /// Both checks are needed: an Active presence with no identity still reports false.
    /// </summary>
    public bool HasActiveDino => Presence == DinoPresence.Active && Dino is not null;

    /// <summary>
    /// Nutrient capacity, vitals, game vitals and player time stay null here instead of Loading;
    /// live nutrition is Loading.
    /// </summary>
    public static CurrentPlayerSnapshot Initial(DateTimeOffset now) => new(
        Presence: DinoPresence.Unknown,
        Dino: null,
        IsOnline: null,
        OverlayConnected: false,
        Nutrition: LiveData<OverlayNutritionDto>.Loading(),
        Mutations: LiveData<OverlayMutationsDto>.Loading(),
        Prime: LiveData<OverlayPrimeDto>.Loading(),
        Position: LiveData<OverlayPositionDto>.Loading(),
        Stamina: LiveData<StaminaValue>.Loading(),
        UpdatedAt: now,
        LiveNutrition: LiveData<LiveNutritionDto>.Loading());
}
