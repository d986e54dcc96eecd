/*
 * Immutable records describing skin palettes, with shop palettes and owned skins returned together
 * in one response.
 */
namespace Alvefen.Contracts;

/// <summary>
/// PatternMax and VariationMax are nullable, so either value may be absent.
/// </summary>
public sealed record OwnedSkinPaletteDto(
    string OwnedSkinId,
    string ShopSkinId,
    string Species,
    IReadOnlyDictionary<string, string> Colors,
    int? PatternMax,
    int? VariationMax);

public sealed record SkinPalettesResponseDto(
    IReadOnlyList<SkinPaletteDto> Shop,
    IReadOnlyList<OwnedSkinPaletteDto> Owned);
