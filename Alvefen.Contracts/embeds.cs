/*
 * Immutable records describe an embed message: text parts, optional color, images, a timestamp
 * flag, name/value fields and link buttons.
 */
namespace Alvefen.Contracts;

public sealed record CustomerEmbedField(
    string Name,
    string Value,
    bool Inline = false);

public sealed record CustomerEmbedButton(
    string Label,
    string Url,
    string? Emoji = null);

public sealed record CustomerEmbedContent(
    string? Author = null,
    string? Title = null,
    string? TitleUrl = null,
    string? Description = null,
    int? Color = null,
    IReadOnlyList<CustomerEmbedField>? Fields = null,
    string? Footer = null,
    string? ThumbnailUrl = null,
    string? ImageUrl = null,
    bool Timestamp = false,
    IReadOnlyList<CustomerEmbedButton>? Buttons = null)
{
    /// <summary>
    /// Null Fields becomes an empty array, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<CustomerEmbedField> FieldList => Fields ?? Array.Empty<CustomerEmbedField>();

    /// <summary>
    /// Same null-to-empty rule as FieldList, applied to Buttons.
    /// </summary>
    public IReadOnlyList<CustomerEmbedButton> ButtonList => Buttons ?? Array.Empty<CustomerEmbedButton>();
}
