/*
 * Immutable records carry Discord users and support tickets, with optional links to Alvefen
 * accounts; a ticket detail nests its summary and its message records.
 */
namespace Alvefen.Contracts;

/// <summary>
/// The Alvefen fields default to null, so a user with no linked account needs only the four Discord
/// values.
/// </summary>
public sealed record OwnerDiscordUserDto(
    string DiscordId,
    string Username,
    string DiscordDisplayName,
    string AvatarUrl,
    Guid? AlvefenUserId = null,
    string? AlvefenDisplayName = null,
    DateTimeOffset? AlvefenCreatedAt = null);

/// <summary>
/// Unless set, a message counts as a non-system "User" message.
/// </summary>
public sealed record OwnerDiscordTicketMessageDto(
    string AuthorId,
    string AuthorName,
    string Content,
    DateTimeOffset Timestamp,
    IReadOnlyList<string> AttachmentUrls,
    string? AuthorDisplayName = null,
    string? AvatarUrl = null,
    string AuthorType = "User",
    bool IsSystem = false,
    Guid? AlvefenUserId = null,
    string? AlvefenDisplayName = null);

/// <summary>
/// The three closing fields are nullable, so a detail can be built without close information.
/// </summary>
public sealed record OwnerDiscordTicketDetailDto(
    OwnerDiscordTicketSummaryDto Summary,
    string Description,
    string AlvefenVersion,
    string ServerName,
    DateTimeOffset? ClosedAt,
    string? ClosedByUserId,
    string? CloseReason,
    IReadOnlyList<OwnerDiscordTicketMessageDto> Messages);

public sealed record DiscordTicketActionResultDto(
    bool Success,
    string? Error);
