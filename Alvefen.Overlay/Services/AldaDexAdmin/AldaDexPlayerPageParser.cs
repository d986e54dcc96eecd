/*
 * Turns the props JSON of up to four page components in an RSC payload into a
 * PlayerAdminPageState, and supplies the slot rules that state is checked against. Parse takes a
 * mutation catalog and species list, then reads four groups of four slot keys from the editor's
 * "current" object. It keeps the groups only when every slot is empty or names a catalog entry.
 * Stamina and nutrition numbers are read on their own. AldaDexMutationCatalog normalises empty
 * slots to None and converts server groups into a fixed 4×4 editor shape.
 */
using System.Text.Json;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record MutationGroups
{
    public MutationGroups(IReadOnlyList<string> Active, IReadOnlyList<string> Parent, IReadOnlyList<string> ElderA, IReadOnlyList<string> ElderB)
    {
        this.Active = Active; this.Parent = Parent; this.ElderA = ElderA; this.ElderB = ElderB;
    }

    public IReadOnlyList<string> Active { get; init; }
    public IReadOnlyList<string> Parent { get; init; }
    public IReadOnlyList<string> ElderA { get; init; }
    public IReadOnlyList<string> ElderB { get; init; }
    /// <summary>
    /// Order matters: ToEditorGroups reports an overflowing group by its index in this sequence, so
    /// 0 is Active, 1 Parent, 2 ElderA and 3 ElderB.
    /// </summary>
    public IEnumerable<IReadOnlyList<string>> All => [Active, Parent, ElderA, ElderB];

    public void Deconstruct(out IReadOnlyList<string> Active, out IReadOnlyList<string> Parent, out IReadOnlyList<string> ElderA, out IReadOnlyList<string> ElderB)
    {
        Active = this.Active; Parent = this.Parent; ElderA = this.ElderA; ElderB = this.ElderB;
    }
}

public sealed record StaminaState(double? Stamina, double? MaxStamina);
public sealed record NutritionState(double? Carb, double? Protein, double? Lipid);
public sealed record PlayerAdminPageState(IReadOnlyList<string> MutationCatalog, MutationGroups Current, IReadOnlyList<string> GarageSpecies, bool LiveMutationEditorPresent = false, StaminaState Stamina = null, NutritionState Nutrition = null);

public static class AldaDexMutationCatalog
{
    public const string None = "None";
    public const int SlotsPerGroup = 4;

    public static readonly IReadOnlyList<string> ActiveKeys = ["mut_slot1", "mut_slot2", "mut_slot3", "mut_slot4"];
    public static readonly IReadOnlyList<string> ParentKeys = ["mut_parent1", "mut_parent2", "mut_parent3", "mut_parent4"];
    public static readonly IReadOnlyList<string> ElderAKeys = ["mut_elder1a", "mut_elder2a", "mut_elder3a", "mut_elder4a"];
    public static readonly IReadOnlyList<string> ElderBKeys = ["mut_elder1b", "mut_elder2b", "mut_elder3b", "mut_elder4b"];

    /// <summary>
    /// Only the exact string "None" passes as empty here, while IsEmptySlot also accepts blank and
    /// any-case "none"; callers such as Group normalise first. Other values need an exact match
    /// through the collection's Contains.
    /// </summary>
    public static bool IsAllowedSlotValue(IReadOnlyCollection<string> catalog, string value)
        => value == None || (value != null && catalog.Contains(value));

    /// <summary>
    /// The group count is checked against SlotsPerGroup as well, so exactly four groups of four
    /// slots are required; a null group, a wrong length or one disallowed value fails the whole
    /// set.
    /// </summary>
    public static bool AreValidGroups(IReadOnlyCollection<string> catalog,
        params IReadOnlyList<string>[] groups)
        => groups.Length == SlotsPerGroup && groups.All(g => g != null && g.Count == SlotsPerGroup && g.All(v => IsAllowedSlotValue(catalog, v)));

    public static IReadOnlyList<string> EmptyGroup()
        => Enumerable.Repeat(None, SlotsPerGroup).ToList();

    /// <summary>
    /// Null, whitespace and "none" in any case with surrounding spaces count as empty, so " NONE "
    /// is empty.
    /// </summary>
    public static bool IsEmptySlot(string value)
        => string.IsNullOrWhiteSpace(value)
           || string.Equals(value.Trim(), None, StringComparison.OrdinalIgnoreCase);

    /// <summary>Mutace výhradně v prvních 4 slotech → 4 editor sloty (doplní None).
    /// null = skupina má reálnou(é) mutaci(e) na slotu 5+ a nejde editovat v editoru.</summary>
    public static IReadOnlyList<string> ToEditorSlots(IReadOnlyList<string> group)
    {
        // Example: ["A", "none", " "] gives ["A", "None", "None", "None"], padding short groups.
        // ["A", "None", "None", "None", "B"] gives null because of "B" at index 4. Real values are
        // copied untrimmed.
        if (group.Skip(SlotsPerGroup).Any(m => !IsEmptySlot(m))) return null;
        return Enumerable.Range(0, SlotsPerGroup)
            .Select(i => i < group.Count && !IsEmptySlot(group[i]) ? group[i] : None)
            .ToList();
    }

    /// <summary>Skupiny ze serveru → editorový tvar 4×4.
    /// Když některá skupina má mutaci na slotu 5+, vrací null + info o ní (nelze bezpečně zapsat).</summary>
    public static MutationGroups ToEditorGroups(MutationGroups groups, out int overflowGroup, out int overflowCount)
    {
        // -1 and 0 mean no overflow. On a null result they name the first failing group and count
        // every real mutation in it. For Parent = ["A", "None", "None", "None", "B"] that is group
        // 1 with count 2.
        overflowGroup = -1; overflowCount = 0;
        var all = groups.All.ToList();
        var editorGroups = new List<IReadOnlyList<string>>(4);
        for (var i = 0; i < all.Count; i++)
        {
            var e = ToEditorSlots(all[i]);
            if (e == null) { overflowGroup = i; overflowCount = RealMutations(all[i]).Count; return null; }
            editorGroups.Add(e);
        }
        // Reached only after all four groups converted, so indices 0 to 3 exist.
        return new MutationGroups(editorGroups[0], editorGroups[1], editorGroups[2], editorGroups[3]);
    }

    /// <summary>Reálné mutace (bez "None") v daném pořadí slotů.</summary>
    public static IReadOnlyList<string> RealMutations(IEnumerable<string> slots)
        => slots?.Where(s => !IsEmptySlot(s)).Select(s => s.Trim()).ToList() ?? [];
}

public static class AldaDexSpecies
{
    public static string Display(string value)
    {
        // Only one prefix is removed: "ABP_X_C" and "BP_X_C" both become "X", and blank input
        // gives "".
        if (string.IsNullOrWhiteSpace(value)) return "";
        var t = value.Trim();
        if (t.StartsWith("ABP_", StringComparison.Ordinal)) t = t[4..];
        else if (t.StartsWith("BP_", StringComparison.Ordinal)) t = t[3..];
        if (t.EndsWith("_C", StringComparison.Ordinal)) t = t[..^2];
        return t;
    }
}

public static class AldaDexPlayerPageParser
{
    public static PlayerAdminPageState Parse(AldaDexRscPayload payload)
    {
        var editorJson = payload.FindComponentPropsJson("LiveMutationEditor");
        var garageJson = payload.FindComponentPropsJson("PlayerGarageCard");
        var staminaJson = payload.FindComponentPropsJson("StaminaEditor");
        var nutritionJson = payload.FindComponentPropsJson("NutritionEditor");
        // Null here means none of the four components is on the page, which is distinct from a
        // page that has only some of them.
        if (editorJson == null && garageJson == null && staminaJson == null && nutritionJson == null) return null;
        // Malformed JSON in any component discards the whole result, not just that component's
        // part.
        try
        {
            IReadOnlyList<string> catalog = null;
            JsonElement? editorCurrent = null;
            // editorCurrent is a JsonElement that still reads from editorProps, so this document
            // stays undisposed until current is built at the end of the block. garageProps can be
            // disposed inside its branch because only copied strings leave it.
            using var editorProps = editorJson == null ? null : JsonDocument.Parse(editorJson, new JsonDocumentOptions { MaxDepth = 256 });
            if (editorProps != null)
            {
                catalog = StringList(editorProps.RootElement, "mutations");
                if (editorProps.RootElement.TryGetProperty("current", out var editorCurrentElement) && editorCurrentElement.ValueKind == JsonValueKind.Object)
                    editorCurrent = editorCurrentElement;
            }

            // garageSpecies defaults to empty, so the state never carries a null species list.
            IReadOnlyList<string> garageCatalog = null, garageSpecies = [];
            if (garageJson is not null)
            {
                using var garageProps = JsonDocument.Parse(garageJson, new JsonDocumentOptions { MaxDepth = 256 });
                garageCatalog = StringList(garageProps.RootElement, "mutations");
                garageSpecies = StringList(garageProps.RootElement, "species") ?? [];
            }

            // The editor's catalog wins. The garage list is used only when the editor's is absent
            // or rejected by StringList.
            var effectiveCatalog = catalog ?? garageCatalog ?? [];
            MutationGroups current = null;
            // current stays null unless the editor has a "current" object, the catalog is
            // non-empty and all four groups are valid. One bad slot in any group discards all
            // four.
            if (editorCurrent is not null && effectiveCatalog.Count > 0)
            {
                var editor = editorCurrent!.Value;
                var active = Group(editor, AldaDexMutationCatalog.ActiveKeys, effectiveCatalog);
                var parent = Group(editor, AldaDexMutationCatalog.ParentKeys, effectiveCatalog);
                var elderA = Group(editor, AldaDexMutationCatalog.ElderAKeys, effectiveCatalog);
                var elderB = Group(editor, AldaDexMutationCatalog.ElderBKeys, effectiveCatalog);
                if (active != null && parent != null && elderA != null && elderB != null)
                    current = new MutationGroups(active, parent, elderA, elderB);
            }
            StaminaState stamina = null; NutritionState nutrition = null;
            // These use default parser options. A missing or non-numeric field becomes null inside
            // the state rather than failing the parse.
            if (staminaJson != null) { using var p = JsonDocument.Parse(staminaJson); stamina = new StaminaState(Number(p.RootElement, "stamina"), Number(p.RootElement, "maxStamina")); }
            if (nutritionJson != null) { using var p = JsonDocument.Parse(nutritionJson); nutrition = new NutritionState(Number(p.RootElement, "carb"), Number(p.RootElement, "protein"), Number(p.RootElement, "lipid")); }
            // LiveMutationEditorPresent only records that the editor component was found, even
            // when current is null.
            return new PlayerAdminPageState(effectiveCatalog, current, garageSpecies, editorJson is not null, stamina, nutrition);
        }
        catch (JsonException) { return null; }
    }

    private static IReadOnlyList<string> StringList(JsonElement root, string property)
    {
        // A missing property or a non-array value gives null, which lets the caller fall back to
        // another catalog.
        if (!root.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array) return null;
        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            // A single non-string or blank element rejects the entire list rather than being
            // skipped.
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())) return null;
            values.Add(item.GetString()!);
        }
        // An empty array also gives null. Duplicates are removed by ordinal comparison, keeping
        // first occurrences in order.
        return values.Count == 0 ? null : values.Distinct(StringComparer.Ordinal).ToList();
    }

    private static IReadOnlyList<string> Group(JsonElement current,
        IReadOnlyList<string> keys, IReadOnlyList<string> catalog)
    {
        var values = new List<string>();
        foreach (var key in keys)
        {
            // Every one of the four keys must be present; a missing key invalidates the group.
            if (!current.TryGetProperty(key, out var value)) return null;
            string v;
            switch (value.ValueKind)
            {
                // Surrounding whitespace is trimmed, so " none " is later normalised to None.
                case JsonValueKind.String: v = value.GetString().Trim();
                    break;
                case JsonValueKind.Null: v = "";
                    break;
                // Numbers, booleans, objects and arrays invalidate the group.
                default: return null;
            }
            if (AldaDexMutationCatalog.IsEmptySlot(v))
                v = AldaDexMutationCatalog.None;
            if (!AldaDexMutationCatalog.IsAllowedSlotValue(catalog, v))
                return null;
            values.Add(v);
        }
        return values;
    }

    private static double? Number(JsonElement root, string property)
        => root.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : null;
}
