/*
 * Immutable records exchanged for linking a Discord user, per guild, to an account whose Steam
 * name is reported: status, challenge URL, and code redemption.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Duplicate defaults to false, so results built without it report no duplicate.
/// </summary>
public sealed record HubResultDto(bool Ok, string Code, string Message, bool Duplicate = false);

public sealed record HubLinkStatusDto(bool Linked, DateTimeOffset? LinkedAt, string? SteamName);

public sealed record HubLinkChallengeRequest(ulong GuildId, string DiscordUserId, string DiscordDisplayName);

public sealed record HubLinkChallengeDto(bool AlreadyLinked, string Url, DateTimeOffset? ExpiresAt);

public sealed record HubLinkRedeemRequest(
    ulong GuildId,
    string DiscordUserId,
    string DiscordDisplayName,
    string Code,
    string InteractionId);
