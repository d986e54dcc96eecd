using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services.PlayerWeb;
using Xunit;

namespace Alvefen.Tests.Overlay.Skins;

public class SkinPresetTests
{
    static readonly DateTimeOffset At = new(2026, 3, 4, 5, 6, 7, 890, TimeSpan.FromHours(2));

    static Dictionary<string, string> Colors() => new()
    {
        ["bodyColor"] = "#A1B2C3", ["markingsColor"] = "102030", ["flankColor"] = "#zzzzzz", ["clawsColor"] = "#0F0F0F",
    };

    static JsonObject Payload(string id, string species = "Stegosaurus", string name = "Moss") =>
        WebsiteSkinPresets.Create(id, name, species, true, Colors(), 1, 2, 3, At);

    static string Read(string storage, params JsonNode?[] payloads) =>
        new JsonObject { ["status"] = 200, ["prefsStatus"] = 200, ["storage"] = storage, ["drafts"] = new JsonArray(payloads) }.ToJsonString();

    [Fact]
    public void Created_website_payload_decodes_back_to_the_same_preset()
    {
        var payload = WebsiteSkinPresets.Create("p-1", "  " + new string('n', 70) + " ", "Stegosaurus", false, Colors(), 1, 2, 3, At);

        Assert.Equal("2026-03-04T03:06:07.890Z", payload["createdAt"]!.GetValue<string>());
        Assert.Equal("standard", payload["renderMode"]!.GetValue<string>());
        Assert.Equal("#a1b2c3", payload["palette"]!["body"]!.GetValue<string>());
        Assert.Null(payload["palette"]!["flank"]); // an invalid color is left out

        var preset = WebsiteSkinPresets.FromPayload(payload)!;
        Assert.Equal(("p-1", new string('n', 60), "Stegosaurus"), (preset.Id, preset.Name, preset.Species));
        Assert.Equal(("AldaDex", (bool?)false, (int?)1, (int?)2, (int?)3),
            (preset.Skin.Format, preset.Skin.Female, preset.Skin.Variation, preset.Skin.Pattern, preset.Skin.Theme));
        Assert.Equal(new Dictionary<string, string> { ["bodyColor"] = "#A1B2C3", ["clawsColor"] = "#0F0F0F", ["markingsColor"] = "#102030" },
            preset.Skin.Colors.OrderBy(c => c.Key).ToDictionary());
        payload["name"] = "changed";
        Assert.Equal(new string('n', 60), preset.Raw["name"]!.GetValue<string>());
    }

    [Fact]
    public void Payloads_without_a_usable_id_or_website_skin_are_dropped()
    {
        var noName = Payload("p-2");
        noName.Remove("name");
        Assert.Equal("Preset", WebsiteSkinPresets.FromPayload(noName)!.Name);

        foreach (var id in new JsonNode?[] { null, "", new string('x', 65), 42 })
        {
            var p = Payload("p");
            p["id"] = id;
            Assert.Null(WebsiteSkinPresets.FromPayload(p));
        }
        var broken = Payload("p");
        broken["palette"]!["body"] = "#12";
        Assert.Null(WebsiteSkinPresets.FromPayload(broken));
        // A code in another format is no website preset even if it parses.
        var nyors = "{\"id\":\"n\",\"v\":1,\"c\":[" + string.Join(",", Enumerable.Repeat("[1,1,1]", 10)) + "]}";
        Assert.True(Alvefen.Overlay.Services.SkinCodes.SkinCodeImporter.Parse(nyors).Ok);
        Assert.Null(WebsiteSkinPresets.FromPayload(JsonNode.Parse(nyors)!.AsObject()));
    }

    [Fact]
    public void Drafts_read_tells_where_presets_live()
    {
        var read = WebsiteSkinPresets.ParseRead(Read("cloud", Payload("a"), JsonValue.Create(3), Payload(""), Payload("b")));
        Assert.Equal(WebsitePresetsAvailability.Cloud, read.Availability);
        Assert.Equal(["a", "b"], read.Presets.Select(p => p.Id));

        Assert.Equal(WebsitePresetsAvailability.Cloud, WebsiteSkinPresets.ParseRead("{\"status\":200,\"drafts\":[]}").Availability);
        var browser = WebsiteSkinPresets.ParseRead(Read("browser", Payload("a")));
        Assert.Equal(WebsitePresetsAvailability.BrowserOnly, browser.Availability);
        Assert.Single(browser.Presets);

        Assert.Equal(WebsitePresetsAvailability.NotSignedIn, WebsiteSkinPresets.ParseRead("{\"status\":401,\"drafts\":[]}").Availability);
        Assert.Equal(WebsitePresetsAvailability.NotSignedIn, WebsiteSkinPresets.ParseRead("{\"status\":200,\"prefsStatus\":403,\"drafts\":[]}").Availability);
        foreach (var json in new[] { null, " ", "{", "[]", "{\"networkError\":true,\"status\":200,\"drafts\":[]}", "{\"status\":500,\"drafts\":[]}", "{\"status\":200}" })
        {
            var r = WebsiteSkinPresets.ParseRead(json);
            Assert.Equal(WebsitePresetsAvailability.Unavailable, r.Availability);
            Assert.Empty(r.Presets);
        }
    }

    [Fact]
    public void Preset_list_edits_keep_ids_unique_and_cap_the_upload()
    {
        var fresh = WebsiteSkinPresets.ParseRead(Read("cloud", Payload("a"), Payload("b"))).Presets;

        Assert.Equal(["c", "a", "b"], WebsiteSkinPresets.WithAdded(fresh, Payload("c")).Select(p => (string)p["id"]!));
        Assert.Equal(["a", "b"], WebsiteSkinPresets.WithAdded(fresh, Payload("b", name: "dup")).Select(p => (string)p["id"]!));
        Assert.Equal(["b"], WebsiteSkinPresets.WithRemoved(fresh, "a").Select(p => (string)p["id"]!));

        var drafts = JsonNode.Parse(WebsiteSkinPresets.ToDraftsJson(Enumerable.Range(0, 205).Select(i => Payload("p" + i))))!.AsArray();
        Assert.Equal(WebsiteSkinPresets.MaxPresets, drafts.Count);
        Assert.Equal(("Moss", "Stegosaurus", "p0"),
            ((string)drafts[0]!["name"]!, (string)drafts[0]!["species"]!, (string)drafts[0]!["payload"]!["id"]!));
    }

    [Fact]
    public void Catalog_merges_website_and_overlay_presets_matching_species_first()
    {
        var website = WebsiteSkinPresets.ParseRead(Read("cloud", Payload("w-rex", "Tyrannosaurus"), Payload("w-steg"))).Presets;
        var shared = Guid.NewGuid();
        var own = new[]
        {
            new SkinPresetDto(Guid.Parse("00000000-0000-0000-0000-000000000001"), "Any", " ", new Dictionary<string, string> { ["bodyColor"] = "#112233", ["eyesColor"] = "bad" }, true, At, 4),
            new SkinPresetDto(shared, "Dup", "Stegosaurus", new Dictionary<string, string>(), true, At),
            new SkinPresetDto(Guid.Parse("00000000-0000-0000-0000-000000000002"), "Rex", "Tyrannosaurus", null!, true, At),
        };
        var withDup = website.Append(WebsiteSkinPresets.FromPayload(Payload(shared.ToString()))!).ToList();

        var rows = SkinPresetCatalog.Merge(withDup, own, "stegosaurus");

        Assert.Equal(["w-steg", shared.ToString(), "00000000-0000-0000-0000-000000000001", "w-rex", "00000000-0000-0000-0000-000000000002"],
            rows.Select(r => r.Id));
        Assert.Equal([true, true, true, false, false], rows.Select(r => r.Matches));
        var any = rows[2];
        Assert.Equal((SkinPresetSource.Overlay, (string?)null, "Alvefen", (int?)4), (any.Source, (string?)any.Species, any.Skin.Format, any.Skin.Variation));
        Assert.Equal(["bodyColor"], any.Skin.Colors.Keys);
        Assert.Same(own[0], any.AlvefenPreset);
        Assert.Equal(SkinPresetSource.Website, rows[1].Source);

        Assert.All(SkinPresetCatalog.Merge(website, own, null), r => Assert.True(r.Matches));
    }
}
