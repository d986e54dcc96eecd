using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Services.SkinCodes;

/// <summary>
/// Parses a pasted skin code into an <see cref="ImportedSkin"/> the editor can apply.
/// Formats are auto-detected (JSON used in-game vs. the mod's encoded string). Unknown =>
/// <see cref="SkinCodeResult"/> with a localized-friendly error key.
/// </summary>
public sealed record SkinCodeResult(ImportedSkin? Skin, string? ErrorKey)
{
    public bool Ok => Skin is not null;
}

public static class SkinCodeImporter
{
    /// <summary>Upper bound on the code string (decoded JSON is bounded too).</summary>
    public const int MaxLength = 16 * 1024;

    /// <summary>Depth guard for JSON codes.</summary>
    private const int MaxDepth = 6;

    public static readonly IReadOnlyList<ISkinCodeParser> Parsers =
    [
        new AldaDexExportJsonParser(),
        new AldaDexWebsiteJsonParser(),
        new NyorsSkinCodeParser(),
        new GameSkinCodeParser(),
    ];

    /// <summary>
    /// Exactly one of Skin or ErrorKey is set in the result.
    /// </summary>
    public static SkinCodeResult Parse(string? input)
    {
        var trimmed = (input ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return new SkinCodeResult(null, "Skin_CodeEmpty");
        }
        // The length is capped before any JSON or regex work, so that work stays bounded.
        if (trimmed.Length > MaxLength)
        {
            return new SkinCodeResult(null, "Skin_CodeTooLarge");
        }

        JsonElement? json = null;
        JsonDocument? document = null;
        try
        {
            // JSON is only the *optional* in-game form; the compact/legacy code never begins
            // with '{' or '[', so we never fail just for not being JSON.
            if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
            {
                try
                {
                    // Malformed JSON is reported as invalid right away. The input started with '{'
                    // or '[', so no non-JSON parser could accept it.
                    document = JsonDocument.Parse(trimmed, new JsonDocumentOptions
                    {
                        MaxDepth = MaxDepth,
                        AllowTrailingCommas = false,
                        CommentHandling = JsonCommentHandling.Disallow,
                    });
                }
                catch (JsonException)
                {
                    return new SkinCodeResult(null, "Skin_CodeInvalid");
                }

                json = document!.RootElement;
                // Every JSON parser reads properties off an object, so a top-level array is
                // rejected here.
                if (json.Value.ValueKind != JsonValueKind.Object)
                {
                    return new SkinCodeResult(null, "Skin_CodeUnsupported");
                }
            }

            // Order matters: the first parser whose Detect returns true decides. If its Parse
            // fails, the result is Skin_CodeInvalid and no later parser is tried.
            foreach (var parser in Parsers)
            {
                if (!parser.Detect(trimmed, json))
                {
                    continue;
                }

                var skin = parser.Parse(trimmed, json);
                return skin is null
                    ? new SkinCodeResult(null, "Skin_CodeInvalid")
                    : new SkinCodeResult(skin, null);
            }

            return new SkinCodeResult(null, "Skin_CodeUnsupported");
        }
        finally
        {
            // The JsonElement is only valid while the document is alive, so it must not be kept
            // after this call.
            document?.Dispose();
        }
    }
}
