/*
 * Defines a fixed catalog of official Discord embed templates, each with German text and English
 * variants, and the checks applied to edited versions of them. The static fields build on each
 * other in declaration order: the channel map and the value names produce the token list and the
 * preview values. Each catalog entry receives those, along with its button definitions, through
 * Item. Find looks up an entry by key, and ValidateOfficial runs the content rules of
 * ValidateSafety and then measures the merged and composed embed against a per-key character
 * budget. Errors come back as German messages in a list, which is empty when the content passes.
 */
using System.Text.RegularExpressions;

namespace Alvefen.Contracts;

public static class OfficialDiscordContentCatalog
{
    /// <summary>
    /// Embed colors as 24-bit RGB integers. Warning is used only by the known-issues entry, and
    /// Accent by every other entry that sets a color; the status entry sets none.
    /// </summary>
    public const int Accent = 0x22D3EE;
    public const int Warning = 0xF39C12;

    /// <summary>
    /// Maps each channel token name to its category and channel name. The keys also serve as
    /// {token} placeholders in the texts below; for example, {supportInfo} pairs with the
    /// support-info channel in the SUPPORT category.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Category, string Channel)> Channels =
        new Dictionary<string, (string, string)>
        {
            ["rules"] = ("START", "rules"), ["changelog"] = ("START", "changelog"), ["announcements"] = ("START", "announcements"),
            ["information"] = ("ALVEFEN", "information"), ["downloads"] = ("ALVEFEN", "downloads"),
            ["supportInfo"] = ("SUPPORT", "support-info"), ["support"] = ("SUPPORT", "support"), ["bugReports"] = ("SUPPORT", "bug-reports"), ["featureRequests"] = ("SUPPORT", "feature-requests"),
            ["general"] = ("COMMUNITY", "general"), ["showcase"] = ("COMMUNITY", "showcase"),
            ["customerDownloads"] = ("CUSTOMERS", "customer-downloads")
        };

    /// <summary>
    /// Token names that are not channels; their sample display values are filled in by Preview.
    /// </summary>
    public static readonly IReadOnlyList<string> Values = ["websiteLink", "panelLink", "overlayVersion", "statusIcon", "count"];
    /// <summary>
    /// The 12 channel keys followed by the 5 value names, 17 tokens in all, handed to every catalog
    /// entry. This field must stay declared after Channels and Values, because static initializers
    /// run in textual order and an earlier position would read them as null.
    /// </summary>
    private static readonly string[] AllTokens = [.. Channels.Keys, .. Values];
    /// <summary>
    /// Sample value for each token. Each channel key becomes its channel name with a leading '#',
    /// e.g. supportInfo becomes #support-info, and the five value tokens get fixed samples. The
    /// final ToDictionary would throw during type initialization if a value token ever repeated a
    /// channel key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Preview = Channels
        .ToDictionary(channel => channel.Key, channel => $"#{channel.Value.Channel}")
        .Concat(new Dictionary<string, string>
        {
            ["websiteLink"] = "[Website](https://getnexis.example)",
            ["panelLink"] = "[Kunden-Panel](https://panel.getnexis.example)",
            ["overlayVersion"] = "2.0.0",
            ["statusIcon"] = "🟢",
            ["count"] = "5"
        }).ToDictionary(x => x.Key, x => x.Value);

    /// <summary>
    /// Button definitions attached to the entries that use them. Their ids match the ids of the
    /// B(...) buttons in the default content; for example, link.download appears in both the
    /// welcome and downloads entries.
    /// </summary>
    private static readonly DiscordButtonDefinition SupportServer = new(
        "link.support-server", DiscordButtonKind.Link, "Support-Server", null, "Link",
        "Einladung zum Support-Server (leer = konfigurierte Support-URL; ohne URL kein Button).");
    private static readonly DiscordButtonDefinition Download = new(
        "link.download", DiscordButtonKind.Link, "Download herunterladen", "📥", "Link",
        "Offizieller Overlay-Download (leer = konfigurierte Download-URL; ohne URL kein Button).");
    /// <summary>
    /// The only Action button, offered only by the support-info entry, while the two link
    /// definitions are shared by the welcome and downloads entries.
    /// </summary>
    private static readonly DiscordButtonDefinition TicketCreate = new(
        "ticket.create", DiscordButtonKind.Action, "Ticket erstellen", "🎫", "Primary",
        "Öffnet die Ticket-Erstellung des Alvefen-Supports.");

    /// <summary>
    /// Ordered list of all official entries. It reads AllTokens, Preview and the three button
    /// definitions, so it must stay declared after them. The status, changelog, known-issues,
    /// roadmap and log entries pass allowFields: false, and the three log entries also pass
    /// allowImage: false.
    /// </summary>
    public static readonly IReadOnlyList<DiscordContentDefinitionInfo> All =
    [
        Item("official.welcome", "Start", "Willkommen", "#welcome — erste Nachricht für neue Mitglieder.", new DiscordEmbedContent(
            Title: "👋 Willkommen bei Alvefen",
            Description: "Alvefen ist das Multi-Server-Overlay für The Isle. Melde dich über Steam an und nutze servergebundene Features – präsentiert mit dem Branding deines Servers.",
            ImageUrl: null, Author: "Alvefen", Color: Accent, Footer: null, ThumbnailUrl: null,
            Fields:
            [
                F("Los geht's", "1. Lies {rules}\n2. Erfahre mehr in {information}\n3. Lade Alvefen über {downloads} herunter\n4. Hilfe? {supportInfo}", "Getting started", "1. Read {rules}\n2. Learn more in {information}\n3. Download Alvefen via {downloads}\n4. Need help? {supportInfo}"),
                F("📥 Downloads", "{downloads}", "📥 Downloads", "{downloads}", true),
                F("🛠 Support", "{supportInfo}", "🛠 Support", "{supportInfo}", true),
                F("📜 Updates", "{changelog}", "📜 Updates", "{changelog}", true),
                F("Community", "{general} · {showcase}", "Community", "{general} · {showcase}", true)
            ],
            Buttons: [B("link.support-server", "Support-Server", labelEn: "Support server"), B("link.download", "Download herunterladen", "📥", labelEn: "Download")],
            TitleEn: "👋 Welcome to Alvefen", DescriptionEn: "Alvefen is the multi-server overlay for The Isle. Sign in with Steam and use server-bound features – presented with your server's branding."), [SupportServer, Download]),

        Item("official.rules", "Start", "Regeln", "#rules — die Server-Regeln.", new DiscordEmbedContent(
            "📖 Alvefen Server-Regeln",
            "1. Behandle andere Mitglieder mit Respekt.\n2. Kein Spam oder Flooding.\n3. Keine Belästigung.\n4. Teile keine Zugangsdaten oder Tokens.\n5. Keine Raubkopien oder Leaks von Alvefen.\n6. Nutze für Hilfe {support}, {bugReports} oder {featureRequests}.\n7. Befolge die Discord-Community-Richtlinien.",
            null, "Alvefen", Accent, null, null, [], [],
            TitleEn: "📖 Alvefen server rules",
            DescriptionEn: "1. Treat other members with respect.\n2. No spam or flooding.\n3. No harassment.\n4. Never share credentials or tokens.\n5. No piracy or leaks of Alvefen.\n6. For help use {support}, {bugReports} or {featureRequests}.\n7. Follow the Discord Community Guidelines.")),

        Item("official.information", "Alvefen", "Über Alvefen", "#information — was Alvefen ist, mit Links.", new DiscordEmbedContent(
            "ℹ️ Über Alvefen",
            "Alvefen ist ein Multi-Server-Overlay für The Isle. Es legt Steam-authentifizierte, servergebundene Werkzeuge über das Spiel – mit dem Branding der jeweiligen lizenzierten Community.",
            null, "Alvefen", Accent, null, null,
            [
                F("Steam-Login", "Melde dich direkt über Steam im Alvefen Overlay an – ein separates Konto ist nicht nötig.", "Steam login", "Sign in to the Alvefen overlay directly with Steam – no separate account needed."),
                F("Servergebundene Features", "Welche Features dir zur Verfügung stehen, hängt vom Server ab, mit dem du verbunden bist.", "Server-bound features", "Which features you get depends on the server you are connected to."),
                F("Kunden-Branding", "Lizenzierte Communities präsentieren Alvefen unter ihrer eigenen Identität.", "Community branding", "Licensed communities present Alvefen under their own identity."),
                F("Verfügbarkeit", "Features hängen von deiner Alvefen-Lizenz und den Fähigkeiten der Server-Anbindung ab.", "Availability", "Features depend on your Alvefen license and on what the server connection supports."),
                F("Links", "{websiteLink}\n{panelLink}", "Links", "{websiteLink}\n{panelLink}")
            ], [],
            TitleEn: "ℹ️ About Alvefen", DescriptionEn: "Alvefen is a multi-server overlay for The Isle. It adds Steam-authenticated, server-bound tools on top of the game – with the branding of each licensed community.")),

        Item("official.features", "Alvefen", "Features", "#features — Überblick über die Funktionen.", new DiscordEmbedContent(
            "⚡ Alvefen Features", "Die Verfügbarkeit der Features hängt von deiner Alvefen-Lizenz und dem verbundenen Server ab.", null, "Alvefen", Accent, null, null,
            [
                F("Dashboard", "Live-Übersicht: Spielerinfo, Vitalwerte, Effekte", "Dashboard", "Live overview: player info, vitals, effects", true),
                F("Garage", "Dinos parken und ausparken direkt im Overlay", "Garage", "Park and unpark dinos right in the overlay", true),
                F("Skin", "Skin-System im Overlay", "Skins", "Skin system in the overlay", true),
                F("Karte", "Serverkarte (abhängig von der Server-Anbindung)", "Map", "Server map (depends on the server connection)", true),
                F("Voice", "Proximity-Voice und Gruppenfunk im Overlay", "Voice", "Proximity voice and group radio in the overlay", true),
                F("Detailinfos", "Mehr über Alvefen erfährst du in {information}.", "Details", "Learn more about Alvefen in {information}.")
            ], [],
            TitleEn: "⚡ Alvefen features", DescriptionEn: "Which features are available depends on your Alvefen license and the connected server.")),

        Item("official.downloads", "Alvefen", "Downloads", "#downloads — Overlay-Download und aktuelle Version.", new DiscordEmbedContent(
            "📥 Alvefen Downloads",
            "Lade das Alvefen Overlay herunter. Das Overlay aktualisiert sich selbst, sobald eine Update-Quelle konfiguriert ist.",
            null, "Alvefen", Accent, null, null,
            [
                F("Aktuelle Overlay-Version", "{overlayVersion}", "Current overlay version", "{overlayVersion}", true),
                F("Kunden-Downloads", "Stabile Releases und kundenspezifische Downloads findest du in {customerDownloads}.", "Customer downloads", "Stable releases and customer-specific downloads are in {customerDownloads}.")
            ], [B("link.download", "Download herunterladen", "📥", labelEn: "Download")],
            TitleEn: "📥 Alvefen downloads",
            DescriptionEn: "Download the Alvefen overlay. It updates itself as soon as an update source is configured."), [Download]),

        Item("official.faq", "Alvefen", "FAQ", "#faq — häufige Fragen.", new DiscordEmbedContent(
            "❓ Häufige Fragen (FAQ)",
            "Kurze Antworten auf die häufigsten Fragen.",
            null, "Alvefen", Accent, null, null,
            [
                F("Wie melde ich mich bei Alvefen an?", "Starte das Alvefen Overlay und logge dich über Steam ein – ein separates Konto ist nicht nötig.", "How do I sign in to Alvefen?", "Start the Alvefen overlay and sign in with Steam – no separate account needed."),
                F("Was kostet Alvefen?", "Alvefen wird über Lizenzen für Communities angeboten. Konkrete Details erhältst du über den Support.", "What does Alvefen cost?", "Alvefen is offered to communities through licenses. Ask support for details."),
                F("Wo lade ich Alvefen herunter?", "Im Kanal {downloads} – dort erscheint der offizielle Download-Link.", "Where do I download Alvefen?", "In {downloads} – the official download link is posted there."),
                F("Funktioniert Alvefen auf meinem Server?", "Alvefen läuft auf Servern, die über einen Alvefen-Provider angebunden sind. Die verfügbaren Features hängen von der Server-Anbindung ab.", "Does Alvefen work on my server?", "Alvefen runs on servers connected through a Alvefen provider. The available features depend on the server connection."),
                F("Ich habe ein Problem – wohin wende ich mich?", "Öffne ein Ticket über {supportInfo} oder nutze einen der öffentlichen Support-Kanäle.", "I have a problem – where do I go?", "Open a ticket via {supportInfo} or use one of the public support channels."),
                F("Wie erfahre ich von Updates?", "Über {changelog} und {announcements}.", "How do I hear about updates?", "Through {changelog} and {announcements}.")
            ], [],
            TitleEn: "❓ Frequently asked questions (FAQ)",
            DescriptionEn: "Short answers to the most common questions.")),

        Item("official.support-info", "Support", "Support & Ticket", "#support-info — Support-Hinweise mit dem Button „Ticket erstellen“.", new DiscordEmbedContent(
            "🛠 Alvefen Support",
            "Brauchst du Hilfe? Öffne mit dem Button unten ein privates Ticket oder nutze einen der öffentlichen Kanäle.",
            null, "Alvefen", Accent, null, null,
            [
                F("Bevor du Hilfe anfragst",
                  "- Beschreibe dein Problem möglichst genau\n- Nenne deine Alvefen-Version\n- Nenne deinen Servernamen\n- Füge einen Screenshot oder eine Fehlermeldung hinzu, falls möglich\n- Gib niemals API-Keys oder Tokens weiter",
                  "Before you ask for help",
                  "- Describe your problem as precisely as possible\n- Tell us your Alvefen version\n- Tell us your server name\n- Add a screenshot or error message if possible\n- Never share API keys or tokens"),
                F("Öffentliche Kanäle", "{support} – allgemeine Hilfe\n{bugReports} – Fehlermeldungen\n{featureRequests} – Feature-Wünsche", "Public channels", "{support} – general help\n{bugReports} – bug reports\n{featureRequests} – feature requests")
            ], [B("ticket.create", "Ticket erstellen", "🎫", "Primary", "Create ticket")],
            TitleEn: "🛠 Alvefen support",
            DescriptionEn: "Need help? Open a private ticket with the button below or use one of the public channels."), [TicketCreate]),

        Item("official.customer-news", "Kunden", "Kunden-News", "#customer-news (nur Kunden) — Kopf des Kanals.", new DiscordEmbedContent(
            "🔒 Alvefen Kunden-News", "Offizielle Ankündigungen für lizenzierte Alvefen-Kunden erscheinen hier.", null, "Alvefen", Accent, null, null, [], [],
            TitleEn: "🔒 Alvefen customer news", DescriptionEn: "Official announcements for licensed Alvefen customers appear here.")),

        Item("official.customer-downloads", "Kunden", "Kunden-Downloads", "#customer-downloads (nur Kunden) — Kopf des Kanals.", new DiscordEmbedContent(
            "🔒 Kunden-Downloads", "Kundenspezifische und stabile Release-Downloads werden hier veröffentlicht.", null, "Alvefen", Accent, null, null, [], [],
            TitleEn: "🔒 Customer downloads", DescriptionEn: "Customer-specific and stable release downloads are published here.")),

        Item("official.customer-support", "Kunden", "Kunden-Support", "#customer-support (nur Kunden) — Kopf des Kanals.", new DiscordEmbedContent(
            "🔒 Kunden-Support", "Als lizenzierter Alvefen-Kunde erreichst du den Support direkt über diesen Kanal. Nenne deinen Servernamen und beschreibe das Problem.", null, "Alvefen", Accent, null, null, [], [],
            TitleEn: "🔒 Customer support", DescriptionEn: "As a licensed Alvefen customer you reach support directly in this channel. Tell us your server name and describe the problem.")),

        Item("official.status", "Status & Updates", "Status", "#status — Live-Status der Dienste. Die Werte setzt der Bot selbst; einstellbar sind Titel, Text und Footer.", new DiscordEmbedContent(
            "{statusIcon} ALVEFEN STATUS", null, null, "Alvefen", null, null, null, [], []), allowFields: false),

        Item("official.changelog", "Status & Updates", "Changelog", "#changelog — die letzten Releases (Einträge per /alvefen-changelog). Einstellbar: Rahmen und Einleitung.", new DiscordEmbedContent(
            "📜 Alvefen Changelog", "Die letzten {count} Releases:", null, "Veröffentlicht per /alvefen-changelog", Accent, null, null, [], [],
            DescriptionEn: "The latest {count} releases:", FooterEn: "Published via /alvefen-changelog"), allowFields: false),

        Item("official.known-issues", "Status & Updates", "Bekannte Probleme", "#known-issues — Einträge per /alvefen-known-issues. Einstellbar: Rahmen und Einleitung.", new DiscordEmbedContent(
            "⚠️ Bekannte Probleme", "Bekannte Probleme und ihr Status. Wir arbeiten daran – bitte öffne kein Ticket für bekannte Probleme.", null, "Veröffentlicht per /alvefen-known-issues", Warning, null, null, [], [],
            TitleEn: "⚠️ Known issues", DescriptionEn: "Known issues and their status. We are on it – please don't open a ticket for a known issue.", FooterEn: "Published via /alvefen-known-issues"), allowFields: false),

        Item("official.roadmap", "Status & Updates", "Roadmap", "#roadmap — Einträge per /alvefen-roadmap. Einstellbar: Rahmen und Einleitung.", new DiscordEmbedContent(
            "🚧 Alvefen Roadmap", "Woran wir arbeiten und was als Nächstes kommt.", null, "Veröffentlicht per /alvefen-roadmap", Accent, null, null, [], [],
            DescriptionEn: "What we are working on and what comes next.", FooterEn: "Published via /alvefen-roadmap"), allowFields: false),

        Item("official.bot-logs", "Logs (Team)", "Bot-Logs (Kopf)", "#bot-logs (nur Team) — Kopfzeile des Log-Kanals.", new DiscordEmbedContent(
            null, "Bot-Betriebslogs", null, null, Accent, null, null, [], [], DescriptionEn: "Bot operation logs"), allowFields: false, allowImage: false),

        Item("official.license-log", "Logs (Team)", "Lizenz-Log (Kopf)", "#license-log (nur Team) — Kopfzeile des Log-Kanals.", new DiscordEmbedContent(
            null, "Alvefen Lizenz-Ereignisse", null, null, Accent, null, null, [], [], DescriptionEn: "Alvefen license events"), allowFields: false, allowImage: false),

        Item("official.system-log", "Logs (Team)", "System-Log (Kopf)", "#system-log (nur Team) — Kopfzeile des Log-Kanals.", new DiscordEmbedContent(
            null, "Alvefen System-Ereignisse", null, null, Accent, null, null, [], [], DescriptionEn: "Alvefen system events"), allowFields: false, allowImage: false)
    ];

    /// <summary>
    /// Builds a bilingual field. The parameter order (German name and value, English name and
    /// value, then inline) differs from the constructor, which takes inline third.
    /// </summary>
    private static DiscordFieldContent F(string name, string value, string nameEn, string valueEn, bool inline = false)
        => new(name, value, inline, nameEn, valueEn);

    /// <summary>
    /// Builds a default button with an optional English label. Url is always null here, so a button
    /// carries only the id that ties it to a DiscordButtonDefinition.
    /// </summary>
    private static DiscordButtonContent B(string id, string label, string? emoji = null, string? style = null, string? labelEn = null)
        => new(id, label, emoji, style, Url: null, LabelEn: labelEn);

    /// <summary>
    /// Wraps defaults into an entry that shares the global token list and preview map. A missing
    /// button list becomes empty, and fields and images stay allowed unless the caller turns them
    /// off.
    /// </summary>
    private static DiscordContentDefinitionInfo Item(string key, string group, string label, string description, DiscordEmbedContent defaults,
        IReadOnlyList<DiscordButtonDefinition>? buttons = null, bool allowFields = true, bool allowImage = true)
        => new(key, group, label, description, defaults, buttons ?? [], AllTokens, Preview, AllowImage: allowImage, AllowFields: allowFields);

    /// <summary>
    /// Linear search by exact, case-sensitive key that returns null for an unknown key. Keys are
    /// unique in All, so at most one entry can match.
    /// </summary>
    public static DiscordContentDefinitionInfo? Find(string key) => All.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// Captures the invite code in group 2 for discord.gg/, discord.com/invite/,
    /// discordapp.com/invite/ and dsc.gg/ links, ignoring case. The code runs up to the first
    /// character that is not a letter, digit or '-'.
    /// </summary>
    private static readonly Regex Invite = new(@"(discord\.gg|discord(?:app)?\.com/invite|dsc\.gg)/([A-Za-z0-9-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Invite codes that may appear; membership is an ordinal, case-sensitive comparison against
    /// group 2 of Invite.
    /// </summary>
    private static readonly HashSet<string> AllowedInviteCodes = new(StringComparer.Ordinal) { "alvefen" };

    /// <summary>
    /// Checks a content against four rules and adds at most one German message per broken rule, in
    /// a fixed order. Content that breaks no rule gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ValidateSafety(DiscordEmbedContent content)
    {
        var errors = new List<string>();
        // Collects every non-empty text: the top-level texts, both languages of each field name
        // and value, and both button labels. Nulls and empty strings are dropped, so t! only
        // asserts what the filter already ensured.
        var texts = new[] { content.Title, content.TitleEn, content.Description, content.DescriptionEn, content.Shared,
            content.Author, content.AuthorEn, content.Footer, content.FooterEn }
            .Concat(content.Fields.SelectMany(f => new[] { f.Name, f.NameEn, f.Value, f.ValueEn }))
            .Concat(content.Buttons.SelectMany(b => new[] { b.Label, b.LabelEn }))
            .Where(t => !string.IsNullOrEmpty(t)).Select(t => t!).ToList();
        // Case-insensitive substring test, so '@Everyone' is caught, as is any longer word
        // containing '@here', such as '@heretic'.
        if (texts.Any(t => t.Contains("@everyone", StringComparison.OrdinalIgnoreCase) || t.Contains("@here", StringComparison.OrdinalIgnoreCase)))
            errors.Add("@everyone und @here sind in Standard-Embeds nicht erlaubt.");
        // Matches user and role mention syntax: <@123>, <@!123> and <@&123> all hit, while a bare
        // @name does not.
        if (texts.Any(t => Regex.IsMatch(t, @"<@[!&]?\d+>")))
            errors.Add("Erwähnungen von Mitgliedern oder Rollen (<@…>) sind in Standard-Embeds nicht erlaubt.");
        // The invite search also covers button URLs and the image and thumbnail URLs. Null URLs
        // become empty strings, which never match.
        var links = texts.Concat(content.Buttons.Select(b => b.Url ?? ""))
            .Concat([content.ImageUrl ?? "", content.ThumbnailUrl ?? ""]);
        // Fails if any invite found has a code outside the allowed set. For example,
        // discord.gg/abc adds the message, and it is added only once even if several such links
        // appear.
        if (links.SelectMany(t => Invite.Matches(t)).Any(m => !AllowedInviteCodes.Contains(m.Groups[2].Value)))
            errors.Add("Discord-Einladungen zu fremden Servern sind nicht erlaubt.");
        if (texts.Concat(content.Buttons.Select(b => b.Url ?? "")).Any(t => t.Contains("http://", StringComparison.OrdinalIgnoreCase)))
            errors.Add("Links nur mit https://.");
        return errors;
    }

    /// <summary>
    /// Character budget per entry: 1500 for changelog, known-issues and roadmap, 5000 for status,
    /// and 6000 (the Discord embed total) for the rest, including any unknown key.
    /// </summary>
    public static int TotalBudget(string key) => key switch { "official.changelog" or "official.known-issues" or "official.roadmap" => 1500, "official.status" => 5000, _ => 6000 };

    /// <summary>
    /// Starts from the safety errors, then appends a length error if the merged and composed embed
    /// exceeds the entry's budget.
    /// </summary>
    public static IReadOnlyList<string> ValidateOfficial(DiscordContentDefinitionInfo definition, DiscordEmbedContent content)
    {
        var errors = ValidateSafety(content).ToList();
        // Length is measured on the result of Merge followed by Compose, with null as Compose's
        // second argument, rather than on the raw content.
        var composed = DiscordContentCatalog.Compose(DiscordContentCatalog.Merge(definition, content), null);
        // Counts the title, description, author, footer and each field's name and value; button
        // labels are not counted. For example, a changelog entry that sums to 1600 exceeds its
        // budget of 1500.
        var length = (composed.Title?.Length ?? 0) + (composed.Description?.Length ?? 0)
            + (composed.Author?.Length ?? 0) + (composed.Footer?.Length ?? 0)
            + composed.Fields.Sum(f => f.Name.Length + f.Value.Length);
        var budget = TotalBudget(definition.Key);
        // The message adds the note about room left for live data only when the budget is under
        // 6000, which covers the changelog, known-issues, roadmap and status entries.
        if (length > budget) errors.Add($"Das Embed ist mit Deutsch und Englisch zusammen {length} Zeichen lang – höchstens {budget} (Discord-Grenze 6000{(budget < 6000 ? ", Rest für die Live-Daten" : "")}).");
        return errors;
    }
}
