/*
 * Immutable record pairing a button's id and kind with the text and style used to display it.
 */
namespace Alvefen.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

public sealed record DiscordButtonDefinition(
    string Id,
    DiscordButtonKind Kind,
    string Label,
    string Emoji,
    string Style,
    string Description);
