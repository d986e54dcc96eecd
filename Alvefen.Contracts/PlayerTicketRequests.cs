/*
 * Request shapes for creating and replying to player tickets, and results carrying success, ticket
 * id or unread count.
 */
namespace Alvefen.Contracts;

public sealed record PlayerTicketCreateRequest(string? CategoryId, string? Subject, string? Body);

public sealed record PlayerTicketReplyRequest(string? Body);

public sealed record PlayerTicketActionResultDto(bool Ok, string? TicketId);

public sealed record PlayerTicketUnreadDto(int UnreadCount);
