using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>A public legal page (privacy policy / imprint): the text the administrator saved
/// plus whether one exists. No secrets — these pages are public by nature.</summary>
/// <param name="Configured">False if nothing has been saved yet.</param>
/// <param name="Content">Raw HTML; empty when <see cref="Configured"/> is false.</param>
public sealed record PublicLegalContentDto(
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("content")] string Content);
