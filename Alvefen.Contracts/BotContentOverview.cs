/*
 * Turns content registry items, custom embeds and synced guild data into the category-and-card
 * overview the customer UI renders. Build walks the fixed Categories in order, then appends
 * registry groups with no fixed entry, then optionally one category of custom embeds. Each
 * registry item becomes a card through the local SystemCard, which looks up presentation data in
 * System and matches its channel key against the guild's normalized text channel names. Custom
 * embeds go through CustomCard, which derives a status from enabled state, channel, last publish
 * outcome and pending changes; Shorten and Normalize are shared helpers.
 */
namespace Alvefen.Contracts;

/// <summary>
/// "What the bot shows" — turns the raw platform facts (content registry,
/// custom embeds, synced Discord structure) into the plain-language cards the
/// customer UI renders. The registry and embeds stay the single source of
/// truth; this is only the customer-facing view of them.
/// </summary>
public static class BotContentOverview
{
    /// <summary>
    /// Used both as the custom category's key and as the Category and CategoryGroup of every custom
    /// card.
    /// </summary>
    public const string CustomCategory = "custom";

    /// <summary>What each registry group means for the person clicking a button.</summary>
    public static readonly IReadOnlyDictionary<string, SystemInfo> System = new Dictionary<string, SystemInfo>
    {
        ["hub.user-panel"]     = new("👤", "Links zum User Panel, Overlay-Download und zur Account-Verknüpfung.", "user-panel"),
        ["hub.steam-connect"]  = new("🔗", "Spieler verbinden Discord und Steam – per Login oder Code.", "steam-connect"),
        ["hub.dino-garage"]    = new("🦖", "Öffnet die persönliche Dino-Garage des Spielers.", "dino-garage"),
        ["hub.marketplace"]    = new("🛒", "Kopf des Marktplatzes – die Angebote erscheinen darunter.", "marketplace"),
        ["hub.prime-check"]    = new("👑", "Zeigt den Prime-Fortschritt des aktiven Dinos.", "prime-check"),
        ["ticket.panel"]       = new("🎫", "Öffentliches Panel mit dem Button „Ticket erstellen“.", "ticket-support"),
        ["marketplace.listing"] = new("📦", "Vorlage für Marktplatz-Angebote mit automatisch erzeugten Dino-Daten.", "marketplace"),
    };

    /// <summary>
    /// Group is compared exactly, case included, with each item's Definition.Group; the array order
    /// is the order of these categories in the result.
    /// </summary>
    private static readonly (string Group, string Key, string Name, string Description)[] Categories =
    {
        ("Player Hub", "hub", "Player Hub", "Die festen Panels für deine Spieler: Konto, Garage, Marktplatz und Prime-Check."),
        ("Tickets", "tickets", "Tickets", "Der Einstieg in deinen Support."),
        ("Marketplace", "marketplace", "Marketplace", "Die Vorlage für jedes einzelne Angebot im Marktplatz."),
    };

    public static BotContentOverviewDto Build(
        string guildId,
        IReadOnlyList<DiscordContentItemDto> systemItems,
        IReadOnlyList<CustomerEmbedDto> embeds,
        CustomerDiscordGuildInfoDto? guild,
        bool customEmbeds = true)
    {
        // guild! below is reached only when synced is true, which already requires guild to be
        // non-null.
        var synced = guild is { Synced: true };
        var botInGuild = synced && guild!.BotInGuild;
        var builtIn = guild?.BuiltInProfile ?? false;
        // Pairs each text or announcement channel's normalized name with its real name; with no
        // guild the list is empty, so no channel ever resolves.
        var channelNames = guild?.Channels
            .Where(c => c.Type is "text" or "announcement")
            .Select(c => (Normalize(c.Name), c.Name)).ToList() ?? [];

        var categories = new List<BotContentCategoryDto>();

        // The fixed systems — each its own sub-category.
        foreach (var (group, key, name, description) in Categories)
        {
            // Cards keep the order of systemItems; a fixed category with no matching items is left
            // out entirely.
            var cards = systemItems
                .Where(i => i.Definition.Group == group)
                .Select(SystemCard)
                .ToList();
            if (cards.Count > 0) categories.Add(new(key, name, description, cards));
        }

        // Anything the registry ships that has no overview home yet still gets
        // a card, so a new system never needs a dashboard change to appear.
        var known = Categories.Select(c => c.Group).ToHashSet();
        // Unknown groups follow the fixed ones in order of first appearance, keyed by the
        // lower-cased group name and with an empty description.
        foreach (var group in systemItems.Where(i => !known.Contains(i.Definition.Group))
                                         .GroupBy(i => i.Definition.Group))
            categories.Add(new(group.Key.ToLowerInvariant(), group.Key, "",
                group.Select(SystemCard).ToList()));

        // Custom embeds — their own sub-category.
        if (customEmbeds)
        {
            // Added even when there are no embeds, giving an empty card list; names are sorted
            // ignoring case under the current culture.
            categories.Add(new(CustomCategory, "Eigene Embeds",
                "Frei gestaltete Nachrichten — Regeln, Ankündigungen, Infos und mehr.",
                embeds.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).Select(CustomCard).ToList()));
        }

        return new BotContentOverviewDto(guildId, botInGuild, synced, categories);

        BotContentCardDto SystemCard(DiscordContentItemDto item)
        {
            var def = item.Definition;
            // Keys absent from System get a generic icon, a shortened registry description and an
            // empty ChannelKey, so the missing-channel check below never applies to them.
            var info = System.GetValueOrDefault(def.Key)
                       ?? new SystemInfo("🧩", Shorten(def.Description, 110), "");
            // A channel system without its channel is missing — the one state
            // that needs "send" rather than a reassuring "fine".
            var resolvedChannel = channelNames.FirstOrDefault(c => c.Item1 == info.ChannelKey).Item2;
            // On a built-in community a missing ticket panel channel is not
            // reported as missing.
            var optional = def.Key == "ticket.panel" && resolvedChannel is null && builtIn;
            // Requires sync and bot presence, so those error states take precedence over a missing
            // channel.
            var missing = synced && botInGuild && resolvedChannel is null && !optional && info.ChannelKey.Length > 0;

            string status; string? outcome;
            // Status precedence is: no synced data, bot absent, channel missing, otherwise active
            // with no outcome text.
            if (!synced) { status = "error"; outcome = "Noch keine Discord-Daten — „Discord-Daten aktualisieren“."; }
            else if (!botInGuild) { status = "error"; outcome = "Der Alvefen-Bot ist nicht in diesem Discord-Server."; }
            else if (missing)
            {
                status = "channel-missing";
                outcome = $"Kein Kanal #{info.ChannelKey} gefunden — unter „Ticket-System & Einrichtung“ anlegen lassen.";
            }
            else { status = "active"; outcome = null; }

            // Enabled and Published are always true for registry cards; Locked reflects whether an
            // override exists.
            return new(
                Key: "system:" + def.Key,
                Category: "system",
                CategoryGroup: def.Group,
                Icon: info.Icon,
                Name: def.Label,
                Description: info.Summary,
                Channel: resolvedChannel,
                ChannelMissing: missing,
                Note: optional ? "Fest eingerichtet" : null,
                Status: status,
                Headline: BotContentStatus.Label(status),
                Outcome: outcome,
                Locked: item.Override is not null,
                Enabled: true,
                Published: true,
                UpdatedAt: item.UpdatedAt,
                UpdatedBy: item.UpdatedBy,
                SystemKey: def.Key,
                EmbedId: null,
                Color: item.Effective.Color);
        }
    }

    /// <summary>One custom embed as a customer reads it.</summary>
    public static BotContentCardDto CustomCard(CustomerEmbedDto e)
    {
        // May yield null; every use below goes through ?. with a fallback.
        var template = CustomerEmbedTemplates.Find(e.Template);
        var published = e.PublishedMessageId is not null;
        // A null outcome counts as never attempted, not failed; any other value outside the three
        // success values counts as failed.
        var failed = e.LastPublishOutcome is not null && e.LastPublishOutcome is not ("posted" or "updated" or "current");

        string status; string? outcome;
        // Precedence is disabled, missing channel, failed send, published (draft if changed since
        // sending, else active), then unpublished.
        if (!e.Enabled) { status = "disabled"; outcome = "Deaktiviert — wird nicht gesendet."; }
        else if (e.ChannelMissing) { status = "channel-missing"; outcome = "Der gewählte Channel existiert nicht mehr. Bitte einen neuen auswählen."; }
        else if (failed) { status = "error"; outcome = "Das letzte Senden ist fehlgeschlagen — Details im Editor."; }
        else if (published)
        {
            (status, outcome) = e.Changed
                ? ("draft", "Seit dem letzten Senden geändert — Discord zeigt noch die alte Fassung.")
                : ("active", null);
        }
        else { status = "unpublished"; outcome = e.ChannelId is null ? "Noch kein Channel gewählt." : null; }

        // With a title this reads as, for example, "Rules · Server rules", or "Embed · …" without
        // a template; with no title the template description or a default sentence is used.
        var title = e.Content.Title is { Length: > 0 }
            ? $"{template?.Name ?? "Embed"} · {e.Content.Title}"
            : template?.Description ?? "Eigenes Embed.";

        // Custom cards are always locked; the channel shown falls back from the chosen name to the
        // name last published to, and is null when the channel is missing.
        return new(
            Key: "custom:" + e.Id,
            Category: CustomCategory,
            CategoryGroup: CustomCategory,
            Icon: TemplateIcon(e.Template),
            Name: e.Name,
            Description: Shorten(title, 110),
            Channel: e.ChannelMissing ? null : (e.ChannelName ?? e.PublishedChannelName),
            ChannelMissing: e.ChannelMissing,
            Note: null,
            Status: status,
            Headline: BotContentStatus.Label(status),
            Outcome: outcome,
            Locked: true,
            Enabled: e.Enabled,
            Published: published,
            UpdatedAt: e.UpdatedAt,
            UpdatedBy: e.UpdatedBy,
            SystemKey: null,
            EmbedId: e.Id,
            Color: e.Content.Color);
    }

    /// <summary>The icon shown on a custom embed's card, by its starter layout.</summary>
    public static string TemplateIcon(string template) => template switch
    {
        "serverstatus" => "🟢",
        "welcome" => "👋",
        "rules" => "📜",
        "support" => "🛟",
        "tickets" => "🎫",
        "links" => "🔗",
        "info" => "ℹ\uFE0F",
        "announcement" => "📣",
        _ => "✨",
    };

    /// <summary>Short single-line summary for a card, broken at a word boundary.</summary>
    public static string Shorten(string text, int max = 110)
    {
        // Example with max 110 and a 150-character line whose last space at or before index 110 is
        // at 98: the first 98 characters are kept, trailing commas, semicolons, dashes and spaces
        // are trimmed, and " …" is appended.
        var line = text.Trim();
        if (line.Length <= max) return line;
        // Searches backwards from index max, which is valid because the line is longer than max
        // here.
        var cut = line.LastIndexOf(' ', max);
        // A space at index 40 or earlier, or none at all (-1), gives a hard cut at max, so words
        // may be split.
        return line[..(cut > 40 ? cut : max)].TrimEnd(',', ';', ' ', '—', '-') + " …";
    }

    /// <summary>
    /// Lower-cases, keeps only ASCII letters, digits and hyphens, then trims outer hyphens:
    /// "📜-Rules!" becomes "rules".
    /// </summary>
    public static string Normalize(string name)
        => new string(name.ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray()).Trim('-');

    /// <summary>Presentation metadata for a registry group, keyed by group.</summary>
    public sealed record SystemInfo(string Icon, string Summary, string ChannelKey);
}
