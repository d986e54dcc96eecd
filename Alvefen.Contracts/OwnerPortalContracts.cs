/*
 * Declares immutable positional records for provider configuration, connection tests, sell rules
 * and user listings. They carry data only and compare by value, and each provider config nests one
 * health row.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Exposes only a flag for whether a credential is stored, never the credential value itself.
/// </summary>
public sealed record OwnerProviderConfigDto(
    Guid ServerId,
    string ServerDisplayName,
    string Provider,
    string? ExternalServerId,
    string? BaseUrl,
    bool HasStoredCredential,
    bool Active,
    OwnerHealthRowDto Health);

public sealed record SaveProviderConfigRequestDto(
    string BaseUrl,
    string? Credential,
    bool Active);

public sealed record TestProviderConnectionResponseDto(
    bool Success,
    string Message);

/// <summary>
/// RawJson and Shape are nullable, so consumers must handle their absence alongside Success.
/// </summary>
public sealed record OwnerSellRulesDto(
    bool Success,
    string Message,
    string? RawJson,
    string? Shape);

public sealed record OwnerUserDto(
    Guid Id,
    string SteamId64,
    string DisplayName,
    bool DiscordLinked,
    int MembershipCount,
    DateTimeOffset CreatedAt);
