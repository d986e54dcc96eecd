/*
 * Immutable records describing a server tied to a tenant, plus request bodies for creating a
 * server and for updating its active flag, name and two linked identifiers.
 */
namespace Alvefen.Contracts;

public sealed record OwnerServerDto(
    Guid Id,
    Guid TenantId,
    string TenantSlug,
    string DisplayName,
    string Provider,
    string ExternalServerId,
    bool Active,
    DateTimeOffset? DeletedAt = null)
{
    /// <summary>
    /// This and the next property are init-only and outside the positional constructor, so they
    /// stay null unless set in an object initializer.
    /// </summary>
    public string? AldaDexWebsiteSlug { get; init; }

    public string? AldaDexWebServerId { get; init; }
}

public sealed record CreateServerRequestDto(
    Guid TenantId,
    string DisplayName,
    string ExternalServerId);

public sealed record UpdateServerRequestDto(
    bool? Active,
    string? DisplayName = null,
    string? AldaDexWebsiteSlug = null,
    string? AldaDexWebServerId = null);
