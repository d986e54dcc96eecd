using System.Text.Json;
using System.Text.Json.Nodes;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Parses the `GarageRulesForm` props into the overlay's garage limits mirror.
/// </summary>
public static class AldaDexGarageLimitsParser
{
    /// <summary>
    /// Yields null when the payload has no `GarageRulesForm` component, because null props are
    /// rejected below.
    /// </summary>
    public static MirrorGarageLimitsDto? Parse(AldaDexRscPayload payload) => ParseProps(payload.FindComponentPropsJson("GarageRulesForm"));

    /// <summary>Parses the serialized `GarageRulesForm` props envelope straight to the
    /// overlay mirror. Exposed for direct unit testing — the top-level `garage` object holds
    /// both the per-role max rows and the five distance/cost values; `discordGuildId` is
    /// read from the top level of the props.</summary>
    public static MirrorGarageLimitsDto? ParseProps(string? propsJson)
    {
        if (string.IsNullOrWhiteSpace(propsJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(propsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("garage", out var garage) || garage.ValueKind != JsonValueKind.Object) return null;
            // `defaultMax` is required. It must be a whole number that fits an int and is not
            // negative, so 2.5 or -1 rejects the whole mirror. A non-number value makes
            // TryGetInt32 throw InvalidOperationException, which is caught below and also yields
            // null.
            if (!garage.TryGetProperty("defaultMax", out var dm) || !dm.TryGetInt32(out var defaultMax) || defaultMax < 0) return null;
            var rows = new List<MirrorGarageRoleLimitDto>();
            // `roleLimits` is optional and absent means no rows. If present but not an array, the
            // whole mirror is rejected rather than treated as empty.
            if (garage.TryGetProperty("roleLimits", out var rl))
            {
                if (rl.ValueKind != JsonValueKind.Array) return null;
                foreach (var e in rl.EnumerateArray())
                {
                    // All or nothing: one row with a blank or non-string roleId, or a missing,
                    // fractional or negative max, rejects every row. A non-object row throws
                    // InvalidOperationException and ends the same way. Duplicate roleIds are kept
                    // as they come.
                    if (!e.TryGetProperty("roleId", out var rid)
                        || rid.ValueKind != JsonValueKind.String
                        || string.IsNullOrWhiteSpace(rid.GetString())
                        || !e.TryGetProperty("max", out var ml)
                        || !ml.TryGetInt32(out var max)
                        || max < 0) return null;
                    rows.Add(new MirrorGarageRoleLimitDto(rid.GetString()!, max));
                }
            }
            // A missing, non-string or whitespace-only guild id becomes null. It never fails the
            // parse.
            var guild = root.TryGetProperty("discordGuildId", out var guildProp) && guildProp.ValueKind == JsonValueKind.String
                ? guildProp.GetString() : null;
            // The server rules are read leniently. A bad rule value only nulls that rule and never
            // rejects the limits.
            return new MirrorGarageLimitsDto(defaultMax, rows, string.IsNullOrWhiteSpace(guild) ? null : guild, ParseRules(garage));
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The five server distance/cost rules, read off the `garage` object. Each value must be
    /// a finite number in <c>0..int.MaxValue</c> and is rounded to the nearest integer; a
    /// missing or invalid value yields <see langword="null"/> for that rule. When no rule is
    /// present at all the whole block is <see langword="null"/>.
    /// </summary>
    public static GarageServerRulesDto? ParseRules(JsonElement garage)
    {
        // The arguments are positional, so this order must match the record's parameter order.
        var rules = new GarageServerRulesDto(
            ReadNonNegativeIntInRange(garage, "parkDelaySec"),
            ReadNonNegativeIntInRange(garage, "parkMinDistanceM"),
            ReadNonNegativeIntInRange(garage, "restoreMinDistanceM"),
            ReadNonNegativeIntInRange(garage, "parkCost"),
            ReadNonNegativeIntInRange(garage, "unparkCost"));
        // Record value equality: when all five rules are null, the block itself is null.
        return rules == new GarageServerRulesDto(null, null, null, null, null) ? null : rules;
    }

    /// <summary>
    /// Fractions round to even, so 2.5 gives 2 and 3.5 gives 4. The upper bound is checked before
    /// rounding, so the result never exceeds int.MaxValue. A non-object `e` makes TryGetProperty
    /// throw.
    /// </summary>
    internal static int? ReadNonNegativeIntInRange(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d) && d >= 0 && d <= int.MaxValue
            ? (int)Math.Round(d) : null;
}

/// <summary>
/// Tolerant parser for the web admin pages' `MapClient` props envelope — the registered
/// category ids/names/colors and per-POI category/color. Never fails: any absent, malformed,
/// or out-of-contract element is simply skipped or yields no mirror rather than an error.
/// </summary>
public static class MapStyleParser
{
    /// <summary>Upper bounds on parsed categories, POIs and category name length.</summary>
    public const int MaxCategories = 100, MaxPois = 2000, MaxName = 80;
    /// <summary>
    /// Ids are 1 to 64 ASCII letters, digits, '_' or '-'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Id = new("^[A-Za-z0-9_-]{1,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Only #rgb or #rrggbb are accepted. Forms with alpha or names are rejected.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Hex = new("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Slug shape — lower-case letters/digits/hyphens, at most 63 total chars.</summary>
    private static readonly System.Text.RegularExpressions.Regex Slug = new("^[a-z0-9][a-z0-9-]{0,62}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>True for an id matching the slug shape.</summary>
    public static bool IsValidSlug(string? slug) => slug is not null && Slug.IsMatch(slug);

    public static MirrorMapStyleDto? Parse(AldaDexRscPayload payload)
    {
        // Tries the `MapClient` component props first. It falls back to the first element whose
        // props contain `pois` only when that yields null.
        return ParseProps(payload.FindComponentPropsJson("MapClient"))
            ?? ParseProps(Resolved(payload, payload.FindElementPropsJsonContaining("pois")));
    }

    /// <summary><see cref="AldaDexRscPayload.FindElementPropsJsonContaining"/> returns raw,
    /// still-unresolved props whose values may be back-references into other rows of the
    /// payload; this normalizes them against the payload before parsing.</summary>
    private static string? Resolved(AldaDexRscPayload payload, string? propsJson)
    {
        if (propsJson is null) return null;
        try
        {
            // Raises the depth limit above the default of 64 so deeply nested props still parse.
            var node = System.Text.Json.Nodes.JsonNode.Parse(propsJson, documentOptions: new JsonDocumentOptions { MaxDepth = 1024 });
            return payload.Normalize(node, 0)?.ToJsonString();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Parses a raw RSC flight payload.</summary>
    public static MirrorMapStyleDto? ParseFlight(string? flight)
        => string.IsNullOrEmpty(flight) ? null : Parse(AldaDexRscPayload.Parse(flight));

    /// <summary>Parses the raw `MapClient` props envelope straight to the overlay
    /// mirror — what `FindComponentPropsJson` yields. Exposed for direct unit testing.</summary>
    public static MirrorMapStyleDto? ParseProps(string? propsJson)
    {
        if (string.IsNullOrWhiteSpace(propsJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(propsJson);
            var root = doc.RootElement;
            // `pois` is required and must be an array. `categories` is optional.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("pois", out var pois) || pois.ValueKind != JsonValueKind.Array) return null;
            var categories = new List<MirrorMapCategoryDto>();
            if (root.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in cats.EnumerateArray())
                {
                    // The cap counts accepted entries, so skipped entries do not use up the 100
                    // slots.
                    if (categories.Count >= MaxCategories) break;
                    var id = Str(e, "id");
                    // For a duplicate id the first occurrence wins. The linear lookup is bounded
                    // by the cap.
                    if (id is null || !Id.IsMatch(id) || categories.Any(x => x.Id == id)) continue;
                    // Strips control characters and bidi marks, embeddings, overrides and
                    // isolates, then trims. A name left empty drops the category.
                    var name = new string((Str(e, "name") ?? "").Where(ch => !char.IsControl(ch) && ch != '\u200e' && ch != '\u200f' && ch is not ('\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e') and not ('\u2066' or '\u2067' or '\u2068' or '\u2069')).ToArray()).Trim();
                    if (name.Length == 0) continue;
                    // Truncation applies after stripping, so at most 80 of the remaining chars are
                    // kept.
                    categories.Add(new MirrorMapCategoryDto(id, name.Length > MaxName ? name[..MaxName] : name, Color(e)));
                }
            }
            var markers = new List<MirrorPoiStyleDto>();
            foreach (var e in pois.EnumerateArray())
            {
                if (markers.Count >= MaxPois) break;
                var id = Str(e, "id");
                if (id is null || !Id.IsMatch(id) || markers.Any(x => x.Id == id)) continue;
                var catRaw = Str(e, "categoryId");
                // An invalid categoryId only clears the category and does not drop the POI. It
                // need not match any parsed category.
                var cat = catRaw is not null && Id.IsMatch(catRaw) ? catRaw : null;
                var color = Color(e);
                // A POI with neither a usable category nor a color carries no style, so it is left
                // out.
                if (cat is null && color is null) continue;
                markers.Add(new MirrorPoiStyleDto(id, cat, color));
            }
            return new MirrorMapStyleDto(categories, markers);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Non-object elements give null, so stray array entries are skipped instead of throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Null for an absent key, a non-string value, or a string not
    /// matching the strict 3/6-digit hex shape.</summary>
    private static string? Color(JsonElement e)
    {
        var c = Str(e, "color");
        return c is not null && Hex.IsMatch(c) ? c : null;
    }
}

/// <summary>
/// A recursive three-way merge of a displayed baseline, a locally edited candidate and a
/// freshly loaded state:
/// <list type="bullet">
/// <item>when all three are objects, the result starts from the fresh object; every key the
/// candidate changed (or added) relative to the baseline is merged recursively, or copied from
/// the candidate when the fresh object lacks it;</item>
/// <item>keys present in the baseline but absent from the candidate are removed from the
/// result;</item>
/// <item>for any other value, the candidate wins when it differs from the baseline, otherwise
/// the fresh value is kept.</item>
/// </list>
/// </summary>
public static class AldaDexAdminStateMerge
{
    /// <summary>
    /// Case-insensitive names only matter when reading the merged node back into T.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static T? Merge<T>(T displayed, T edited, T fresh)
    {
        var displayedNode = JsonSerializer.SerializeToNode(displayed, Options);
        var editedNode = JsonSerializer.SerializeToNode(edited, Options);
        var freshNode = JsonSerializer.SerializeToNode(fresh, Options);
        return JsonSerializer.Deserialize<T>(MergeNodes(displayedNode, editedNode, freshNode), Options);
    }

    public static JsonNode? MergeNodes(JsonNode? displayed, JsonNode? edited, JsonNode? fresh)
    {
        if (displayed is JsonObject displayedObject
            && edited is JsonObject editedObject
            && fresh is JsonObject freshObject)
        {
            // Starts from a copy so keys only in fresh survive and no input node is mutated.
            var merged = (JsonObject)freshObject.DeepClone();
            foreach (var (key, editedValue) in editedObject)
            {
                // The ContainsKey check catches a key added with a null value. The indexer returns
                // null for a missing key, so DeepEquals alone would see no change.
                if (!JsonNode.DeepEquals(displayedObject[key], editedValue) || !displayedObject.ContainsKey(key))
                {
                    // Values are cloned because a JsonNode can have only one parent. Attaching the
                    // candidate's own node would throw.
                    merged[key] = freshObject.ContainsKey(key) ? MergeNodes(displayedObject[key], editedValue, freshObject[key]) : editedValue?.DeepClone();
                }
            }
            // A key the candidate deleted is removed even if fresh changed it meanwhile.
            foreach (var (key, _) in displayedObject)
            {
                if (!editedObject.ContainsKey(key)) merged.Remove(key);
            }
            return merged;
        }
        // Arrays are compared whole, not element by element. Example: baseline 5, fresh 7:
        // candidate 5 gives 7, candidate 6 gives 6.
        return JsonNode.DeepEquals(displayed, edited) ? fresh?.DeepClone() : edited?.DeepClone();
    }
}
