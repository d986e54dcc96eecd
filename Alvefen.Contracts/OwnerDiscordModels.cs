/*
 * Declares immutable record types that carry Discord status, channel and publication data as plain
 * values with value equality; they hold no logic.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Version and the guild fields are nullable, so consumers must handle their absence while the
/// counts stay required.
/// </summary>
public sealed record OwnerDiscordStatusDto(
    bool Configured,
    bool GatewayConnected,
    int LatencyMs,
    string? Version,
    string? GuildId,
    string? GuildName,
    int? MemberCount,
    int RegisteredCommandCount,
    int OpenTickets,
    int UnclaimedTickets,
    int ClaimedTickets);

public sealed record OwnerDiscordChannelDto(
    string Key,
    string CategoryName,
    string ChannelName,
    bool Exists);

/// <summary>
/// CreatedAt is always set, but PublishedAt is nullable.
/// </summary>
public sealed record OwnerDiscordPublicationSummaryDto(
    Guid Id,
    string Type,
    string Title,
    string Version,
    string ChannelKey,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PublishedAt,
    string CreatedBy);

public sealed record OwnerDiscordPublicationFieldDto(
    string Name,
    string Value);
