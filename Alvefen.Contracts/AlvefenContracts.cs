/*
 * Immutable records carrying one player's overlay snapshot for System.Text.Json, with
 * game-reported vitals nested as OverlayGameVitalsDto.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Trailing parameters default to null, so callers may omit them; Wydalanie is dropped from written
/// JSON when null.
/// </summary>
public sealed record OverlayMeDto(
    bool HasData,
    string? SteamId,
    string? Name,
    string? Server,
    bool? Online,
    string? Species,
    bool? Female,
    double? Growth,
    double? Health,
    double? MaxHealth,
    double? Hunger,
    double? MaxHunger,
    double? Thirst,
    double? MaxThirst,
    double? Stamina,
    double? MaxStamina,
    OverlayNutritionDto? Nutrition,
    OverlayPositionDto? Position,
    OverlayPrimeDto Prime,
    OverlayMutationsDto? Mutations = null,
    double? SampleAgeMs = null,
    OverlayGameVitalsDto? GameVitals = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    WydalanieOverlayDto? Wydalanie = null);
/// <summary>
/// AgeMs is non-nullable and must be supplied even when Present is false, unlike the vital values.
/// </summary>
public sealed record OverlayGameVitalsDto(
    bool Present,
    double? Health,
    double? Hunger,
    double? Thirst,
    double? Stamina,
    double? Growth,
    double AgeMs,
    LiveNutritionDto? Nutrition = null,
    double? NutritionAgeMs = null);
