/*
 * Immutable ticket category record tied to a guild; Description, Emoji and DiscordRoleId are
 * declared nullable, while DefaultPriority is required text.
 */
namespace Alvefen.Contracts;

public sealed record TicketCategoryDto(
    Guid Id,
    string GuildId,
    string Name,
    string? Description,
    string? Emoji,
    bool Enabled,
    int SortOrder,
    string? DiscordRoleId,
    string DefaultPriority);
