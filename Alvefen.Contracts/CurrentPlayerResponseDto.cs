/*
 * Reports whether a provider is configured and a player was found, with an optional player.
 */
namespace Alvefen.Contracts;

public sealed record CurrentPlayerResponseDto(
    bool ProviderConfigured,
    bool Found,
    PlayerDto? Player);
