using System.Text.Json;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.SkinCodes;
using Xunit;

namespace Alvefen.Tests.Overlay.Skins;

public class SkinCodeTests
{
    static readonly string[] Palette = ["bodyColor", "markingsColor", "flankColor", "underbellyColor", "detailColor",
        "maleDisplayColor", "eyesColor", "teethColor", "mouthColor", "clawsColor"];

    static Dictionary<string, string> Colors(params string[] hex) =>
        Palette.Select((k, i) => (k, hex.Length > i ? hex[i] : $"#{i * 20 + 10:X2}4080")).ToDictionary(p => p.k, p => p.Item2);

    static string Lin(string hex) => JsonSerializer.Serialize(SkinColorCodec.HexToLinear(hex));

    [Fact]
    public void Exported_code_imports_back_to_the_same_skin()
    {
        var colors = Colors("#C08F78", "#000000", "#FFFFFF");
        Assert.Null(SkinCodeExporter.ValidationError("Tyrannosaurus", true, colors, 3, 2, 1));

        var code = SkinCodeExporter.ToAldaDexJson("Tyrannosaurus", true, colors, 3, 2, 1);
        Assert.Contains("\"class\": \"BP_Tyrannosaurus_C\"", code);
        var result = SkinCodeImporter.Parse(code);

        Assert.True(result.Ok, result.ErrorKey);
        var skin = result.Skin!;
        Assert.Equal(("AldaDex", "Tyrannosaurus", (bool?)true, (int?)3, (int?)2, (int?)1),
            (skin.Format, skin.Species, skin.Female, skin.Variation, skin.Pattern, skin.Theme));
        Assert.False(skin.IsPartial);
        foreach (var key in Palette.Where(k => k != "markingsColor"))
            Assert.Equal(colors[key], skin.Colors[key]);
        // Pure black would load invisible in game: it leaves as near-black.
        Assert.Equal("#010101", skin.Colors["markingsColor"]);
    }

    [Fact]
    public void Export_validation_names_what_is_missing()
    {
        var full = Colors();
        Assert.Equal("Skin_ExportNoSpecies", SkinCodeExporter.ValidationError("Tyranno saurus", true, full, 0, 0, 0));
        Assert.Equal("Skin_ExportNoSpecies", SkinCodeExporter.ValidationError("Rex", null, full, 0, 0, 0));
        Assert.Equal("Skin_ExportIncomplete", SkinCodeExporter.ValidationError("Rex", false, full, 0, -1, 0));
        var broken = new Dictionary<string, string>(full) { ["clawsColor"] = "#12345" };
        Assert.Equal("Skin_ExportIncomplete", SkinCodeExporter.ValidationError("Rex", false, broken, 0, 0, 0));
        full.Remove("eyesColor");
        Assert.Equal("Skin_ExportIncomplete", SkinCodeExporter.ValidationError("Rex", false, full, 0, 0, 0));
    }

    [Fact]
    public void Every_srgb_byte_survives_the_linear_round_trip()
    {
        for (var b = 0; b <= 255; b++)
            Assert.Equal(b, SkinColorCodec.LinearToSrgbByte(Math.Round(SkinColorCodec.SrgbByteToLinear(b), 6)));
        Assert.Equal(0, SkinColorCodec.LinearToSrgbByte(-0.3));
        Assert.Equal(255, SkinColorCodec.LinearToSrgbByte(1.7));
        Assert.Throws<ArgumentException>(() => SkinColorCodec.HexToLinear("red"));
    }

    [Fact]
    public void Linear_arrays_outside_the_rgba_shape_are_refused()
    {
        static string? Hex(string json) => SkinColorCodec.HexFromLinearArray(JsonDocument.Parse(json).RootElement);

        Assert.Equal("#FF0080", Hex("[1, 0, 0.215861, 0.2]"));
        Assert.Null(Hex("{\"r\":1}"));
        Assert.Null(Hex("[1, 1]"));
        Assert.Null(Hex("[1, 1.01, 1]"));
    }

    [Theory]
    [InlineData(null, "Skin_CodeEmpty")]
    [InlineData("{\"class\": ", "Skin_CodeInvalid")]
    [InlineData("{\"a\":{\"b\":{\"c\":{\"d\":{\"e\":{\"f\":{}}}}}}}", "Skin_CodeInvalid")]
    [InlineData("[1, 2]", "Skin_CodeUnsupported")]
    [InlineData("{\"hello\": 1}", "Skin_CodeUnsupported")]
    [InlineData("just some text", "Skin_CodeUnsupported")]
    public void Importer_rejects_input_with_the_matching_error_key(string? input, string key)
    {
        var result = SkinCodeImporter.Parse(input);
        Assert.False(result.Ok);
        Assert.Equal(key, result.ErrorKey);
    }

    [Fact]
    public void Importer_refuses_codes_over_the_size_limit()
    {
        var code = "{\"palette\":{\"body\":\"#aabbcc\"},\"pad\":\"" + new string('x', SkinCodeImporter.MaxLength) + "\"}";
        Assert.Equal("Skin_CodeTooLarge", SkinCodeImporter.Parse(code).ErrorKey);
    }

    [Fact]
    public void Ingame_json_needs_its_strict_regions_and_indices()
    {
        string Code(string extra, params string[] skip) =>
            "{\"class\":\"BP_Stegosaurus_C\"" + extra + string.Concat(
                new[] { "body", "markings", "flank", "underbelly", "detail1", "eyes", "male_display" }
                    .Where(r => !skip.Contains(r)).Select(r => $",\"{r}\":{Lin("#336699")}")) + "}";

        var ok = SkinCodeImporter.Parse(Code(",\"variation\":2.9,\"pattern\":1"));
        Assert.True(ok.Ok);
        Assert.Equal((2, 1, 0), (ok.Skin!.Variation, ok.Skin.Pattern, ok.Skin.Theme));
        Assert.Null(ok.Skin.Female);
        Assert.True(ok.Skin.IsPartial); // teeth, mouth, claws are optional
        Assert.Equal(7, ok.Skin.Colors.Count);

        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code(",\"variation\":1,\"pattern\":1", "eyes")).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code(",\"pattern\":1")).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code(",\"variation\":1,\"pattern\":1,\"theme\":\"2\"")).ErrorKey);
        Assert.Equal("Skin_CodeInvalid",
            SkinCodeImporter.Parse(Code(",\"variation\":1,\"pattern\":1").Replace("BP_Stegosaurus_C", "BP_Ste go_C")).ErrorKey);
    }

    [Fact]
    public void Website_palette_json_maps_palette_keys_to_editor_regions()
    {
        var result = SkinCodeImporter.Parse(
            "{\"species\":\"Triceratops\",\"sex\":\"male\",\"pattern\":4,\"palette\":{\"body\":\"#a1b2c3\",\"display\":\"112233\",\"detail\":\"#445566\",\"glow\":\"whatever\"}}");

        Assert.True(result.Ok);
        var skin = result.Skin!;
        Assert.Equal(("AldaDex", "Triceratops", (bool?)false, (int?)null, (int?)4), (skin.Format, skin.Species, skin.Female, skin.Variation, skin.Pattern));
        Assert.Equal(new Dictionary<string, string> { ["bodyColor"] = "#A1B2C3", ["maleDisplayColor"] = "#112233", ["detailColor"] = "#445566" },
            skin.Colors.OrderBy(c => c.Key).ToDictionary());

        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("{\"palette\":{\"body\":\"#a1b2\"}}").ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("{\"palette\":{\"glow\":\"#a1b2c3\"}}").ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("{\"species\":\"T-Rex\",\"palette\":{\"body\":\"#a1b2c3\"}}").ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("{\"theme\":10001,\"palette\":{\"body\":\"#a1b2c3\"}}").ErrorKey);
    }

    [Fact]
    public void Nyors_code_reads_colors_in_its_own_order_and_scales_the_variation()
    {
        string Code(string head, int count) =>
            "{" + head + ",\"c\":[" + string.Join(",", Enumerable.Range(0, count).Select(i => Lin($"#{i * 10 + 5:X2}0000"))) + "]}";

        var result = SkinCodeImporter.Parse(Code("\"v\":1,\"var\":0.5,\"p\":3,\"g\":0", 12));
        Assert.True(result.Ok);
        var skin = result.Skin!;
        Assert.Equal(("Nyors Overlay", (string?)null, (bool?)true, (int?)8, (int?)3, (int?)null),
            (skin.Format, (string?)skin.Species, skin.Female, skin.Variation, skin.Pattern, skin.Theme));
        Assert.Equal("#050000", skin.Colors["maleDisplayColor"]);
        Assert.Equal("#190000", skin.Colors["bodyColor"]);
        Assert.Equal("#5F0000", skin.Colors["clawsColor"]);
        Assert.Equal(10, skin.Colors.Count);

        var male = SkinCodeImporter.Parse(Code("\"var\":40,\"g\":1", 10)).Skin!;
        Assert.Equal(((int?)15, (bool?)false), (male.Variation, male.Female));
        Assert.Null(SkinCodeImporter.Parse(Code("\"var\":7,\"g\":5", 10)).Skin!.Female);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code("\"v\":2", 10)).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code("\"v\":1", 9)).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code("\"v\":1,\"p\":65", 10)).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse(Code("\"v\":1,\"var\":-1", 10)).ErrorKey);
    }

    [Fact]
    public void Game_code_splits_digits_and_tokens_into_pattern_variation_theme_and_colors()
    {
        const string tail = "A11111FFB22222FFC33333FFD44444FFE55555FF";
        var result = SkinCodeImporter.Parse("Herrerasaurus1203" + "AA0000FF" + "BB0000FF" + "CC0000FF" + tail.ToLowerInvariant());

        Assert.True(result.Ok);
        var skin = result.Skin!;
        Assert.Equal(("The Isle (Ingame-Code)", "Herrerasaurus", (int?)12, (int?)16, (int?)3),
            (skin.Format, skin.Species, skin.Pattern, skin.Variation, skin.Theme));
        // The third leading token has no place in the layout.
        Assert.Equal("bodyColor=#B22222 clawsColor=#AA0000 flankColor=#C33333 maleDisplayColor=#E55555 markingsColor=#D44444 mouthColor=#BB0000 underbellyColor=#A11111",
            string.Join(" ", skin.Colors.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => $"{c.Key}={c.Value}")));

        Assert.Equal(2, SkinCodeImporter.Parse("Stegosaurus725" + tail).Skin!.Variation);
        Assert.Equal(8, SkinCodeImporter.Parse("Stegosaurus795" + tail).Skin!.Variation);
        Assert.Equal(5, SkinCodeImporter.Parse("Stegosaurus795" + tail).Skin!.Colors.Count);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("Stegosaurus105" + tail[..32]).ErrorKey);
        Assert.Equal("Skin_CodeInvalid", SkinCodeImporter.Parse("Stegosaurus105" + string.Concat(Enumerable.Repeat("ABCDEF01", 17))).ErrorKey);
        Assert.Equal("Skin_CodeUnsupported", SkinCodeImporter.Parse("Stegosaurus05" + tail).ErrorKey);
    }
}
