namespace Alvefen.Contracts;

/// <summary>Whether the player is online on one of their servers (null = not known).</summary>
public sealed record ServerPresenceDto(
    Guid ServerId,
    bool? IsOnline);

/// <summary>Answer of GET /api/v1/me/presence: the player's presence on each of their servers.</summary>
public sealed record MePresenceResponseDto(
    IReadOnlyList<ServerPresenceDto>? Servers);

/// <summary>One staff message to this player, as the overlay inbox lists it.</summary>
public sealed record PlayerOverlayMessageDto(
    string Id,
    string Body,
    bool Read,
    DateTimeOffset? CreatedAt);

/// <summary>Answer of GET /api/v1/me/messages; <see cref="LongPoll"/> = the server held the request open.</summary>
public sealed record PlayerOverlayMessagesDto(
    IReadOnlyList<PlayerOverlayMessageDto> Messages,
    bool LongPoll);

/// <summary>Body of the admin POST messages/notify: the players who were just sent a message.</summary>
public sealed record PlayerMessagesNotifyDto(
    IReadOnlyList<string> SteamIds);

/// <summary>Answer of the admin POST messages/notify.</summary>
public sealed record PlayerMessagesNotifyResultDto;

/// <summary>Body of the admin PUT voice-groups: the group size cap (null = platform maximum), invites, group voice.</summary>
public sealed record SetCustomerServerGroupSettingsRequestDto(
    int? MaxMembers,
    bool InvitesEnabled,
    bool GroupVoiceEnabled,
    bool SameSpeciesVoiceOnly);

/// <summary>Answer of GET /api/v1/me/servers: the servers the player belongs to.</summary>
public sealed record MeServersResponseDto(
    IReadOnlyList<ServerSummaryDto>? Servers);

/// <summary>Body of POST /api/v1/session/server: the server this session works on.</summary>
public sealed record SelectServerRequestDto(
    Guid ServerId);
