/*
 * Immutable records for System.Text.Json serialization: one carries the text, color, images,
 * fields and buttons of a Discord embed, and the other pairs such an embed, as defaults, with a
 * content key and its editing metadata.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Only the five Pl properties are dropped from written JSON when null; every other property,
/// including the En ones, follows the serializer's own null handling.
/// </summary>
public sealed record DiscordEmbedContent(
    string? Title,
    string? Description,
    string? Author,
    string? Footer,
    int? Color,
    string? ThumbnailUrl,
    string? ImageUrl,
    IReadOnlyList<DiscordFieldContent> Fields,
    IReadOnlyList<DiscordButtonContent> Buttons,
    string? TitleEn = null,
    string? DescriptionEn = null,
    string? AuthorEn = null,
    string? FooterEn = null,
    string? Shared = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TitlePl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DescriptionPl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AuthorPl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FooterPl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SharedPl = null);

/// <summary>
/// AllowImage and AllowFields are true unless a caller passes false.
/// </summary>
public sealed record DiscordContentDefinitionInfo(
    string Key,
    string Group,
    string Label,
    string Description,
    DiscordEmbedContent Defaults,
    IReadOnlyList<DiscordButtonDefinition> ButtonDefinitions,
    IReadOnlyList<string> Placeholders,
    IReadOnlyDictionary<string, string> PreviewValues,
    bool AllowImage = true,
    bool AllowFields = true);
