using System.Text.Json;

namespace Alvefen.Overlay.Services.SkinCodes;

/// <summary>One skin code format: detects its own input and parses it.
/// <c>json</c> is the parsed root object when the input is JSON, else null.</summary>
public interface ISkinCodeParser
{
    string Format { get; }

    bool Detect(string trimmed, JsonElement? json);

    ImportedSkin? Parse(string trimmed, JsonElement? json);
}
