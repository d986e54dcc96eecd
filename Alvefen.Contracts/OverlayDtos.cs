/*
 * Immutable records with value equality that carry overlay data: nutrition values, a position, and
 * prime status with its quest list.
 */
namespace Alvefen.Contracts;

public sealed record OverlayNutritionDto(double Carb, double Protein, double Lipid);

/// <summary>
/// Every field is nullable, so a position may be partly known.
/// </summary>
public sealed record OverlayPositionDto(
    double? X,
    double? Y,
    double? Z,
    double? Yaw);

public sealed record OverlayPrimeQuestDto(string Name, bool Done);

public sealed record OverlayPrimeDto(
    bool Eligible,
    bool Elder,
    int? Required,
    int? Total,
    int? Done,
    IReadOnlyList<OverlayPrimeQuestDto> Quests);
