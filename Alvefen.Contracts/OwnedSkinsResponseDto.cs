/*
 * Pairs a provider-configured flag with a read-only list of owned skins.
 */
namespace Alvefen.Contracts;

public sealed record OwnedSkinsResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<OwnedSkinDto> Skins);
