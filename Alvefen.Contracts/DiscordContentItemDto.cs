namespace Alvefen.Contracts;

/// <summary>
/// One entry of the customisable bot content: the catalog definition, the stored override
/// (null = catalog defaults) and the merged content the bot sends.
/// </summary>
public sealed record DiscordContentItemDto(
    DiscordContentDefinitionInfo Definition,
    DiscordEmbedContent? Override,
    DiscordEmbedContent Effective,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy);
