/*
 * Wraps a read-only list of players with a flag saying whether a provider is configured.
 */
namespace Alvefen.Contracts;

public sealed record PlayersResponseDto(
    IReadOnlyList<PlayerDto> Players,
    bool ProviderConfigured);
