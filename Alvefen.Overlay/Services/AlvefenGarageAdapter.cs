using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Utils;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Converts the current garage payload (<see cref="GarageResponseDto"/>) into the JSON shape the
/// Alvefen overlay HTML dashboard consumes (root objects entries/capacity/rules).
/// </summary>
public static class AlvefenGarageAdapter
{

    /// <summary>Mutation display names from the entry's "mutations" array; empty when absent.</summary>
    public static IReadOnlyList<string> MutationNames(JsonNode? entry)
    {
        var arr = entry?["mutations"] as JsonArray;
        // Every array element must be a string node, or GetValue<string> throws.
        return (arr?.Select(n => n!.GetValue<string>()).ToArray()) ?? Array.Empty<string>();
    }

    /// <summary>
    /// Renders the entry's mutations as picture badges into <paramref name="panel"/> via
    /// <paramref name="createRow"/> (AI/paint.md §3). Returns the mutation count.
    /// </summary>
    public static int RenderMutations(JsonNode? entry, Panel panel, Func<string, UIElement> createRow)
    {
        // The panel is cleared first, so a re-render replaces the badges instead of appending to
        // them.
        panel.Children.Clear();
        var names = MutationNames(entry);
        foreach (var name in names)
        {
            // createRow receives the display text, and the raw name is passed alongside it.
            panel.Children.Add(
                LiveMutationPresentation.WithOriginalName(createRow(MutationNameText.Display(name)), name));
        }

        return names.Count;
    }

    /// <summary>Count label for a mutation summary line ("3 mutations", localized; the no-mutations text when none).</summary>
    public static string MutationLabel(int count) => count == 0 ? Loc.T("Side_NoMutations") : Loc.Plural("Ov_Mut_Count", count);

    /// <summary>
    /// A null garage builds just {"entries": []}, with no capacity or rules.
    /// </summary>
    public static JsonNode Build(GarageResponseDto? garage)
    {
        var entries = new JsonArray();
        // A null garage never flows into this adapter (SendLiveData bails on null) — the
        // dereferenced reads stay gated so even a null garage builds an empty roster.
        if (garage is not null)
        {
        foreach (var slot in garage.Slots)
        {
            // mutationCount is always present (0 when the list is null). The "mutations" array is
            // added only when it has entries.
            var entry = new JsonObject
            {
                ["id"] = slot.Id,
                ["species"] = slot.Species,
                ["gender"] = slot.Gender,
                ["mutationCount"] = slot.MutationNames?.Count ?? 0
            };
            // Optional stats are added only when they have a value and are never written as JSON
            // null.
            if (slot.Growth is { } growth) entry["growth"] = growth;
            if (slot.Health is { } health) entry["health"] = health;
            if (slot.Hunger is { } hunger) entry["hunger"] = hunger;
            if (slot.Thirst is { } thirst) entry["thirst"] = thirst;
            if (slot.Stamina is { } stamina) entry["stamina"] = stamina;
            if (slot.IsPrimeElder is { } isPrimeElder) entry["isPrimeElder"] = isPrimeElder;
            // Only a null name is skipped; any other string is sent as is.
            if (slot.Name is not null) entry["name"] = slot.Name;
            if (slot.MutationNames is { Count: > 0 } muts)
            {
                entry["mutations"] = new JsonArray(muts.Select(n => (JsonNode)n).ToArray());
            }

            entries.Add(entry);
        }
        }

        var root = new JsonObject { ["entries"] = entries };

        var cap = garage?.Capacity;
        if (cap is not null)
        {
            // Capacity is sent only when Max is known; Used is sent as delivered.
            if (cap.Max is { } max)
            {
                root["capacity"] = new JsonObject { ["used"] = cap.Used, ["max"] = max };
            }
        }

        var rules = garage?.Rules;
        if (rules is not null)
        {
            // Only known limits are sent; the HTML leaves missing ones unchecked.
            var r = new JsonObject();
            // Limits that are null, 0 or negative are dropped. For example, ParkCost 0 sends no
            // "parkCost".
            static void Put(JsonObject o, string name, int? value) { if (value is > 0) o[name] = value.Value; }
            Put(r, "parkDelaySec", rules.ParkDelaySec);
            Put(r, "parkMinDistanceM", rules.ParkMinDistanceM);
            Put(r, "restoreMinDistanceM", rules.RestoreMinDistanceM);
            Put(r, "parkCost", rules.ParkCost);
            Put(r, "unparkCost", rules.UnparkCost);

            // "rules" is left out entirely when no limit survives.
            if (r.Count > 0)
            {
                root["rules"] = r;
            }
        }

        return root;
    }
}
