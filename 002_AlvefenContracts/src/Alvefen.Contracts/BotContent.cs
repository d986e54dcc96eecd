namespace Alvefen.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    public sealed record BotContentCardDto(
        string Id,
        string Kind,
        string Category,
        string Icon,
        string Name,
        string Summary,
        string ChannelName,
        bool ChannelMissing,
        string ChannelNote,
        string Status,
        string StatusLabel,
        string StatusHint,
        bool Customized,
        bool Enabled,
        bool Published,
        DateTimeOffset? UpdatedAt,
        string UpdatedBy,
        string ContentKey,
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
