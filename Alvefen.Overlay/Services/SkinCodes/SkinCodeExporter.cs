/*
 * Checks a skin's species, sex, numeric settings and colors, then writes them as indented JSON
 * with a class name built from the species and one linear rgba array per region. ValidationError
 * returns an error key or null, and ToAldaDexJson relies on that check passing, since it indexes
 * every mapped color and HexToLinear throws on bad hex.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.SkinCodes;

public static class SkinCodeExporter
{
    public static string? ValidationError(
        string? species,
        bool? female,
        IReadOnlyDictionary<string, string> colors,
        int? variation,
        int? pattern,
        int? theme)
    {
        if (!SkinJson.IsSpeciesName(species))
        {
            return "Skin_ExportNoSpecies";
        }
        if (female is null)
        {
            return "Skin_ExportNoSpecies";
        }
        if (variation is null or < 0 || pattern is null or < 0 || theme is null or < 0)
        {
            return "Skin_ExportIncomplete";
        }
        // Every mapped region needs a parseable color, including teeth, mouth and claws.
        if (SkinRegionNames.Map.Any(m => !colors.TryGetValue(m.Color, out var hex) || !SkinEditorModel.TryParseHex(hex, out _, out _, out _)))
        {
            return "Skin_ExportIncomplete";
        }
        return null;
    }

    public static string ToAldaDexJson(
        string species,
        bool female,
        IReadOnlyDictionary<string, string> colors,
        int variation,
        int pattern,
        int theme)
    {
        // Runs of non-alphanumeric characters are removed, so "T-Rex" becomes "BP_TRex_C".
        var document = new Dictionary<string, object?>
        {
            ["class"] = "BP_" + Regex.Replace(species, "[^a-zA-Z0-9]+", string.Empty) + "_C",
            ["female"] = female,
            ["variation"] = variation,
            ["pattern"] = pattern,
            ["theme"] = theme,
        };
        foreach (var (color, region, _) in SkinRegionNames.Map)
        {
            // Pure black "#000000" is written as byte value 1 per channel, not zero.
            document[region] = SkinColorCodec.HexToLinear(colors[color]);
        }

        return JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
    }
}
