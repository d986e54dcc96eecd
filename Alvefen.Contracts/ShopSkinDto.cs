/*
 * Describes a skin on sale; every field, including price and limits, is nullable.
 */
namespace Alvefen.Contracts;

public sealed record ShopSkinDto(
    string? ShopSkinId,
    string? Name,
    string? Category,
    string? Species,
    bool? AllSpecies,
    double? Price,
    int? MaxUses,
    int? SelectablePatterns,
    int? SelectableVariations);
