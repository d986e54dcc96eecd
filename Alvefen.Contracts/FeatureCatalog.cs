/*
 * Holds the fixed catalog of selectable customer features and numeric limits, with lookups and
 * dependency checks over it. The two public lists are the source data. Private dictionaries with
 * case-sensitive keys are built from them once, when the class is first used. Find, FindLimit,
 * IsKnown and Label read those dictionaries and return null, false or the key itself for null,
 * unknown or retired keys. BrokenDependencies checks a set of enabled keys against each feature's
 * Requires list, and DescribeBroken turns its result into readable text through Label.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Wählbare Kunden-Features des Alvefen Overlay. Der Katalog wird Plänen zugewiesen.
/// </summary>
public sealed record FeatureDefinition(
    string Key,
    string DisplayName,
    string Description,
    FeatureCategory Category,
    IReadOnlyList<string> Requires,
    bool CustomerConfigurable,
    bool OverlayFeature,
    bool IncludedInNewPlans);

/// <summary>
/// Zahlenlimits: numerische Grenzen eines Kunden (Server, Discord-Embeds). Wert null = unbegrenzt.
/// Der Katalog gibt nur die Standardwerte vor.
/// </summary>
public sealed record LimitDefinition(
    string Key,
    string DisplayName,
    string Description,
    string Unit,
    int? DefaultValue,
    string? RequiresFeature);

/// <summary>
/// Static data and pure functions only, so every caller sees the same catalog and no instance state
/// exists.
/// </summary>
public static class FeatureCatalog
{
    /// <summary>
    /// Entry order matters: BrokenDependencies and Dependents return results in this order.
    /// Requires holds the keys of other entries here, and nothing in this class checks that those
    /// keys exist.
    /// </summary>
    public static readonly IReadOnlyList<FeatureDefinition> Features =
    [
        // Overlay – das Produkt Alvefen selbst.
        new("dashboard", "Overlay Core", "Das Alvefen Overlay selbst: Dashboard, Karte (über AldaDex) und Spielerdaten.",
            FeatureCategory.Overlay, Array.Empty<string>(), CustomerConfigurable: false, OverlayFeature: true, IncludedInNewPlans: true),
        new("garage", "Garage", "Dinos parken, wiederherstellen und tauschen.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("dino_shop", "Dino-Shop", "Dinos im Overlay kaufen.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("skin", "Skin Editor", "Skin Editor (F7) und Skin-Shop im Overlay.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("voice", "Voice", "Voice-Kommunikation im Alvefen Overlay.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: false),
        new("extras", "Extras-Shop", "Extras im Overlay-Shop: AldaDex-Aktionen wie Wachstum und Kadaver-Drop.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("extras.growth", "Extras: Wachstum", "Spieler kaufen Wachstum für ihren aktuellen Dino.",
            FeatureCategory.Overlay, ["dashboard", "extras"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("extras.carcass", "Extras: Kadaver-Drop", "Spieler kaufen einen Kadaver, der vor ihrem Dino erscheint.",
            FeatureCategory.Overlay, ["dashboard", "extras"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),
        new("quests", "Quests", "Quest-Tab im Overlay: tägliche, wöchentliche und monatliche AldaDex-Quests mit Fortschritt.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: false),
        new("groups", "Gruppen", "Gruppen-Tab im Overlay: Spieler gründen Gruppen, laden ein und sprechen mit Voice kartenweit im Gruppenfunk.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: false),
        new("support", "Support-Tickets", "Spieler erstellen und beantworten Support-Tickets im Overlay.",
            FeatureCategory.Overlay, ["dashboard"], CustomerConfigurable: true, OverlayFeature: true, IncludedInNewPlans: true),

        // Discord – Connector, Player Hub, Bot-Inhalte.
        new("discord", "Discord", "Discord-Integration: Server verbinden, Player Hub, Ticket-System und Bot-Inhalte.",
            FeatureCategory.Discord, Array.Empty<string>(), CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: true),
        new("discord.embeds", "Eigene Discord-Embeds", "Eigene Embeds gestalten und im eigenen Discord veröffentlichen.",
            FeatureCategory.Discord, ["discord"], CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: true),
        new("discord.shop", "Discord-Shop", "Eigener Shop im Discord: Spieler kaufen Ingame-Währung direkt beim Serverbetreiber (Verkäufer und PayPal-Zahlungsempfänger).",
            FeatureCategory.Discord, ["discord"], CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: false),

        // Branding.
        new("branding.basic", "Branding Basis", "Anzeigename und Akzentfarbe.",
            FeatureCategory.Branding, Array.Empty<string>(), CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: false),
        new("branding.logo", "Branding Logo", "Eigenes Logo.",
            FeatureCategory.Branding, ["branding.basic"], CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: false),
        new("branding.full", "Branding Erweitert", "Zweitfarbe und Overlay-Titel.",
            FeatureCategory.Branding, ["branding.basic"], CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: false),
        new("branding.white_label", "White Label", "Blendet den Hinweis „Powered by Alvefen“ aus.",
            FeatureCategory.Branding, Array.Empty<string>(), CustomerConfigurable: false, OverlayFeature: false, IncludedInNewPlans: false),
    ];

    /// <summary>Zahlenlimits eines Kunden. Ein Wert null bedeutet unbegrenzt.</summary>
    public static readonly IReadOnlyList<LimitDefinition> Limits =
    [
        new("servers.max", "Server", "Aktive Spielserver dieses Kunden.", "Server", null, null),
        new("discord.embeds.max", "Discord-Embeds", "Eigene Discord-Embeds des Kunden (alle Discord-Server zusammen).", "Embeds", null, "discord.embeds"),
    ];

    /// <summary>
    /// Frühere Feature-Schlüssel, die nicht mehr im Katalog stehen.
    /// </summary>
    public static readonly IReadOnlyList<string> Retired =
        ["map"];

    /// <summary>
    /// Static initializers run in text order, so this must stay below Features; placed above it,
    /// Features would still be null and ToDictionary would throw. A duplicate Key throws while the
    /// class is first loaded, which makes every later use of FeatureCatalog fail.
    /// </summary>
    private static readonly Dictionary<string, FeatureDefinition> ByKey =
        Features.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>
    /// Built the same way as ByKey, with the same unique-key and ordering rules applied to Limits.
    /// </summary>
    private static readonly Dictionary<string, LimitDefinition> LimitByKey =
        Limits.ToDictionary(l => l.Key, StringComparer.Ordinal);

    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key. Unknown keys
    /// and retired keys such as "map" give null.
    /// </summary>
    public static FeatureDefinition? Find(string? key) =>
        key is not null && ByKey.TryGetValue(key, out var definition) ? definition : null;

    /// <summary>
    /// Same pattern as Find. For example, "discord.embeds.max" returns the limit whose
    /// RequiresFeature is "discord.embeds".
    /// </summary>
    public static LimitDefinition? FindLimit(string? key) =>
        key is not null && LimitByKey.TryGetValue(key, out var definition) ? definition : null;

    /// <summary>
    /// Matching is ordinal, so "Garage" is unknown while "garage" is known.
    /// </summary>
    public static bool IsKnown(string? key) =>
        key is not null && ByKey.ContainsKey(key);

    /// <summary>Anzeigename eines Features, sonst der Schlüssel selbst.</summary>
    public static string Label(string key) =>
        Find(key)?.DisplayName ?? key;

    /// <summary>
    /// Undefined enum values fall back to ToString, so a cast value with no named member shows as
    /// its number.
    /// </summary>
    public static string CategoryLabel(FeatureCategory category) => category switch
    {
        FeatureCategory.Overlay => "Overlay",
        FeatureCategory.Discord => "Discord",
        FeatureCategory.Branding => "Branding",
        _ => category.ToString()
    };

    /// <summary>
    /// Liefert die aktiven Features, denen benötigte Features fehlen, jeweils mit den fehlenden Schlüsseln.
    /// </summary>
    public static IReadOnlyList<(string Key, IReadOnlyList<string> Missing)> BrokenDependencies(
        IEnumerable<string> enabled)
    {
        // Ordinal matching, as in the catalog. Duplicate enabled keys collapse into one entry.
        var set = enabled.ToHashSet(StringComparer.Ordinal);
        // Iterates the catalog, not the input, so unknown enabled keys are ignored. Only direct
        // Requires entries are checked. Example: enabled {"extras.growth"} gives one entry
        // ("extras.growth", ["dashboard", "extras"]), while {"dashboard", "garage"} gives an empty
        // list.
        return Features
            .Where(f => set.Contains(f.Key))
            .Select(f => (f.Key, Missing: (IReadOnlyList<string>)f.Requires.Where(r => !set.Contains(r)).ToList()))
            .Where(x => x.Missing.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Schlüssel aller Features, die das angegebene Feature voraussetzen.
    /// </summary>
    public static IReadOnlyList<string> Dependents(string key) =>
        Features.Where(f => f.Requires.Contains(key)).Select(f => f.Key).ToList();

    /// <summary>
    /// Writes one sentence per broken feature, joined by spaces, and maps both keys and missing
    /// keys through Label. Example: ("extras.growth", ["extras"]) becomes "Extras: Wachstum
    /// benötigt Extras-Shop." An empty list gives an empty string.
    /// </summary>
    public static string DescribeBroken(IReadOnlyList<(string Key, IReadOnlyList<string> Missing)> broken) =>
        string.Join(" ", broken.Select(b => $"{Label(b.Key)} benötigt {string.Join(", ", b.Missing.Select(Label))}."));
}
