using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.SkinCodes;

/// <summary>sRGB byte &lt;-> linear conversions for Community Skin Code colors.</summary>
public static class SkinColorCodec
{
    /// <summary>
    /// Standard sRGB decode. Byte 128 gives 0.50196, and ((0.50196 + 0.055) / 1.055)^2.4 ≈ 0.2159
    /// linear.
    /// </summary>
    public static double SrgbByteToLinear(int b)
    {
        var c = Math.Clamp(b / 255.0, 0, 1);
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Inverse of SrgbByteToLinear. Out-of-range input is clamped first, and 0.2159 rounds back to
    /// 128.
    /// </summary>
    public static int LinearToSrgbByte(double v)
    {
        var c = Math.Clamp(v, 0, 1);
        var s = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
        return (int)Math.Round(255 * s, MidpointRounding.AwayFromZero);
    }

    /// <summary>Linear 0..1 channels to a "#RRGGBB" string (sRGB display value).</summary>
    public static string LinearToHex(double r, double g, double b)
        => SkinEditorModel.ToHex(LinearToSrgbByte(r), LinearToSrgbByte(g), LinearToSrgbByte(b));

    /// <summary>"#RRGGBB" to an rgba([r,g,b(,a)]) array in linear space with a fully-opaque alpha.</summary>
    public static double[] HexToLinear(string hex)
    {
        // Callers are expected to validate first. SkinCodeExporter.ValidationError checks every
        // color with the same TryParseHex.
        if (!SkinEditorModel.TryParseHex(hex, out var r, out var g, out var b))
        {
            throw new ArgumentException("Invalid color.", nameof(hex));
        }
        // A brand-new skin defaults to black, which loads as INVISIBLE in-game — use near-black
        // instead so an exported skin is always visible, while still looking visually black.
        if (r == 0 && g == 0 && b == 0)
        {
            // Byte 1 becomes 1/255/12.92 ≈ 0.000304 linear. Re-importing that value gives #010101,
            // not #000000.
            r = g = b = 1;
        }
        return
        [
            Math.Round(SrgbByteToLinear(r), 6),
            Math.Round(SrgbByteToLinear(g), 6),
            Math.Round(SrgbByteToLinear(b), 6),
            1.0,
        ];
    }

    /// <summary>Parse one in-game rgba array (linear) to an sRGB "#RRGGBB"; the alpha is dropped.</summary>
    public static string? HexFromLinearArray(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var len = value.GetArrayLength();
        // Three or four elements are allowed, so the alpha is optional.
        if (len is < 3 or > 4)
        {
            return null;
        }

        var c = new double[3];
        var i = 0;
        foreach (var item in value.EnumerateArray())
        {
            // The alpha, when present, must also be a finite number in 0..1, even though it is
            // discarded.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out var d) || !double.IsFinite(d) || d < 0 || d > 1)
            {
                return null;
            }
            if (i < 3)
            {
                c[i] = d;
            }
            i++;
        }

        return LinearToHex(c[0], c[1], c[2]);
    }
}

/// <summary>
/// Palette color key to in-game region name mapping. The region names are NOT guessable
/// from the stored palette key.
/// </summary>
public static class SkinRegionNames
{
    /// <summary>
    /// Color is the editor's palette key, Region is the in-game JSON property, and Key is the
    /// website palette key. Color order here is the export and strict-import order.
    /// </summary>
    public static readonly IReadOnlyList<(string Color, string Region, string Key)> Map =
    [
        ("bodyColor", "body", "body"),
        ("markingsColor", "markings", "markings"),
        ("flankColor", "flank", "flank"),
        ("underbellyColor", "underbelly", "underbelly"),
        ("detailColor", "detail1", "detail"),
        ("maleDisplayColor", "male_display", "display"),
        ("eyesColor", "eyes", "eyes"),
        ("teethColor", "teeth", "teeth"),
        ("mouthColor", "mouth", "mouth"),
        ("clawsColor", "claws", "claws"),
    ];

    /// <summary>
    /// Maps a website key such as "detail" to the editor key "detailColor". With no match,
    /// FirstOrDefault yields the default tuple, whose Color is null.
    /// </summary>
    public static string? RegionForPalette(string key) =>
        Map.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.Ordinal)).Color;
}

internal static class SkinJson
{
    /// <summary>Reads an optional non-negative JSON number up to <paramref name="max"/>; absent is allowed.</summary>
    public static bool TryInt(JsonElement obj, string name, out int? value, int max = 10_000)
    {
        value = null;
        if (!obj.TryGetProperty(name, out var p))
        {
            return true; // absent is allowed (defaults applied by caller)
        }
        // The max is inclusive. Fractions are floored afterward, so 3.9 reads as 3.
        if (p.ValueKind != JsonValueKind.Number || !p.TryGetDouble(out var d) || !double.IsFinite(d) || d < 0 || d > max)
        {
            return false;
        }
        value = (int)Math.Floor(d);
        return true;
    }

    /// <summary>
    /// One to forty ASCII letters or digits. Underscores fail, so "BP_"/"_C" wrappers must be
    /// stripped before this check.
    /// </summary>
    public static bool IsSpeciesName(string? s) => s is { Length: > 0 and <= 40 } && s.All(char.IsAsciiLetterOrDigit);
}

/// <summary>In-game full skin JSON ("class" form) — parsed with a strict region map.</summary>
public sealed class AldaDexExportJsonParser : ISkinCodeParser
{
    /// <summary>Every region the strict (in-game) form requires.</summary>
    private static readonly string[] Required =
        ["body", "markings", "flank", "underbelly", "detail1", "eyes", "male_display"];

    public string Format => "AldaDex";

    /// <summary>
    /// Requiring "body" as well as "class" leaves class-only objects to the other detectors. None
    /// of those accept them, though, so they end as unsupported.
    /// </summary>
    public bool Detect(string trimmed, JsonElement? json) =>
        json is { } j && j.TryGetProperty("class", out _) && j.TryGetProperty("body", out _);

    public ImportedSkin? Parse(string trimmed, JsonElement? json)
    {
        var root = json!.Value;
        if (!root.TryGetProperty("class", out var cls) || cls.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // Strips an "ABP_" or "BP_" prefix and a "_C" suffix. "BP_Omniraptor_C" becomes
        // "Omniraptor".
        var species = Regex.Replace(cls.GetString() ?? string.Empty, "^A?BP_|_C$", string.Empty);
        if (!SkinJson.IsSpeciesName(species))
        {
            return null;
        }
        // Variation and pattern must be present. Theme may be absent and defaults to 0 below.
        if (!root.TryGetProperty("variation", out _) || !root.TryGetProperty("pattern", out _))
        {
            return null; // genuinely incomplete
        }
        if (!SkinJson.TryInt(root, "variation", out var v, 10_000)
            || !SkinJson.TryInt(root, "pattern", out var p, 10_000)
            || !SkinJson.TryInt(root, "theme", out var t, 10_000))
        {
            return null;
        }

        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (color, region, _) in SkinRegionNames.Map)
        {
            // Teeth, mouth and claws are not in Required. When absent they are simply left out of
            // colors.
            if (!root.TryGetProperty(region, out var arr))
            {
                if (Required.Contains(region))
                {
                    return null;
                }
                continue;
            }
            var hex = SkinColorCodec.HexFromLinearArray(arr);
            if (hex is null)
            {
                return null;
            }
            colors[color] = hex;
        }

        // Sex is null when "female" is missing or not a JSON boolean.
        bool? female = root.TryGetProperty("female", out var fe) && fe.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? fe.GetBoolean()
            : null;

        return new ImportedSkin(Format, species, female, v, p, t ?? 0, colors);
    }
}

/// <summary>AldaDex website palette JSON (object of CSS/rgba colors, keyed by palette key).</summary>
public sealed class AldaDexWebsiteJsonParser : ISkinCodeParser
{
    public string Format => "AldaDex";

    // No leading "{": the caller (SkinCodeImporter) already strips leading/trailing whitespace
    // before dispatching, so the input is known to start with '{' by the time we are here.
    public bool Detect(string trimmed, JsonElement? json) =>
        json is { } j && j.TryGetProperty("palette", out _) && !j.TryGetProperty("class", out _);

    public ImportedSkin? Parse(string trimmed, JsonElement? json)
    {
        var root = json!.Value;
        if (!root.TryGetProperty("palette", out var palette) || palette.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? species = null;
        if (root.TryGetProperty("species", out var sp))
        {
            if (sp.ValueKind != JsonValueKind.String || !SkinJson.IsSpeciesName(sp.GetString()))
            {
                return null;
            }
            species = sp.GetString();
        }

        // Only the exact lowercase strings "female" and "male" are recognized.
        bool? female = root.TryGetProperty("sex", out var sx) && sx.ValueKind == JsonValueKind.String
            ? sx.GetString() switch
            {
                "female" => true,
                "male" => false,
                _ => null,
            }
            : null;

        // Numerics are optional here but parse strictly when present.
        if (!SkinJson.TryInt(root, "variation", out var v, 10_000)
            || !SkinJson.TryInt(root, "pattern", out var p, 10_000)
            || !SkinJson.TryInt(root, "theme", out var t, 10_000))
        {
            return null;
        }

        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in palette.EnumerateObject())
        {
            // Unknown keys are skipped before their value is checked, so a malformed cosmetic
            // color cannot fail the import.
            var key = SkinRegionNames.RegionForPalette(prop.Name);
            if (key is null)
            {
                continue; // unknown (cosmetic) color keys are ignored, not fatal
            }
            if (prop.Value.ValueKind != JsonValueKind.String || !SkinEditorModel.TryNormalizeHex(prop.Value.GetString(), out var n))
            {
                return null;
            }
            colors[key] = n!;
        }
        // At least one known color is required. Any others the palette lacks stay absent.
        if (colors.Count == 0)
        {
            return null;
        }

        // Species, sex and all three numbers may each be null here.
        return new ImportedSkin(Format, species, female, v, p, t, colors);
    }
}

/// <summary>
/// "Nyors Overlay" save code — species-less by design. Holds an array of linear rgba colors
/// in <see cref="ColorOrder"/>, an optional pattern, an optional variation (0-15, or 0..1 scaled
/// to 0-15) and an optional gender code.
/// </summary>
public sealed class NyorsSkinCodeParser : ISkinCodeParser
{
    /// <summary>
    /// Position i of the "c" array is stored under ColorOrder[i]. This differs from
    /// SkinRegionNames.Map order.
    /// </summary>
    public static readonly IReadOnlyList<string> ColorOrder =
    [
        "maleDisplayColor", "markingsColor", "bodyColor", "flankColor", "underbellyColor",
        "detailColor", "eyesColor", "teethColor", "mouthColor", "clawsColor",
    ];

    public string Format => "Nyors Overlay";

    public bool Detect(string trimmed, JsonElement? json) =>
        json is { } j && j.TryGetProperty("c", out _) && (j.TryGetProperty("v", out _) || j.TryGetProperty("var", out _));

    public ImportedSkin? Parse(string trimmed, JsonElement? json)
    {
        var root = json!.Value;
        // "v" is optional, but when present it must be the integer 1.
        if (root.TryGetProperty("v", out var version)
            && (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var ver) || ver != 1))
        {
            return null;
        }
        if (!root.TryGetProperty("c", out var colorsElement) || colorsElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var colorCount = colorsElement.GetArrayLength();
        // The array needs 10 to 32 entries. Entries past the tenth are never validated.
        if (colorCount < ColorOrder.Count || colorCount > 32)
        {
            return null;
        }

        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var color in colorsElement.EnumerateArray())
        {
            if (index >= ColorOrder.Count)
            {
                break; // extra colors are dropped
            }
            var hex = SkinColorCodec.HexFromLinearArray(color);
            if (hex is null)
            {
                return null;
            }
            colors[ColorOrder[index++]] = hex;
        }

        // Pattern/Variation are optional on the wire.
        if (!SkinJson.TryInt(root, "p", out var pattern, 64))
        {
            return null;
        }
        int? variation = null;
        if (root.TryGetProperty("var", out var varRaw))
        {
            // range is 0-15; a fraction up to 1 is scaled to that range and rounded
            if (varRaw.ValueKind != JsonValueKind.Number || !varRaw.TryGetDouble(out var d) || !double.IsFinite(d) || d < 0)
            {
                return null;
            }
            // 0.5 gives 7.5, which rounds to 8. Exactly 1 counts as a fraction and gives 15.
            // Values above 15, such as 20, clamp to 15.
            variation = (int)Math.Clamp(Math.Round(d <= 1 ? d * 15 : d, MidpointRounding.AwayFromZero), 0, 15);
        }
        // Gender code: 0 = female, 1 = male, anything else unknown.
        bool? female = root.TryGetProperty("g", out var gender)
            && gender.ValueKind == JsonValueKind.Number
            && gender.TryGetInt32(out var genderCode)
            ? genderCode switch
            {
                0 => true,
                1 => false,
                _ => null,
            }
            : null;

        // This format never carries species or theme.
        return new ImportedSkin(Format, null, female, variation, pattern, null, colors);
    }
}

/// <summary>
/// The Isle's own in-game code: class name + a digit run + 5-16 eight-hex-digit tokens in
/// R,G,B,A byte order. The digit run ends in the variation digit (0 -> 16, 1 -> 8, 2 -> 2) and
/// the theme digit; the digits before them are the pattern. The last five tokens are the tail
/// colors: underbellyColor, bodyColor, flankColor, markingsColor, maleDisplayColor. Tokens before
/// the tail fill the per-species colors; tokens past the known layout are dropped.
/// </summary>
public sealed class GameSkinCodeParser : ISkinCodeParser
{
    /// <summary>Name + at least 3 digits + eight-hex-digit tokens; matching is time-bounded.</summary>
    private static readonly Regex Shape = new(
        "^([A-Za-z]+?)(\\d{3,}?)((?:[0-9A-Fa-f]{8})+)$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    /// <summary>Variation-digit 0/1/2 -> 16/8/2.</summary>
    private static readonly int[] VariationByIndex = [16, 8, 2];

    /// <summary>The five tail colors, in code order, as the editor's palette keys.</summary>
    private static readonly string[] Tail =
        ["underbellyColor", "bodyColor", "flankColor", "markingsColor", "maleDisplayColor"];

    /// <summary>Per-species colors carried by the tokens before the tail.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> Extras =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Beipiaosaurus"] = ["detailColor"],
            ["Carnotaurus"] = ["teethColor"],
            ["Herrerasaurus"] = ["clawsColor", "mouthColor"],
            ["Omniraptor"] = ["clawsColor", "mouthColor"],
        };

    public string Format => "The Isle (Ingame-Code)";

    /// <summary>
    /// json is null only when the input did not start with '{' or '['. The 1024 cap bounds the
    /// regex input.
    /// </summary>
    public bool Detect(string trimmed, JsonElement? json) => json is null && trimmed.Length <= 1024 && Shape.IsMatch(trimmed);

    public ImportedSkin? Parse(string trimmed, JsonElement? json)
    {
        Match m;
        try
        {
            m = Shape.Match(trimmed);
        }
        // A timed-out match is treated as an invalid code.
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
        if (!m.Success)
        {
            return null;
        }
        var species = m.Groups[1].Value;
        var digits = m.Groups[2].Value;
        var tokens = m.Groups[3].Value.ToUpperInvariant();
        var hex = tokens;
        var p = digits;
        var name = species;
        var all = Enumerable.Range(0, hex.Length / 8).Select(i => hex.Substring(i * 8, 8)).ToList();
        // The regex guarantees a multiple of 8 characters. Five to sixteen tokens are accepted.
        if (all.Count < Tail.Length || all.Count > 16)
        {
            return null; // needs every tail color; at most 16 tokens
        }
        var digitsText = p;
        // For digits "1234", pattern is 12. Because the result is discarded, a run too long for
        // int leaves pattern at 0.
        _ = int.TryParse(digitsText[..^2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pattern);
        var bits = p[^2] - '0';
        // Digit 0/1/2 maps to 16/8/2, and any other digit falls back to 8.
        var variation = bits is >= 0 and < 3 ? VariationByIndex[bits] : 8;
        // Theme is always a single digit, 0-9.
        var theme = p[^1] - '0';

        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tail = all.Skip(all.Count - Tail.Length).ToList();
        for (var i = 0; i < Tail.Length; i++)
        {
            // Only the first six hex characters (RRGGBB) are kept, so the alpha byte is dropped.
            colors[Tail[i]] = "#" + tail[i][..6];
        }
        // The lookup is case-sensitive. An unlisted species gets only the tail colors, and leading
        // tokens beyond its extras are ignored.
        var extras = Extras.GetValueOrDefault(name) ?? [];
        var leading = all.Take(all.Count - Tail.Length).ToList();
        for (var i = 0; i < leading.Count && i < extras.Length; i++)
        {
            colors[extras[i]] = "#" + leading[i][..6];
        }

        // This format carries no sex.
        return new ImportedSkin(Format, name, null, variation, pattern, theme, colors);
    }
}
