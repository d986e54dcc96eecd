using System.Text.Json;
using System.Text.Json.Nodes;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Parsers for the growth and carcass extras pages: the props envelope's `config` holds the
/// offer form's settings. Kept apart from the client class so they are directly unit-testable.
/// </summary>
public static class ExtrasPageParsers
{
    /// <summary>
    /// Missing required keys throw KeyNotFoundException and wrong kinds throw
    /// InvalidOperationException. Both are caught and yield null. A JSON null string becomes "".
    /// </summary>
    public static GrowthShopMirrorDto? ParseGrowthShop(string? propsJson)
    {
        if (string.IsNullOrWhiteSpace(propsJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(propsJson);
            var config = doc.RootElement.GetProperty("config");
            // ToList runs the lazy Select inside the try, while the document is still undisposed.
            var offers = config.GetProperty("offers").EnumerateArray().Select(o => new GrowthOfferMirrorDto(
                o.GetProperty("id").GetString() ?? "",
                o.GetProperty("label").GetString() ?? "",
                o.GetProperty("mode").GetString() ?? "",
                o.GetProperty("growth").GetDouble(),
                Int(o, "price"), Int(o, "limit"), Int(o, "windowHours"))).ToList();
            // One offer with an empty id or a mode other than exactly "set" or "add" rejects the
            // whole page.
            if (offers.Any(o => o.Id.Length == 0 || o.Mode is not ("set" or "add"))) return null;
            return new GrowthShopMirrorDto(config.GetProperty("enabled").GetBoolean(), offers);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    public static CarcassMirrorDto? ParseCarcass(string? propsJson)
    {
        if (string.IsNullOrWhiteSpace(propsJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(propsJson);
            var root = doc.RootElement;
            var config = root.GetProperty("config");
            // `species` is an optional property of the props envelope, not part of `config`;
            // when it is absent or not an array the list is simply empty.
            var species = root.TryGetProperty("species", out var sp) && sp.ValueKind == JsonValueKind.Array
                ? sp.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
            // Per-offer `species` is optional. `bones` is true only for a literal JSON true.
            var offers = config.GetProperty("offers").EnumerateArray().Select(o => new CarcassOfferMirrorDto(
                o.GetProperty("id").GetString() ?? "",
                o.GetProperty("label").GetString() ?? "",
                o.TryGetProperty("species", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "",
                o.TryGetProperty("bones", out var b) && b.ValueKind == JsonValueKind.True,
                Int(o, "price"), o.GetProperty("growth").GetDouble())).ToList();
            if (offers.Any(o => o.Id.Length == 0)) return null;
            // A missing or non-number `aheadM` becomes 0.
            return new CarcassMirrorDto(
                config.GetProperty("enabled").GetBoolean(),
                Int(config, "cooldownSec"), Int(config, "maxPerDay"),
                config.TryGetProperty("aheadM", out var ahead) && ahead.ValueKind == JsonValueKind.Number ? ahead.GetDouble() : 0,
                offers, species);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// A missing or non-number value gives 0. Halves round to even, so 2.5 gives 2.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
}

/// <summary>
/// Snapshot of one page's parsed `config` together with the mirror parsed for its kind
/// (<see cref="Growth"/> or <see cref="Carcass"/>).
/// <see cref="From"/> returns <see langword="null"/> for a missing `config`, an unresolved
/// value anywhere under `config`, or props that fail the kind's mirror parser.
/// </summary>
public sealed record ExtrasConfigSnapshot(ExtrasOfferKind Kind, JsonObject Config, GrowthShopMirrorDto? Growth, CarcassMirrorDto? Carcass)
{
    public static ExtrasConfigSnapshot? From(ExtrasOfferKind kind, JsonObject props)
    {
        // The config must be an object with no unresolved references anywhere under it.
        if (props?["config"] is not JsonObject config || AldaDexRscPayload.ContainsUnresolved(config)) return null;
        // The whole envelope is serialized because the carcass parser also reads top-level
        // `species`.
        var json = props.ToJsonString();
        if (kind == ExtrasOfferKind.Growth)
        {
            var growth = ExtrasPageParsers.ParseGrowthShop(json);
            // A deep copy keeps the snapshot detached from the caller's props tree.
            return growth is null ? null : new ExtrasConfigSnapshot(kind, (JsonObject)config.DeepClone(), growth, null);
        }
        // Every kind other than Growth goes through the carcass parser.
        var carcass = ExtrasPageParsers.ParseCarcass(json);
        return carcass is null ? null : new ExtrasConfigSnapshot(kind, (JsonObject)config.DeepClone(), null, carcass);
    }
}

/// <summary>
/// Result of one growth/carcass config write.
/// </summary>
public sealed record ExtrasTierWriteResult(ExtrasTierWriteOutcome Outcome, string? ErrorCode, ExtrasConfigSnapshot? After);
