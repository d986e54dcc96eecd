using System.Text.Json;
using System.Text.Json.Nodes;
using Alvefen.Overlay.Services.SkinCodes;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>One decoded website preset.</summary>
public sealed record WebsiteSkinPreset(
    string Id,
    string Name,
    string? Species,
    ImportedSkin Skin,
    JsonObject Raw);

/// <summary>Read outcome: the store's availability alongside its presets.</summary>
public sealed record WebsitePresetsRead(
    WebsitePresetsAvailability Availability,
    IReadOnlyList<WebsiteSkinPreset> Presets);

/// <summary>
/// Website preset payload convention: at most 200 presets and 60-char names.
/// </summary>
public static class WebsiteSkinPresets
{
    public const int MaxPresets = 200;
    public const int MaxNameLength = 60;

    /// <summary>Decode a stored payload via SkinCodeImporter; null for an invalid
    /// id or anything the importer rejects.</summary>
    public static WebsiteSkinPreset? FromPayload(JsonObject payload)
    {
        if (payload["id"] is not JsonValue { } idVal || !idVal.TryGetValue<string>(out var id) || id is not { Length: > 0 and <= 64 }) return null;
        var name = payload["name"] is JsonValue { } nameVal && nameVal.TryGetValue<string>(out var n) && !string.IsNullOrWhiteSpace(n)
            ? n.Trim() : "Preset";
        var parsed = SkinCodeImporter.Parse(payload.ToJsonString());
        if (parsed.Skin is not { Format: "AldaDex" } skin) return null;
        return new WebsiteSkinPreset(id, name.Length > MaxNameLength ? name[..MaxNameLength] : name,
            skin.Species, skin, (JsonObject)payload.DeepClone());
    }

    /// <summary>Build a payload from editor state. renderMode is always
    /// "standard".</summary>
    public static JsonObject Create(
        string id, string name, string? species, bool female,
        IReadOnlyDictionary<string, string> colors,
        int variation, int pattern, int theme,
        DateTimeOffset createdAt)
    {
        var palette = new JsonObject();
        foreach (var (slot, region, keyLower) in SkinRegionNames.Map)
        {
            if (colors.TryGetValue(slot, out var hex) && SkinEditorModel.TryNormalizeHex(hex, out var norm))
                palette[keyLower] = norm.ToLowerInvariant();
        }
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = name.Trim().Length > MaxNameLength ? name.Trim()[..MaxNameLength] : name.Trim(),
            ["species"] = species,
            ["sex"] = female ? "female" : "male",
            ["variation"] = variation,
            ["pattern"] = pattern,
            ["theme"] = theme,
            ["palette"] = palette,
            ["renderMode"] = "standard",
            ["createdAt"] = createdAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        };
    }

    /// <summary>A JSON array of up to MaxPresets entries, each holding the
    /// payload's name, species and the payload itself.</summary>
    public static string ToDraftsJson(IEnumerable<JsonObject> payloads) =>
        new JsonArray(payloads.Take(MaxPresets).Select(p => (JsonNode?)new JsonObject
        {
            ["name"] = p["name"]?.DeepClone(),
            ["species"] = p["species"]?.DeepClone(),
            ["payload"] = p.DeepClone(),
        }).ToArray()).ToJsonString();

    /// <summary>Prepend a freshly created payload to the known preset list,
    /// unless a preset with its id is already present.</summary>
    public static IReadOnlyList<JsonObject> WithAdded(IReadOnlyList<WebsiteSkinPreset> fresh, JsonObject added)
    {
        var id = added["id"]!.GetValue<string>();
        var list = fresh.Select(p => p.Raw).ToList();
        if (fresh.Any(p => p.Id == id)) return list;
        list.Insert(0, added);
        return list;
    }

    public static IReadOnlyList<JsonObject> WithRemoved(IReadOnlyList<WebsiteSkinPreset> fresh, string id) =>
        fresh.Where(p => p.Id != id).Select(p => p.Raw).ToList();

    /// <summary>Read the result of PlayerWebsiteRules.BuildSkinDraftsReadScript:
    /// a sign-in answer is NotSignedIn, a failed read Unavailable, a browser
    /// storage preference BrowserOnly, else Cloud with every payload that decodes.</summary>
    public static WebsitePresetsRead ParseRead(string? json)
    {
        var unavailable = new WebsitePresetsRead(WebsitePresetsAvailability.Unavailable, Array.Empty<WebsiteSkinPreset>());
        if (string.IsNullOrWhiteSpace(json)) return unavailable;
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return unavailable;
        }
        if (root is null || root["networkError"] is JsonValue { } net && net.TryGetValue<bool>(out var failed) && failed)
            return unavailable;

        int Status(string key) => root[key] is JsonValue { } v && v.TryGetValue<int>(out var s) ? s : 0;
        if (Status("status") is 401 or 403 || Status("prefsStatus") is 401 or 403)
            return new WebsitePresetsRead(WebsitePresetsAvailability.NotSignedIn, Array.Empty<WebsiteSkinPreset>());
        if (Status("status") is < 200 or >= 300 || root["drafts"] is not JsonArray drafts) return unavailable;

        var presets = drafts.OfType<JsonObject>().Select(FromPayload).OfType<WebsiteSkinPreset>()
            .Take(MaxPresets).ToList();
        var storage = root["storage"] is JsonValue { } st && st.TryGetValue<string>(out var s) ? s : null;
        var availability = storage is null || string.Equals(storage, "cloud", StringComparison.OrdinalIgnoreCase)
            ? WebsitePresetsAvailability.Cloud
            : WebsitePresetsAvailability.BrowserOnly;
        return new WebsitePresetsRead(availability, presets);
    }
}
