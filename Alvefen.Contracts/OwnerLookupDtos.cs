/*
 * Records that nest to describe one Discord ID's linked user, that user's tenant memberships and
 * invites.
 */
namespace Alvefen.Contracts;

public sealed record OwnerDiscordLookupUserDto(
    Guid UserId,
    string SteamId64,
    string DisplayName,
    string DiscordDisplayName,
    bool Verified,
    DateTimeOffset? LinkedAt);

public sealed record OwnerDiscordLookupMembershipDto(
    Guid MembershipId,
    Guid TenantId,
    string TenantName,
    CustomerRole Role,
    bool Active);

/// <summary>
/// Root record, keyed by the Discord ID, joining the user with membership and invite lists.
/// </summary>
public sealed record OwnerDiscordLookupDto(
    string DiscordId,
    OwnerDiscordLookupUserDto User,
    IReadOnlyList<OwnerDiscordLookupMembershipDto> Memberships,
    IReadOnlyList<OwnerDiscordInviteDto> Invites);
