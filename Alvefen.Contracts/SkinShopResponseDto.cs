/*
 * Pairs a provider-configured flag with a read-only list of shop skins.
 */
namespace Alvefen.Contracts;

public sealed record SkinShopResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<ShopSkinDto> Skins);
