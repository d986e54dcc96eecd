/*
 * Defines immutable records for a guild's bot content, nested as overview, then categories, then
 * cards, so one overview value carries the whole tree.
 */
namespace Alvefen.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>
    /// UpdatedAt, EmbedId and Color are nullable, so a card may carry none of them; as a record,
    /// cards compare by value across every listed field.
    /// </summary>
    public sealed record BotContentCardDto(
        string Key,
        string Category,
        string CategoryGroup,
        string Icon,
        string Name,
        string Description,
        string Channel,
        bool ChannelMissing,
        string Note,
        string Status,
        string Headline,
        string Outcome,
        bool Locked,
        bool Enabled,
        bool Published,
        DateTimeOffset? UpdatedAt,
        string UpdatedBy,
        string SystemKey,
        Guid? EmbedId,
        int? Color);

    public sealed record BotContentCategoryDto(
        string Key,
        string Title,
        string Description,
        IReadOnlyList<BotContentCardDto> Cards);

    public sealed record BotContentOverviewDto(
        string GuildId,
        bool BotInGuild,
        bool Synced,
        IReadOnlyList<BotContentCategoryDto> Categories);
}
