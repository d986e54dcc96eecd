/*
 * Per-server provider config exposing only whether an API key exists, a request carrying a new
 * key, and the outcome of setting it.
 */
namespace Alvefen.Contracts;

public sealed record CustomerProviderConfigDto(
    Guid ServerId,
    string ServerName,
    bool HasApiKey,
    bool Active,
    DateTimeOffset? UpdatedAt,
    CustomerProviderHealthDto Health)
{
    public string AldaDexServerName { get; init; }
    public string BlockedReason { get; init; }
}

public sealed record SetCustomerProviderKeyRequestDto(string ApiKey);

public sealed record CustomerProviderKeyResultDto(
    bool Ok,
    string Error,
    string Message,
    string AldaDexServerName,
    CustomerProviderConfigDto? Config)
{
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as no missing scopes.
    /// </summary>
    public IReadOnlyList<string> MissingScopes { get; init; } = Array.Empty<string>();
}
