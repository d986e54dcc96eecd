/*
 * Holds a reply message and an optional request id that defaults to null when omitted.
 */
namespace Alvefen.Contracts;

public sealed record DiscordTicketReplyRequestDto(string Message, string? RequestId = null);
