/*
 * Records holding the text of Discord embed fields and buttons, with optional English and Polish
 * variants beside the default strings.
 */
namespace Alvefen.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

/// <summary>
/// Only the Pl variants carry an attribute that omits them from serialized JSON when null; the En
/// variants have no such rule.
/// </summary>
public sealed record DiscordFieldContent(
    string Name,
    string Value,
    bool Inline,
    string? NameEn = null,
    string? ValueEn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NamePl = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ValuePl = null);

/// <summary>
/// As with fields, LabelPl is dropped from JSON output when null, while LabelEn has no such rule.
/// </summary>
public sealed record DiscordButtonContent(
    string Id,
    string Label,
    string Emoji,
    string Style,
    string Url,
    string? LabelEn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LabelPl = null);
