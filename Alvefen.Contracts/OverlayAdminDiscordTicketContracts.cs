/*
 * Immutable request and response records for overlay admin Discord tickets, compared by value and
 * holding data only.
 */
namespace Alvefen.Contracts;

public sealed record OverlayAdminDiscordTicketOptionsDto(
    string State,
    string Message,
    string? PlayerSteamId,
    string? PlayerName,
    string? DiscordName,
    string LinkSource,
    IReadOnlyList<OverlayAdminDiscordCategoryDto> Categories,
    OverlayAdminDiscordOpenTicketDto? OpenTicket);

public sealed record OverlayAdminDiscordTicketCreateRequest(
    string PlayerSteamId,
    string CategoryKey,
    string Subject,
    string Message,
    bool AllowAdditional,
    string RequestId);

/// <summary>
/// GuildLinked is carried beside Tickets, so an empty list alone does not tell whether a guild is
/// linked.
/// </summary>
public sealed record OverlayAdminDiscordTicketListDto(
    bool GuildLinked,
    IReadOnlyList<OverlayAdminDiscordTicketDto> Tickets);

public sealed record OverlayAdminDiscordReplyRequest(
    string Body,
    string RequestId);

/// <summary>
/// Reason is nullable, so a close request may carry no text.
/// </summary>
public sealed record OverlayAdminDiscordCloseRequest(
    string? Reason);
