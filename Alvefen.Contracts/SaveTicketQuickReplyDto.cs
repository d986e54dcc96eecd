/*
 * Input for saving a quick reply, without an id or timestamps; CategoryId may be null.
 */
namespace Alvefen.Contracts;

public sealed record SaveTicketQuickReplyDto(
    string Title,
    string Content,
    bool Enabled,
    int SortOrder,
    Guid? CategoryId);
