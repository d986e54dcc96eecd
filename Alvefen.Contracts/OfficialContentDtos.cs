/*
 * Records describe official Discord embed content: an admin item holding draft, effective and
 * published versions with audit fields, and per-guild lists for the bot.
 */
namespace Alvefen.Contracts;

public sealed record OfficialDiscordContentItemDto(
    DiscordContentDefinitionInfo Definition,
    DiscordEmbedContent? Draft,
    DiscordEmbedContent? DraftEffective,
    DiscordEmbedContent? PublishedEffective,
    string Status,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy,
    DateTimeOffset? PublishedAt,
    string? PublishedBy);

/// <summary>
/// Content is required here, unlike the admin item's nullable versions.
/// </summary>
public sealed record BotOfficialContentDto(
    string ContentKey,
    DiscordEmbedContent Content,
    string Stamp);

public sealed record BotOfficialContentListDto(
    string GuildId,
    IReadOnlyList<BotOfficialContentDto> Items);
