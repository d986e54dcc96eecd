/*
 * Turns a per-species price list into a set of extra offers in a shop config, each offer a copy of
 * one base offer at another price. Plan checks the displayed config, groups species by any price
 * other than the base price, and gives each group a tier offer. It reuses an owned tier offer with
 * the same price where it can and creates new ones where it can't. Owned tiers left unused are
 * dropped, and the new config is built alongside a copy of the source. Verify, Unchanged and
 * StillAsBefore compare that plan against a config read later, and ConfirmationText builds the
 * text a user is shown before applying it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class ExtrasPriceTierPlanner
{
    /// <summary>
    /// Checks run in a fixed order and the first failure returns a localized error with a null
    /// plan; on success the error is null.
    /// </summary>
    public static (ExtrasTierPlan? Plan, string? Error) Plan(
        ExtrasOfferKind kind,
        JsonObject displayed,
        string baseOfferId,
        IReadOnlyDictionary<string, int> speciesPrices,
        IReadOnlyList<ExtrasPriceTierDto> currentTiers,
        IReadOnlyCollection<string> alvefenTierIds,
        DateTimeOffset now)
    {
        // Every entry must be an object with a non-empty string id, because later steps use
        // Id(...)! on every node.
        if (displayed["offers"] is not JsonArray array || array.Any(o => o is not JsonObject offer || Id(offer) is null))
        {
            return (null, Loc.T("Admin_Tiers_ConfigUnreadable"));
        }
        if (AldaDexRscPayload.ContainsUnresolved(displayed))
        {
            return (null, Loc.T("Admin_Tiers_ConfigUnresolved"));
        }
        var existing = array.Cast<JsonObject>().ToList();
        // Ids are compared ordinally and must be unique, since they become dictionary keys and set
        // members below.
        if (existing.Select(Id).Distinct(StringComparer.Ordinal).Count() != existing.Count)
        {
            return (null, Loc.T("Admin_Tiers_ConfigDuplicateIds"));
        }
        var baseNode = existing.FirstOrDefault(o => Id(o) == baseOfferId);
        if (baseNode is null)
        {
            return (null, Loc.T("Admin_Tiers_BaseMissing"));
        }
        // A base that is itself an owned tier would produce a tier of a tier, so it is refused.
        if (alvefenTierIds.Contains(baseOfferId))
        {
            return (null, Loc.T("Admin_Tiers_TierOfTier"));
        }
        if (Int(baseNode["price"]) is not { } basePrice)
        {
            return (null, Loc.T("Admin_Tiers_BasePriceUnknown"));
        }
        foreach (var (name, price) in speciesPrices)
        {
            // Any one price outside 0 to 10,000,000 inclusive aborts the whole plan.
            if (price is < 0 or > 10_000_000)
            {
                return (null, Loc.F("Admin_Tiers_PriceRange", name, Loc.Number(10_000_000)));
            }
        }

        // Species at the base price need no tier; the rest are grouped by price in ascending
        // order. With base 100 and {a:100, b:150, c:150, d:80}, the groups are 80:[d] and
        // 150:[b,c], and a stays on the base offer.
        var groups = speciesPrices.Where(kv => kv.Value != basePrice)
            .GroupBy(kv => kv.Value).OrderBy(g => g.Key).ToList();
        if (groups.Count > 20)
        {
            return (null, Loc.T("Admin_Tiers_TooManyPrices"));
        }
        // ids also holds owned tier ids that are absent from this config, so a new id never
        // collides with them.
        var mine = existing.Where(n => alvefenTierIds.Contains(Id(n)!)).ToList();
        var active = currentTiers.Select(t => t.OfferId).ToHashSet(StringComparer.Ordinal);
        var ids = existing.Select(Id).Concat(alvefenTierIds).ToHashSet(StringComparer.Ordinal);
        var reused = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var created = new List<JsonObject>();
        var outcomes = new List<ExtrasTierOffer>();
        // New ids are the prefix plus the millisecond timestamp in base 36, so new ids from this
        // prefix are lowercase alphanumeric.
        var prefix = kind == ExtrasOfferKind.Growth ? "g" : "o";
        var stamp = now.ToUnixTimeMilliseconds();
        foreach (var group in groups)
        {
            var price = group.Key;
            var species = group.Select(kv => kv.Key)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            // Each owned tier can be claimed by only one group. Among the unclaimed tiers with an
            // equal price, one already listed in currentTiers is preferred.
            var reuse = mine
                .Where(n => !reused.ContainsKey(Id(n)!) && Int(n["price"]) == price)
                .OrderBy(n => active.Contains(Id(n)!) ? 0 : 1)
                .FirstOrDefault();
            if (reuse is not null)
            {
                var id = Id(reuse)!;
                // The reused tier is rebuilt from the base, so all fields except id and price
                // follow the base. It counts as Unchanged only when the rebuilt object equals the
                // old one.
                var copy = CopyOf(baseNode, id, price);
                reused[id] = copy;
                outcomes.Add(new ExtrasTierOffer(id, price, species,
                    SameJson(reuse, copy) ? ExtrasTierChange.Unchanged : ExtrasTierChange.Changed));
                continue;
            }
            string next;
            // The stamp counts up until the id is unused. At 1000 ms a growth tier gets "grs"
            // (1000 = 27·36 + 28); if that is taken, 1001 gives "grt".
            do
            {
                next = prefix + Base36(stamp++);
            }
            while (ids.Contains(next));
            ids.Add(next);
            created.Add(CopyOf(baseNode, next, price));
            outcomes.Add(new ExtrasTierOffer(next, price, species, ExtrasTierChange.Created));
        }
        // Owned tiers that no group claimed are removed; an unreadable price is reported as 0.
        var removed = mine.Where(n => !reused.ContainsKey(Id(n)!))
            .Select(n => (Id: Id(n)!, Price: Int(n["price"]) ?? 0)).ToList();
        var deleted = removed.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var next2 = new List<JsonNode?>();
        // The original order is kept, deleted tiers are skipped, reused tiers are swapped for
        // their rebuilt copy and the rest are cloned, so displayed is never changed.
        foreach (var existingNode in existing)
        {
            var nodeId = Id(existingNode)!;
            if (deleted.Contains(nodeId))
            {
                continue;
            }
            next2.Add(reused.TryGetValue(nodeId, out var copy) ? copy : existingNode.DeepClone());
        }
        // The base is never deleted, so the anchor is at least its index. New offers go straight
        // after the last base-or-reused offer.
        var anchor = next2.FindLastIndex(n => Id((JsonObject)n!) is { } nid && (nid == baseOfferId || reused.ContainsKey(nid)));
        next2.InsertRange(anchor + 1, created);
        // Only offers is replaced; every other key of the config is carried over from a clone.
        var result = (JsonObject)displayed.DeepClone();
        result["offers"] = new JsonArray(next2.ToArray());
        var remaining = speciesPrices.Where(kv => kv.Value == basePrice)
            .Select(kv => kv.Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        // The label falls back to the base id. The source is stored as a separate clone so later
        // comparisons see the config as it was planned.
        return (new ExtrasTierPlan(kind, baseOfferId,
            baseNode["label"]?.GetValue<string>() ?? baseOfferId, basePrice,
            (JsonObject)displayed.DeepClone(), result, remaining, outcomes, removed, currentTiers), null);
    }

    private static JsonObject CopyOf(JsonObject baseNode, string id, int price)
    {
        var copy = (JsonObject)baseNode.DeepClone();
        copy["id"] = id;
        copy["price"] = price;
        return copy;
    }

    /// <summary>
    /// Remote verification of the written value: only the semantic mirror is
    /// compared, so pure key-order/whitespace differences do not matter.
    /// </summary>
    public static bool Verify(ExtrasTierPlan plan, JsonObject after)
    {
        // A result the parser can't read never verifies, even against an identical config.
        var left = Canonical(plan.Kind, plan.Result);
        return left is not null && left == Canonical(plan.Kind, after);
    }

    /// <summary>
    /// Exact JSON equality with the source, unlike StillAsBefore, which accepts any config that
    /// parses to the same shop.
    /// </summary>
    public static bool Unchanged(ExtrasTierPlan plan, JsonObject fresh) => SameJson(plan.Source, fresh);

    /// <summary>
    /// Stale-guard: the value must still semantically equal what was planned.
    /// </summary>
    public static bool StillAsBefore(ExtrasTierPlan plan, JsonObject fresh) =>
        Canonical(plan.Kind, plan.Source) is { } left && left == Canonical(plan.Kind, fresh);

    private static string? Canonical(ExtrasOfferKind kind, JsonObject config)
    {
        // The parsers take the config wrapped as {"config": ...}. Sorting offers by id makes offer
        // order irrelevant, and a failed parse yields null.
        var envelope = new JsonObject { ["config"] = config.DeepClone() }.ToJsonString();
        if (kind == ExtrasOfferKind.Growth)
        {
            if (ExtrasPageParsers.ParseGrowthShop(envelope) is not { } shop)
            {
                return null;
            }
            return JsonSerializer.Serialize(shop with
            {
                Offers = shop.Offers.OrderBy(o => o.Id, StringComparer.Ordinal).ToList()
            });
        }
        if (ExtrasPageParsers.ParseCarcass(envelope) is not { } carcass)
        {
            return null;
        }
        return JsonSerializer.Serialize(carcass with
        {
            Offers = carcass.Offers.OrderBy(o => o.Id, StringComparer.Ordinal).ToList()
        });
    }

    internal static bool SameTierSet(IReadOnlyList<ExtrasPriceTierDto> a, IReadOnlyList<ExtrasPriceTierDto> b)
    {
        // One key per tier, "id:price:species", with species lowercased and sorted and tiers
        // sorted by id, so order and species casing do not matter.
        static string Key(IReadOnlyList<ExtrasPriceTierDto> tiers) => string.Join("|",
            tiers.OrderBy(t => t.OfferId, StringComparer.Ordinal)
                .Select(t => $"{t.OfferId}:{t.Price}:{string.Join(",", t.Species.Select(s => s.ToLowerInvariant()).OrderBy(s => s, StringComparer.Ordinal))}"));
        return Key(a) == Key(b);
    }

    /// <summary>
    /// Both sides are reparsed from text so that nodes built in code and nodes parsed from JSON
    /// compare the same way.
    /// </summary>
    internal static bool SameJson(JsonNode? a, JsonNode? b) =>
        JsonNode.DeepEquals(a is null ? null : JsonNode.Parse(a.ToJsonString()),
                            b is null ? null : JsonNode.Parse(b.ToJsonString()));

    internal static string Base36(long value)
    {
        // Zero and negative values all give "0".
        if (value <= 0)
        {
            return "0";
        }
        // Digits come out least significant first, and the stack reverses them.
        var digits = new Stack<char>();
        while (value > 0)
        {
            digits.Push("0123456789abcdefghijklmnopqrstuvwxyz"[(int)(value % 36)]);
            value /= 36;
        }
        return new string(digits.ToArray());
    }

    private static string? Id(JsonObject offer) =>
        (offer["id"] as JsonValue) is { } value && value.TryGetValue<string>(out var id) && id.Length > 0 ? id : null;

    private static int? Int(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }
        // Tries int, then a whole double inside int range, then a raw number element. For example,
        // 1e3 gives 1000, while 1.5 and strings give null.
        if (value.TryGetValue<int>(out var whole))
        {
            return whole;
        }
        // Goes through JsonElement too: some dialects store 1000.0 or 1e3.
        if (value.TryGetValue<double>(out var real) && real == Math.Floor(real)
            && real is >= int.MinValue and <= int.MaxValue)
        {
            return (int)real;
        }
        return value.TryGetValue<JsonElement>(out var element) && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt32(out var number) ? number : null;
    }

    public static string ConfirmationText(ExtrasTierPlan plan, string kindLabel)
    {
        // The header and a blank line come first, and each later section appears only when it has
        // entries.
        var lines = new List<string>
        {
            Loc.F("Admin_Tiers_ConfirmHeader", kindLabel, plan.BaseLabel, FormatCoins(plan.BasePrice), plan.BaseOfferId),
            ""
        };
        var created = plan.Tiers.Where(t => t.Change == ExtrasTierChange.Created).ToList();
        var changed = plan.Tiers.Where(t => t.Change == ExtrasTierChange.Changed).ToList();
        if (created.Count > 0)
        {
            lines.Add(Loc.T("Admin_Tiers_ConfirmCreated"));
            lines.AddRange(created.Select(t => $"  • {t.OfferId} · {FormatCoins(t.Price)} · {FormatSpecies(t.Species)}"));
        }
        if (changed.Count > 0)
        {
            lines.Add(Loc.T("Admin_Tiers_ConfirmChanged"));
            lines.AddRange(changed.Select(t => $"  • {t.OfferId} · {FormatCoins(t.Price)} · {FormatSpecies(t.Species)}"));
        }
        if (plan.Removed.Count > 0)
        {
            lines.Add(Loc.T("Admin_Tiers_ConfirmRemoved"));
            lines.AddRange(plan.Removed.Select(r => $"  • {r.OfferId} · {FormatCoins(r.Cost)}"));
        }
        // The notice appears only when ChangesAldaDex is false, not when it is null.
        if (plan.ChangesAldaDex == false)
        {
            lines.Add(Loc.T("Admin_Tiers_ConfirmNoChange"));
        }
        var existing = plan.Tiers.Where(t => t.Change == ExtrasTierChange.Unchanged).ToList();
        if (existing.Count > 0)
        {
            lines.Add(Loc.T("Admin_Tiers_ConfirmExisting"));
            lines.AddRange(existing.Select(t => $"  • {t.OfferId} · {FormatCoins(t.Price)} · {FormatSpecies(t.Species)}"));
        }
        lines.Add("");
        lines.Add(Loc.F("Admin_Tiers_ConfirmBase", FormatCoins(plan.BasePrice), FormatSpecies(plan.BaseSpecies)));
        lines.Add(Loc.T("Admin_Tiers_ConfirmOthersUnchanged"));
        // Lines are joined with "\n" only, with no trailing newline.
        return string.Join("\n", lines);
    }

    internal static string FormatCoins(int price) => Loc.F("Admin_Tiers_Coins", Loc.Number(price));
    /// <summary>
    /// An empty species list is shown as a dash.
    /// </summary>
    internal static string FormatSpecies(IReadOnlyList<string> species) => species.Count == 0 ? "–" : string.Join(", ", species);
}
