/*
 * Summarises online state, player counts, map, provider health and configuration, with resource
 * figures nested in a ServerResourcesDto.
 */
namespace Alvefen.Contracts;

public sealed record ServerStatusDto(
    bool Online,
    int? PlayerCount,
    int? MaxPlayers,
    string? MapName,
    ProviderHealthStatus ProviderStatus,
    bool ProviderConfigured,
    ServerResourcesDto Resources);
