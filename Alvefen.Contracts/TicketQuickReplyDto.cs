/*
 * Quick reply as returned: the same fields as SaveTicketQuickReplyDto plus an Id and creation and
 * update timestamps.
 */
namespace Alvefen.Contracts;

public sealed record TicketQuickReplyDto(
    Guid Id,
    string Title,
    string Content,
    bool Enabled,
    int SortOrder,
    Guid? CategoryId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
