/*
 * Holds the built-in German, English and Polish texts for each customisable bot message and turns
 * them, together with any stored overrides, into a single embed for Discord. Merge lays an
 * override over the catalog default one field at a time. A Polish default is kept only while the
 * German text it translates is unchanged. Compose then joins the language versions into the plain
 * Title/Description/Field/Label texts Discord shows. Validate checks raw and composed lengths,
 * placeholders, URLs, colours and buttons, and returns German error messages instead of throwing.
 * MissingPolish lists overridden texts whose Polish version was dropped by Merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alvefen.Contracts;

/// <summary>
/// Der Katalog der anpassbaren Discord-Ausgabe: welchen Text der Bot pro Vorlage hat,
/// welche Felder einstellbar sind und welche Platzhalter es gibt. Die Standardtexte stehen hier auf Deutsch,
/// Englisch und Polnisch; gespeicherte Überschreibungen werden darübergelegt (<see cref="Merge"/>), für Discord
/// zusammengesetzt (<see cref="Compose"/>) und gegen die Discord-Grenzen geprüft (<see cref="Validate"/>).
/// Die Buttons sind fest (ID/Art); Beschriftung, Emoji, Stil und URL lassen sich ändern.
/// </summary>
public static class DiscordContentCatalog
{
    /// <summary>
    /// Per-part limits that Validate applies to each single language version as typed.
    /// MaxDescription stays below the 4096 Discord limit, which Validate checks separately against
    /// the composed description.
    /// </summary>
    public const int MaxTitle = 256;
    public const int MaxDescription = 4000;
    public const int MaxAuthor = 256;
    public const int MaxFooter = 2048;
    public const int MaxFieldName = 256;
    public const int MaxFieldValue = 1024;
    /// <summary>
    /// Upper bound on the number of fields, checked in Validate; Merge itself does not cap the
    /// list.
    /// </summary>
    public const int MaxFields = 10;
    public const int MaxLabel = 80;
    public const int MaxEmoji = 16;
    /// <summary>
    /// Limit for the shared text and its Polish variant. Sections appends that text under every
    /// language version of the description.
    /// </summary>
    public const int MaxShared = 1500;

    // Akzentfarbe (#F5901E).
    private const int Accent = 0xF5901E;

    // Sprachflaggen vor den Abschnitten des zusammengesetzten Textes.
    public const string FlagDe = "🇩🇪"; // 🇩🇪
    public const string FlagEn = "🇬🇧"; // 🇬🇧
    public const string FlagPl = "🇵🇱"; // 🇵🇱
    /// <summary>Discord-Grenzen: die Beschreibung bis 4096, alle Texte eines Embeds zusammen 6000 Zeichen.</summary>
    public const int MaxEmbedTotal = 6000;
    /// <summary>
    /// Compose and Validate compare the composed description against this value, counting each
    /// {brand} as MaxBrandLength characters.
    /// </summary>
    public const int MaxDiscordDescription = 4096;

    /// <summary>
    /// Angenommene Länge des Servernamens, mit der jedes <c>{brand}</c> bei den Längenprüfungen gezählt wird.
    /// </summary>
    public const int MaxBrandLength = 40;

    /// <summary>
    /// Only buttons of kind Action are checked against this list. A null or empty style is
    /// accepted, because Merge then keeps the catalog style. Link buttons are not style-checked at
    /// all.
    /// </summary>
    public static readonly IReadOnlyList<string> ActionStyles = new[] { "Primary", "Secondary", "Success", "Danger" };
    /// <summary>
    /// Sample placeholder values passed to every definition except the marketplace listing, which
    /// brings its own dictionary with more keys.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> BrandPreview = new Dictionary<string, string> { ["brand"] = "COMMUNITY" };
    /// <summary>
    /// Placeholder list for definitions that allow only {brand}. Validate reports any other {name}
    /// token in their texts.
    /// </summary>
    static readonly string[] Brand = new[] { "brand" };

    /// <summary>
    /// The seven templates, in display order. The embed arguments are positional in the order
    /// Title, Description, Author, Footer, Color, ThumbnailUrl, ImageUrl, Fields, Buttons, then the
    /// English Title, Description, Author and Footer, Shared, and the Polish Title, Description,
    /// Author, Footer and Shared. A null English or Polish entry means Pair/Sections show only the
    /// German text for that part. The two trailing flags are false only for the marketplace
    /// listing.
    /// </summary>
    public static readonly IReadOnlyList<DiscordContentDefinitionInfo> All = new[]
    {
        // ——— Player hub (static main channels) ———
        new DiscordContentDefinitionInfo(
            "hub.user-panel", "Player Hub", "User Panel", "#user-panel — Links zum User Panel, Overlay-Download und Account-Verknüpfung.",
            new DiscordEmbedContent(
                "Dein {brand}-Account",
                "Dein {brand}-Account an einem Ort – im Browser und live im Spiel.",
                "{brand} · PLAYER PANEL",
                "{brand} Player Hub",
                Accent,
                null,
                null,
                new[]
                {
                    new DiscordFieldContent("User Panel", "Im Browser – mit deinem Steam-Login.", true, null, "In your browser – with your Steam login.", null, "W przeglądarce – z logowaniem przez Steam."),
                    new DiscordFieldContent("Overlay", "Für Windows – direkt im Spiel.", true, null, "For Windows – right in the game.", null, "Na Windows – bezpośrednio w grze."),
                },
                new[]
                {
                    Button("link.player-panel", "User Panel", "🌐", null),
                    Button("link.overlay-download", "Overlay Download", "⬇\uFE0F", null),
                    Button("link.start", "Steam verknüpfen", "🔗", "Primary", "Link Steam", "Połącz ze Steamem"),
                },
                "Your {brand} account",
                "Your {brand} account in one place – in the browser and live in game.",
                null,
                null,
                "🦖 **Garage**\n🛒 **Shop & Marketplace**\n🎨 **Skins & Presets**\n🎫 **Support**\n📊 **Spielerstatus / Player status**\n🖥\uFE0F **Overlay**",
                "Twoje konto {brand}",
                "Twoje konto {brand} w jednym miejscu – w przeglądarce i na żywo w grze.",
                null,
                null,
                "🦖 **Garage**\n🛒 **Shop & Marketplace**\n🎨 **Skins & Presets**\n🎫 **Support**\n📊 **Spielerstatus / Player status / Status gracza**\n🖥\uFE0F **Overlay**"),
            new[]
            {
                new DiscordButtonDefinition("link.player-panel", DiscordButtonKind.Link, "User Panel", "🌐", "Link", "Öffnet das User Panel (leer = Standard-URL des Servers)."),
                new DiscordButtonDefinition("link.overlay-download", DiscordButtonKind.Link, "Overlay Download", "⬇\uFE0F", "Link", "Overlay-Download (leer = Standard-URL)."),
                new DiscordButtonDefinition("link.start", DiscordButtonKind.Action, "Steam verknüpfen", "🔗", "Primary", "Startet die sichere Steam ↔ Discord Verknüpfung."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        new DiscordContentDefinitionInfo(
            "hub.steam-connect", "Player Hub", "Steam Connect", "#steam-connect — sichere Verknüpfung (Steam-Login oder Overlay-Code).",
            new DiscordEmbedContent(
                "Discord ↔ Steam",
                "Verknüpfe dein Steam-Konto sicher mit Discord – danach nutzt du Garage, Prime-Check und Marketplace direkt hier.\n**Steam verknüpfen:** persönlicher Link, Anmeldung bei Steam.\n**Overlay-Code:** Overlay › Einstellungen › Konto › *Discord verknüpfen*.",
                "{brand} · STEAM CONNECT",
                "{brand} Player Hub",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("link.start", "Steam verknüpfen", "🔗", "Primary", "Link Steam", "Połącz ze Steamem"),
                    Button("link.code", "Overlay-Code", "🔑", "Secondary", "Overlay code", "Kod z nakładki"),
                    Button("link.status", "Status", "ℹ\uFE0F", "Secondary"),
                },
                null,
                "Securely link your Steam account with Discord – then use the garage, Prime check and marketplace right here.\n**Link Steam:** personal link, sign in with Steam.\n**Overlay code:** Overlay › Settings › Account › *Link Discord*.",
                null,
                null,
                "🔒 Nie Steam-ID oder Passwort · Never your Steam ID or password\n⏱\uFE0F Link & Code: einmalig, 10 Min. · single use, 10 min",
                null,
                "Bezpiecznie połącz swoje konto Steam z Discordem – potem korzystasz z garażu, sprawdzania Prime i Marketplace bezpośrednio tutaj.\n**Połącz ze Steamem:** osobisty link, logowanie przez Steam.\n**Kod z nakładki:** Nakładka › Ustawienia › Konto › *Połącz z Discordem*.",
                null,
                null,
                "🔒 Nie Steam-ID oder Passwort · Never your Steam ID or password · Nigdy nie podajesz Steam ID ani hasła\n⏱\uFE0F Link & Code: einmalig, 10 Min. · single use, 10 min · jednorazowo, 10 min"),
            new[]
            {
                new DiscordButtonDefinition("link.start", DiscordButtonKind.Action, "Steam verknüpfen", "🔗", "Primary", "Persönlicher Steam-Login-Link."),
                new DiscordButtonDefinition("link.code", DiscordButtonKind.Action, "Overlay-Code", "🔑", "Secondary", "Öffnet das Code-Eingabefeld."),
                new DiscordButtonDefinition("link.status", DiscordButtonKind.Action, "Status", "ℹ\uFE0F", "Secondary", "Zeigt den Verknüpfungsstatus."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        new DiscordContentDefinitionInfo(
            "hub.dino-garage", "Player Hub", "Dino Garage", "#dino-garage — öffnet die persönliche Garage (nur für den Spieler sichtbar).",
            new DiscordEmbedContent(
                "Deine Dino-Garage",
                "Öffne deine persönliche Dino-Garage und verwalte deine gespeicherten Dinos – nur für dich sichtbar.",
                "{brand} · GARAGE",
                "{brand} Player Hub",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("garage.open", "Garage öffnen", "🦖", "Primary", "Open garage", "Otwórz garaż"),
                },
                "Your dino garage",
                "Open your personal dino garage and manage your stored dinos – visible only to you.",
                null,
                null,
                "📥 **Einparken / Park** · 📤 **Ausparken / Unpark** · 🔁 **Wechseln / Swap**\nRegeln wie im Overlay · Same rules as the overlay",
                "Twój garaż dino",
                "Otwórz swój osobisty garaż dino i zarządzaj zapisanymi dinozaurami – tylko ty to widzisz.",
                null,
                null,
                "📥 **Einparken / Park / Zaparkuj** · 📤 **Ausparken / Unpark / Wyparkuj** · 🔁 **Wechseln / Swap / Zamień**\nRegeln wie im Overlay · Same rules as the overlay · Te same zasady co w nakładce"),
            new[]
            {
                new DiscordButtonDefinition("garage.open", DiscordButtonKind.Action, "Garage öffnen", "🦖", "Primary", "Öffnet die eigene Garage (ephemer)."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        new DiscordContentDefinitionInfo(
            "hub.marketplace", "Player Hub", "Marketplace (Kopf)", "#marketplace — Hinweis-Kopf; jedes Angebot erscheint als eigener Post darunter.",
            new DiscordEmbedContent(
                "{brand} Marketplace",
                "Neue Angebote erscheinen automatisch hier – jeder Dino als eigener Post mit **Details** und **Kaufen**. Zum Kaufen brauchst du einen verknüpften {brand}-Account.",
                "{brand} · MARKETPLACE",
                "{brand} Player Hub",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("link.status", "Verknüpfung prüfen", "🔗", "Secondary", "Check link", "Sprawdź połączenie"),
                },
                null,
                "New offers appear here automatically – every dino as its own post with **Details** and **Buy**. Buying requires a linked {brand} account.",
                null,
                null,
                null,
                null,
                "Nowe oferty pojawiają się tutaj automatycznie – każdy dino jako osobny post z przyciskami **Szczegóły** i **Kup**. Do zakupu potrzebujesz połączonego konta {brand}.",
                null,
                null,
                null),
            new[]
            {
                new DiscordButtonDefinition("link.status", DiscordButtonKind.Action, "Verknüpfung prüfen", "🔗", "Secondary", "Zeigt den Verknüpfungsstatus."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        new DiscordContentDefinitionInfo(
            "hub.prime-check", "Player Hub", "Prime Check", "#prime-check — Prime-Fortschritt des aktiven Dinos (ephemer).",
            new DiscordEmbedContent(
                "Prime-Status prüfen",
                "Prüfe den Prime-Status deines aktiven Dinos – jede Aufgabe mit ihrem echten Stand, nur für dich sichtbar.",
                "{brand} · PRIME CHECK",
                "{brand} Player Hub",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("prime.check", "Prime prüfen", "👑", "Primary", "Check Prime", "Sprawdź Prime"),
                },
                "Check Prime status",
                "Check the Prime status of your active dino – every goal with its real state, visible only to you.",
                null,
                null,
                null,
                "Sprawdź status Prime",
                "Sprawdź status Prime swojego aktywnego dino – każdy cel z rzeczywistym postępem. Tylko ty to widzisz.",
                null,
                null,
                null),
            new[]
            {
                new DiscordButtonDefinition("prime.check", DiscordButtonKind.Action, "Prime prüfen", "👑", "Primary", "Prüft den aktiven Dino (ephemer)."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        // ——— Ticket panel ———
        new DiscordContentDefinitionInfo(
            "ticket.panel", "Tickets", "Ticket erstellen (Panel)", "Das öffentliche Support-Panel mit dem Button „Ticket erstellen“.",
            new DiscordEmbedContent(
                "Du brauchst Hilfe?",
                "Erstelle hier ein Support-Ticket – unser Team kümmert sich schnellstmöglich darum.",
                "{brand} SUPPORT",
                "{brand} Support • Bitte teile keine sensiblen Daten",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("ticket.create", "Ticket erstellen", "🎫", "Primary", "Create ticket", "Utwórz zgłoszenie"),
                },
                "Need help?",
                "Create a support ticket here – our team will take care of it as soon as possible.",
                null,
                "Please don't share sensitive data",
                "▸ Privater Kanal · Private channel\n▸ Antworten direkt im Ticket · Replies right in the ticket",
                "Potrzebujesz pomocy?",
                "Utwórz tutaj zgłoszenie – nasza ekipa zajmie się nim najszybciej, jak to możliwe.",
                null,
                "Nie udostępniaj danych wrażliwych",
                "▸ Privater Kanal · Private channel · Prywatny kanał\n▸ Antworten direkt im Ticket · Replies right in the ticket · Odpowiedzi bezpośrednio w zgłoszeniu"),
            new[]
            {
                new DiscordButtonDefinition("ticket.create", DiscordButtonKind.Action, "Ticket erstellen", "🎫", "Primary", "Öffnet die Ticket-Erstellung."),
            },
            Brand,
            BrandPreview,
            true,
            true),

        // ——— Marketplace ———
        new DiscordContentDefinitionInfo(
            "marketplace.listing", "Marketplace", "Marketplace-Angebot (Vorlage)", "Vorlage für jeden Angebots-Post in #marketplace. Preis, Wachstum, Geschlecht, Mutationen und Prime-Elder-Status setzt das System immer selbst (echte Shop-Daten, zweisprachig); das Bild ist die Dino-Karte.",
            new DiscordEmbedContent(
                "🦖 {species}",
                "Zum Verkauf",
                "{brand} · MARKETPLACE",
                "{brand} Marketplace",
                Accent,
                null,
                null,
                Array.Empty<DiscordFieldContent>(),
                new[]
                {
                    Button("market.details", "Details", "🔎", "Secondary", null, "Szczegóły"),
                    Button("market.buy", "Kaufen", "🛒", "Success", "Buy", "Kup"),
                },
                null,
                "For sale",
                null,
                null,
                null,
                null,
                "Na sprzedaż",
                null,
                null,
                null),
            new[]
            {
                new DiscordButtonDefinition("market.details", DiscordButtonKind.Action, "Details", "🔎", "Secondary", "Ausführliche Ansicht (ephemer)."),
                new DiscordButtonDefinition("market.buy", DiscordButtonKind.Action, "Kaufen", "🛒", "Success", "Kauf mit Bestätigung (nur verknüpfte Accounts)."),
            },
            new[] { "brand", "species", "growth", "gender", "price", "mutations" },
            new Dictionary<string, string>
            {
                ["brand"] = "COMMUNITY", ["species"] = "Austroraptor", ["growth"] = "83 %",
                ["gender"] = "Männlich", ["price"] = "25.000", ["mutations"] = "4",
            },
            false,
            false),
    };

    /// <summary>
    /// Matches {letters} only. A token containing digits or underscores is neither reported by
    /// Validate nor replaced by Fill.
    /// </summary>
    static readonly Regex Token = new("\\{([A-Za-z]+)\\}", RegexOptions.Compiled);

    /// <summary>
    /// Default buttons always have a null Url. A link button gets a URL only through a stored
    /// override.
    /// </summary>
    static DiscordButtonContent Button(string id, string label, string emoji, string? style, string? labelEn = null, string? labelPl = null) =>
        new(id, label, emoji, style, null, labelEn, labelPl);

    /// <summary>
    /// Key lookup is ordinal and case-sensitive. An unknown key returns null rather than throwing.
    /// </summary>
    public static DiscordContentDefinitionInfo? Find(string key) => All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.Ordinal));

    /// <summary>Das anzuzeigende Embed: Katalogvorgabe, überschrieben durch Gespeichertes (ein leerer gespeicherter
    /// Text übernimmt die Vorgabe). Die Sprachfassungen bleiben getrennt, <see cref="Compose"/> fügt sie vor dem
    /// Senden zusammen.</summary>
    public static DiscordEmbedContent Merge(DiscordContentDefinitionInfo definition, DiscordEmbedContent? overrides)
    {
        // Every output list and text starts from the definition's defaults, so an override can
        // change texts but cannot add parts the catalog lacks.
        var defaults = definition.Defaults;
        // Without overrides the default object itself is returned unchanged.
        if (overrides is null)
        {
            return defaults;
        }

        // The result is built from the default buttons, not the stored ones. Stored buttons with
        // unknown IDs are therefore dropped, and order and count always follow the catalog. If
        // several stored buttons share an ID, the first one wins.
        var buttons = defaults.Buttons
            .Select(button =>
            {
                var o = overrides.Buttons?.FirstOrDefault(x => string.Equals(x.Id, button.Id, StringComparison.Ordinal));
                // Blank override values fall back to the default. LabelPl goes through PickPl.
                // Example: the default "Kaufen"/"Kup" with an override label "Jetzt kaufen" and no
                // Polish label gives a null LabelPl, so no stale "Kup" is shown. An override label
                // of exactly "Kaufen" keeps "Kup".
                return o is null
                    ? button
                    : button with
                    {
                        Label = Fallback(o.Label, button.Label),
                        Emoji = string.IsNullOrWhiteSpace(o.Emoji) ? button.Emoji : o.Emoji,
                        Style = Fallback(o.Style, button.Style),
                        Url = Fallback(o.Url, button.Url),
                        LabelEn = Fallback(o.LabelEn, button.LabelEn),
                        LabelPl = PickPl(o.LabelPl, o.Label, button.Label, button.LabelPl),
                    };
            })
            .ToList();
        // An empty or null override list keeps the default fields, so fields cannot be cleared
        // down to none through Merge. When fields are not allowed, the stored ones are ignored.
        var fields = defaults.Fields;
        if (definition.AllowFields && overrides.Fields is { Count: > 0 })
        {
            // Überschriebene Felder erben die englische und polnische Fassung des Standardfelds an derselben Position.
            fields = overrides.Fields.Select((f, i) =>
            {
                // The base field is chosen by position. Example: with two default fields, a third
                // stored field has no base, so its English comes only from itself and its Polish
                // only from its own non-blank text. English is inherited whenever the override's
                // English is blank, even if the German changed. Polish is inherited only while the
                // German name or value matches the default.
                var b = i < defaults.Fields.Count ? defaults.Fields[i] : null;
                return f with { NameEn = Fallback(f.NameEn, b?.NameEn), ValueEn = Fallback(f.ValueEn, b?.ValueEn), NamePl = b is null ? Own(f.NamePl) : PickPl(f.NamePl, f.Name, b.Name, b.NamePl), ValuePl = b is null ? Own(f.ValuePl) : PickPl(f.ValuePl, f.Value, b.Value, b.ValuePl) };
            }).ToList();
        }

        // Fallback treats whitespace-only text as empty, so a saved blank keeps the catalog text.
        var title = Fallback(overrides.Title, defaults.Title);
        var description = Fallback(overrides.Description, defaults.Description);
        var author = Fallback(overrides.Author, defaults.Author);
        var footer = Fallback(overrides.Footer, defaults.Footer);
        // The colour is taken as stored without a range check; Validate enforces 0 to 0xFFFFFF.
        // The image URLs are taken from the override only when the definition allows images. The
        // shared text acts as the "German" reference for SharedPl.
        return new DiscordEmbedContent(
            Title: title,
            Description: description,
            Author: author,
            Footer: footer,
            Color: overrides.Color ?? defaults.Color,
            ThumbnailUrl: definition.AllowImage ? Fallback(overrides.ThumbnailUrl, defaults.ThumbnailUrl) : defaults.ThumbnailUrl,
            ImageUrl: definition.AllowImage ? Fallback(overrides.ImageUrl, defaults.ImageUrl) : defaults.ImageUrl,
            Fields: fields,
            Buttons: buttons,
            TitleEn: Fallback(overrides.TitleEn, defaults.TitleEn),
            DescriptionEn: Fallback(overrides.DescriptionEn, defaults.DescriptionEn),
            AuthorEn: Fallback(overrides.AuthorEn, defaults.AuthorEn),
            FooterEn: Fallback(overrides.FooterEn, defaults.FooterEn),
            Shared: Fallback(overrides.Shared, defaults.Shared),
            TitlePl: PickPl(overrides.TitlePl, overrides.Title, defaults.Title, defaults.TitlePl),
            DescriptionPl: PickPl(overrides.DescriptionPl, overrides.Description, defaults.Description, defaults.DescriptionPl),
            AuthorPl: PickPl(overrides.AuthorPl, overrides.Author, defaults.Author, defaults.AuthorPl),
            FooterPl: PickPl(overrides.FooterPl, overrides.Footer, defaults.Footer, defaults.FooterPl),
            SharedPl: PickPl(overrides.SharedPl, overrides.Shared, defaults.Shared, defaults.SharedPl));
    }

    /// <summary>Der Text selbst, oder <see langword="null"/>, wenn er leer ist.</summary>
    static string? Own(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Ob der gespeicherte deutsche Text fehlt oder dem Standard entspricht.</summary>
    static bool GermanIsStandard(string? overrideDe, string? standardDe) =>
        string.IsNullOrWhiteSpace(overrideDe) || string.Equals(overrideDe.Trim(), standardDe?.Trim(), StringComparison.Ordinal);

    /// <summary>Die polnische Fassung eines Textes: eine eigene Fassung geht vor dem Standard; weicht der deutsche
    /// Text vom Standard ab, passt die polnische Standardfassung nicht mehr und es gibt <see langword="null"/>.</summary>
    static string? PickPl(string? overridePl, string? overrideDe, string standardDe, string? standardPl)
    {
        // Returns the override's own Polish text when it has one; blank Polish counts as missing.
        var own = Own(overridePl);
        if (own is null)
        {
            // The comparison is trimmed and case-sensitive, so changing "Kaufen" to "kaufen"
            // already counts as a new German text and drops the default Polish.
            if (!GermanIsStandard(overrideDe, standardDe))
            {
                // Returning null rather than the default keeps a Polish translation of the old
                // German text from being shown beside the new German.
                return null;
            }

            // German is blank or unchanged, so the catalog Polish still fits. It may itself be
            // null.
            own = standardPl;
        }

        return own;
    }

    /// <summary>Die Codes der überschriebenen Texte, deren englische Fassung abweicht, für die aber keine polnische Fassung vorliegt.</summary>
    public static IReadOnlyList<string> MissingPolish(DiscordContentDefinitionInfo definition, DiscordEmbedContent? overrides)
    {
        // Without overrides nothing was changed, so nothing can lack Polish.
        if (overrides is null)
        {
            return Array.Empty<string>();
        }

        // Checks run on the merged result, so a part counts as missing only after Merge has
        // already dropped or never had its Polish text.
        var merged = Merge(definition, overrides);
        var missing = new List<string>();
        void Check(string code, string? overrideDe, string? de, string? en, string? pl)
        {
            // A part is reported only if its German was actually overridden, its merged English
            // differs from the German (trimmed, case-insensitive), and its merged Polish is blank.
            // Example: an override title "Neuer Titel" on hub.user-panel keeps the default English
            // "Your {brand} account", PickPl returns null, and "title" is reported.
            if (string.IsNullOrWhiteSpace(Own(overrideDe)) || !HasDistinct(de, en) || !string.IsNullOrWhiteSpace(pl))
            {
                return;
            }

            missing.Add(code);
        }
        Check("title", overrides.Title, merged.Title, merged.TitleEn, merged.TitlePl);
        Check("description", overrides.Description, merged.Description, merged.DescriptionEn, merged.DescriptionPl);
        Check("author", overrides.Author, merged.Author, merged.AuthorEn, merged.AuthorPl);
        Check("footer", overrides.Footer, merged.Footer, merged.FooterEn, merged.FooterPl);
        // Fields are checked only when Merge really took the stored fields. A field is reported by
        // its one-based position, e.g. "field:2", if either its name or its value has distinct
        // English but no Polish.
        if (definition.AllowFields && overrides.Fields is { Count: > 0 })
        {
            for (var i = 0; i < merged.Fields.Count; i++)
            {
                var f = merged.Fields[i];
                if ((HasDistinct(f.Name, f.NameEn) && string.IsNullOrWhiteSpace(f.NamePl)) || (HasDistinct(f.Value, f.ValueEn) && string.IsNullOrWhiteSpace(f.ValuePl)))
                {
                    missing.Add($"field:{i + 1}");
                }
            }
        }

        foreach (var button in merged.Buttons)
        {
            var ov = overrides.Buttons?.FirstOrDefault(x => string.Equals(x.Id, button.Id, StringComparison.Ordinal));
            // Only buttons whose stored German label is non-blank are reported. A button is
            // identified as "button:" plus its ID.
            if (ov is not null && !string.IsNullOrWhiteSpace(ov.Label) && HasDistinct(button.Label, button.LabelEn) && string.IsNullOrWhiteSpace(button.LabelPl))
            {
                missing.Add("button:" + button.Id);
            }
        }

        return missing;
    }

    /// <summary>
    /// Turns a code from MissingPolish into a German display name. A button code shows the catalog
    /// label of that ID, or the raw ID if the definition has none. Unrecognised codes are returned
    /// as they are.
    /// </summary>
    public static string MissingPolishLabel(DiscordContentDefinitionInfo definition, string code) =>
        code switch
        {
            "title" => "Titel",
            "description" => "Beschreibung",
            "author" => "Autor",
            "footer" => "Footer",
            _ when code.StartsWith("field:", StringComparison.Ordinal) => "Feld " + code["field:".Length..],
            _ when code.StartsWith("button:", StringComparison.Ordinal) => "Button „" + (definition.ButtonDefinitions.FirstOrDefault(b => b.Id == code["button:".Length..])?.Label ?? code["button:".Length..]) + "“",
            _ => code,
        };

    /// <summary>Setzt die Sprachfassungen für Discord zusammen: Deutsch und Englisch, dazu Polnisch, wenn die
    /// Sprachen es verlangen. Zu lange polnische Beschreibungen oder Felder fallen auf Deutsch/Englisch zurück,
    /// ein insgesamt zu langes Embed ganz.</summary>
    public static DiscordEmbedContent Compose(DiscordEmbedContent c, IReadOnlyList<string>? languages = null)
    {
        // The German/English version is always built first, because it is both the result without
        // Polish and the fallback for any Polish part that is too long.
        var deEn = ComposeGermanEnglish(c);
        if (!DiscordLanguages.HasPolish(languages))
        {
            return deEn;
        }

        var pl = ComposeWithPolish(c);
        // Both lists come from c.Fields, so index i addresses the same field in each. Only the
        // over-long field value is replaced, and its name keeps the Polish version.
        var fields = pl.Fields.Select((f, i) => BrandLength(f.Value, MaxBrandLength) <= MaxFieldValue ? f : f with { Value = deEn.Fields[i].Value }).ToList();
        // Example: a composed three-language description of 4,100 counted characters exceeds 4096
        // and is replaced by the German/English description.
        pl = pl with { Description = BrandLength(pl.Description, MaxBrandLength) > MaxDiscordDescription ? deEn.Description : pl.Description, Fields = fields };
        // If the whole Polish embed still exceeds 6000 counted characters, every part, including
        // title and buttons, reverts to German/English. This uses MaxEmbedTotal, not TotalBudget.
        return EmbedLength(pl, MaxBrandLength) <= MaxEmbedTotal ? pl : deEn;
    }

    /// <summary>
    /// Titles and authors are joined only up to 90 characters and footers up to 140; field names
    /// and button labels use MaxLabel. All language and shared slots are then set to null, because
    /// their content now lives in the main texts. Field names or values that come out null become
    /// empty strings.
    /// </summary>
    static DiscordEmbedContent ComposeGermanEnglish(DiscordEmbedContent c) =>
        new(
            Pair(c.Title, c.TitleEn, 90),
            Sections(c.Description, c.DescriptionEn, c.Shared),
            Pair(c.Author, c.AuthorEn, 90),
            Pair(c.Footer, c.FooterEn, 140),
            c.Color,
            c.ThumbnailUrl,
            c.ImageUrl,
            c.Fields.Select(f => new DiscordFieldContent(Pair(f.Name, f.NameEn, MaxLabel) ?? "", Stack(f.Value, f.ValueEn) ?? "", f.Inline, null, null, null, null)).ToList(),
            c.Buttons.Select(b => b with { Label = Pair(b.Label, b.LabelEn, MaxLabel) ?? b.Label, LabelEn = null, LabelPl = null }).ToList(),
            null, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Same limits as the German/English version. The Polish shared text replaces the common shared
    /// text when it is non-blank; the two are never both shown.
    /// </summary>
    static DiscordEmbedContent ComposeWithPolish(DiscordEmbedContent c) =>
        new(
            Pair(c.Title, c.TitleEn, c.TitlePl, 90),
            Sections(c.Description, c.DescriptionEn, c.DescriptionPl, Own(c.SharedPl) ?? c.Shared),
            Pair(c.Author, c.AuthorEn, c.AuthorPl, 90),
            Pair(c.Footer, c.FooterEn, c.FooterPl, 140),
            c.Color,
            c.ThumbnailUrl,
            c.ImageUrl,
            c.Fields.Select(f => new DiscordFieldContent(Pair(f.Name, f.NameEn, f.NamePl, MaxLabel) ?? "", Stack(f.Value, f.ValueEn, f.ValuePl) ?? "", f.Inline, null, null, null, null)).ToList(),
            c.Buttons.Select(b => b with { Label = Pair(b.Label, b.LabelEn, b.LabelPl, MaxLabel) ?? b.Label, LabelEn = null, LabelPl = null }).ToList(),
            null, null, null, null, null, null, null, null, null, null);

    /// <summary>Textlänge, bei der jedes <c>{brand}</c> mit <paramref name="brandLength"/> Zeichen zählt.</summary>
    public static int BrandLength(string? text, int brandLength = MaxBrandLength) =>
        text is null
            ? 0
            : text.Length + (text.Length - text.Replace("{brand}", "", StringComparison.Ordinal).Length) / 7 * (brandLength - 7);

    /// <summary>
    /// Adds title, description, author, footer and every field name and value. Button labels are
    /// not counted.
    /// </summary>
    public static int EmbedLength(DiscordEmbedContent composed, int brandLength = MaxBrandLength) =>
        BrandLength(composed.Title, brandLength)
        + BrandLength(composed.Description, brandLength)
        + BrandLength(composed.Author, brandLength)
        + BrandLength(composed.Footer, brandLength)
        + composed.Fields.Sum(f => BrandLength(f.Name, brandLength) + BrandLength(f.Value, brandLength));

    /// <summary>Die vorhandenen Sprachfassungen mit ihrer Flagge, ohne leere und ohne doppelte Texte.</summary>
    static List<(string Flag, string Text)> Versions(string? de, string? en, string? pl)
    {
        // Versions stay in the order German, English, Polish, and each keeps the flag of the first
        // language that brought that text.
        var versions = new List<(string Flag, string Text)>();
        void Add(string flag, string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var t = text.Trim();
            // Duplicates are compared trimmed and case-insensitive. Example: English "Status"
            // under German "Status" is skipped, so no " / Status" repeat appears.
            if (!versions.Any(v => string.Equals(v.Text, t, StringComparison.OrdinalIgnoreCase)))
            {
                versions.Add((flag, t));
            }
        }
        Add(FlagDe, de);
        Add(FlagEn, en);
        Add(FlagPl, pl);
        return versions;
    }

    /// <summary>
    /// With no usable version, de is returned as it came, which may be null or whitespace.
    /// </summary>
    public static string? Pair(string? de, string? en, string? pl, int max)
    {
        var versions = Versions(de, en, pl);
        if (versions.Count == 0)
        {
            return de;
        }

        // Example: "Prime-Status prüfen", "Check Prime status" and "Sprawdź status Prime" join to
        // 63 characters, within the 90 limit. Anything longer keeps only the first version,
        // normally the German.
        var joined = string.Join(" / ", versions.Select(v => v.Text));
        return joined.Length > max ? versions[0].Text : joined;
    }

    /// <summary>
    /// A single version is shown without a flag.
    /// </summary>
    public static string? Sections(string? de, string? en, string? pl, string? shared)
    {
        var versions = Versions(de, en, pl);
        // With several versions, flagged paragraphs separated by blank lines are used when any
        // version has a line break or they total more than 165 characters. Otherwise the versions
        // are joined on one line with " · ".
        var text = versions.Count switch
        {
            0 => (string?)null,
            1 => versions[0].Text,
            _ => !versions.All(v => !v.Text.Contains('\n')) || versions.Sum(v => v.Text.Length) > 165
                ? string.Join("\n\n", versions.Select(v => v.Flag + " " + v.Text))
                : string.Join(" · ", versions.Select(v => v.Flag + " " + v.Text)),
        };
        // The shared text is appended after a blank line, or returned alone when no language text
        // exists.
        var common = string.IsNullOrWhiteSpace(shared) ? null : shared.Trim();
        if (text is null)
        {
            return common;
        }

        return common is null ? text : text + "\n\n" + common;
    }

    /// <summary>
    /// The first version stays plain and each later one is italicised line by line, one per new
    /// line, so the original reads first in a field.
    /// </summary>
    public static string? Stack(string? de, string? en, string? pl)
    {
        var versions = Versions(de, en, pl);
        if (versions.Count == 0)
        {
            return de;
        }

        return string.Join("\n", versions.Select((v, i) => i == 0 ? v.Text : Italic(v.Text)));
    }

    /// <summary>Setzt jede nicht leere Zeile kursiv, sofern sie noch keine Markdown-Auszeichnung enthält.</summary>
    static string Italic(string text) =>
        string.Join("\n", text.Split('\n').Select(line =>
        {
            // Lines that already contain * or _ are left unchanged, so existing Markdown is not
            // broken by extra asterisks. Blank lines are kept as they are, and a wrapped line
            // loses its outer whitespace.
            var trimmed = line.Trim();
            return trimmed.Length == 0 || trimmed.Contains('*') || trimmed.Contains('_') ? line : "*" + trimmed + "*";
        }));

    /// <summary>
    /// English that is blank or equal to the German (trimmed, case-insensitive) does not count as a
    /// separate version. Note that GermanIsStandard, by contrast, compares case-sensitively.
    /// </summary>
    static bool HasDistinct(string? de, string? en) =>
        !string.IsNullOrWhiteSpace(en) && !string.Equals(de?.Trim(), en.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// German/English-only counterpart of the three-language Pair. A blank German yields the
    /// trimmed English, or the blank German itself when both are empty.
    /// </summary>
    public static string? Pair(string? de, string? en, int max)
    {
        if (string.IsNullOrWhiteSpace(de))
        {
            return string.IsNullOrWhiteSpace(en) ? de : en.Trim();
        }

        if (!HasDistinct(de, en))
        {
            return de.Trim();
        }

        // Example: "Dein {brand}-Account / Your {brand} account" is 43 characters and fits 90. The
        // check uses raw length, so {brand} counts as 7 here.
        var joined = de.Trim() + " / " + en!.Trim();
        return joined.Length > max ? de.Trim() : joined;
    }

    /// <summary>
    /// German/English-only counterpart of the three-language Sections, with a lower inline limit.
    /// </summary>
    public static string? Sections(string? de, string? en, string? shared)
    {
        string? text;
        if (string.IsNullOrWhiteSpace(de))
        {
            text = string.IsNullOrWhiteSpace(en) ? null : en.Trim();
        }
        else if (!HasDistinct(de, en))
        {
            text = de.Trim();
        }
        else
        {
            var d = de.Trim();
            var e = en!.Trim();
            // The inline form is used only when both texts are single-line and together at most
            // 110 characters. Otherwise two flagged paragraphs are used. Unlike the three-language
            // version, a lone English text is shown without a flag.
            text = !d.Contains('\n') && !e.Contains('\n') && d.Length + e.Length <= 110
                ? $"{FlagDe} {d} · {FlagEn} {e}"
                : $"{FlagDe} {d}\n\n{FlagEn} {e}";
        }

        var common = string.IsNullOrWhiteSpace(shared) ? null : shared.Trim();
        if (text is null)
        {
            return common;
        }

        return common is null ? text : text + "\n\n" + common;
    }

    /// <summary>
    /// German/English-only counterpart of the three-language Stack. Validate also uses it to
    /// measure DE + EN field values.
    /// </summary>
    public static string? Stack(string? de, string? en)
    {
        if (string.IsNullOrWhiteSpace(de))
        {
            return string.IsNullOrWhiteSpace(en) ? de : en.Trim();
        }

        if (!HasDistinct(de, en))
        {
            return de.Trim();
        }

        // The English is added as italic lines beneath the German.
        return de.Trim() + "\n" + Italic(en!.Trim());
    }

    /// <summary>Zeichenbudget eines Embeds; beim Marketplace-Angebot bleibt Platz für die Angebotsdaten.</summary>
    public static int TotalBudget(string key) => key == "marketplace.listing" ? 5000 : MaxEmbedTotal;

    /// <summary>
    /// Collects every problem rather than stopping at the first. An empty result means the content
    /// is acceptable.
    /// </summary>
    public static IReadOnlyList<string> Validate(DiscordContentDefinitionInfo definition, DiscordEmbedContent content, IReadOnlyList<string>? languages = null)
    {
        var errors = new List<string>();
        void Check(string label, string? value, int max)
        {
            // Null parts are skipped, but empty strings still pass through the placeholder scan.
            if (value is null)
            {
                return;
            }

            // This is the raw typed length, where {brand} counts as its 7 literal characters. The
            // brand-weighted totals are checked further down.
            if (value.Length > max)
            {
                errors.Add($"{label}: höchstens {max} Zeichen.");
            }

            // Each unknown token occurrence adds its own error, so a repeated unknown token is
            // listed more than once.
            foreach (Match match in Token.Matches(value))
            {
                if (!definition.Placeholders.Contains(match.Groups[1].Value))
                {
                    errors.Add($"{label}: unbekannter Platzhalter {{{match.Groups[1].Value}}} (erlaubt: {string.Join(", ", definition.Placeholders.Select(p => "{" + p + "}"))}).");
                }
            }
        }

        Check("Titel (DE)", content.Title, MaxTitle);
        Check("Titel (EN)", content.TitleEn, MaxTitle);
        Check("Beschreibung (DE)", content.Description, MaxDescription);
        Check("Beschreibung (EN)", content.DescriptionEn, MaxDescription);
        Check("Gemeinsamer Text", content.Shared, MaxShared);
        Check("Autor (DE)", content.Author, MaxAuthor);
        Check("Autor (EN)", content.AuthorEn, MaxAuthor);
        Check("Footer (DE)", content.Footer, MaxFooter);
        Check("Footer (EN)", content.FooterEn, MaxFooter);
        Check("Titel (PL)", content.TitlePl, MaxTitle);
        Check("Beschreibung (PL)", content.DescriptionPl, MaxDescription);
        Check("Gemeinsamer Text (PL)", content.SharedPl, MaxShared);
        Check("Autor (PL)", content.AuthorPl, MaxAuthor);
        Check("Footer (PL)", content.FooterPl, MaxFooter);

        // Accepts only values that fit into 24 bits, i.e. colours from #000000 to #FFFFFF.
        if (content.Color is int color && (color < 0 || color > 0xFFFFFF))
        {
            errors.Add("Farbe: muss zwischen #000000 und #FFFFFF liegen.");
        }

        if (!definition.AllowImage && (!string.IsNullOrWhiteSpace(content.ThumbnailUrl) || !string.IsNullOrWhiteSpace(content.ImageUrl)))
        {
            errors.Add("Bilder: für diese Vorlage nicht einstellbar (das System setzt die Dino-Karte).");
        }

        // Blank URLs pass; anything else must be absolute https.
        if (!IsHttpsOrEmpty(content.ThumbnailUrl))
        {
            errors.Add("Thumbnail: nur https-URLs.");
        }

        if (!IsHttpsOrEmpty(content.ImageUrl))
        {
            errors.Add("Banner: nur https-URLs.");
        }

        // A null field list is treated as no fields.
        var fields = content.Fields ?? Array.Empty<DiscordFieldContent>();
        if (!definition.AllowFields && fields.Count > 0)
        {
            errors.Add("Felder: für diese Vorlage nicht einstellbar.");
        }

        if (fields.Count > MaxFields)
        {
            errors.Add($"Felder: höchstens {MaxFields}.");
        }

        foreach (var field in fields)
        {
            // German name and value are required for every stored field, because
            // ComposeGermanEnglish builds the visible text starting from the German.
            if (string.IsNullOrWhiteSpace(field.Name) || string.IsNullOrWhiteSpace(field.Value))
            {
                errors.Add("Felder: Name und Inhalt (DE) sind Pflicht.");
            }

            Check("Feldname (DE)", field.Name, MaxFieldName);
            Check("Feldname (EN)", field.NameEn, MaxFieldName);
            Check("Feldinhalt (DE)", field.Value, MaxFieldValue);
            Check("Feldinhalt (EN)", field.ValueEn, MaxFieldValue);
            Check("Feldname (PL)", field.NamePl, MaxFieldName);
            Check("Feldinhalt (PL)", field.ValuePl, MaxFieldValue);
            // Checks the stacked DE + EN value with raw lengths, matching what
            // ComposeGermanEnglish puts into the field.
            if ((Stack(field.Value, field.ValueEn)?.Length ?? 0) > MaxFieldValue)
            {
                errors.Add($"Feld „{field.Name}“: Inhalt DE + EN zusammen höchstens {MaxFieldValue} Zeichen.");
            }
        }

        foreach (var button in content.Buttons ?? Array.Empty<DiscordButtonContent>())
        {
            // Buttons are matched by ID against the catalog definition. Error texts use the
            // catalog label, not the stored one.
            var known = definition.ButtonDefinitions.FirstOrDefault(x => x.Id == button.Id);
            if (known is null)
            {
                errors.Add("Button „" + button.Id + "“ gibt es in dieser Vorlage nicht (Buttons können nicht hinzugefügt werden).");
                // An unknown button gets a single error, and its other properties are not checked.
                continue;
            }

            if (button.Label is { Length: > MaxLabel })
            {
                errors.Add($"Button „{known.Label}“: Beschriftung (DE) höchstens {MaxLabel} Zeichen.");
            }

            if (button.LabelEn is { Length: > MaxLabel })
            {
                errors.Add($"Button „{known.Label}“: Beschriftung (EN) höchstens {MaxLabel} Zeichen.");
            }

            if (button.LabelPl is { Length: > MaxLabel })
            {
                errors.Add($"Button „{known.Label}“: Beschriftung (PL) höchstens {MaxLabel} Zeichen.");
            }

            // DiscordEmoji.IsValid runs only for non-blank emoji, since Merge keeps the default
            // emoji when it is blank.
            if (!string.IsNullOrWhiteSpace(button.Emoji) && !DiscordEmoji.IsValid(button.Emoji))
            {
                errors.Add($"Button „{known.Label}“: „{button.Emoji}“ ist kein Emoji, das Discord auf Buttons erlaubt (z. B. 🦖 oder <:name:id>).");
            }

            if (known.Kind == DiscordButtonKind.Action && button.Style is { Length: > 0 } style && !ActionStyles.Contains(style))
            {
                errors.Add($"Button „{known.Label}“: Stil muss {string.Join(", ", ActionStyles)} sein.");
            }

            // Action buttons must not carry a URL. Link buttons may carry only https URLs or none.
            if (known.Kind == DiscordButtonKind.Action && !string.IsNullOrWhiteSpace(button.Url))
            {
                errors.Add("Button „" + known.Label + "“: Aktions-Buttons haben keine URL.");
            }

            if (known.Kind == DiscordButtonKind.Link && !IsHttpsOrEmpty(button.Url))
            {
                errors.Add("Button „" + known.Label + "“: nur https-URLs.");
            }
        }

        // Length checks run on the merged content, so unchanged parts count with their default
        // texts.
        var merged = Merge(definition, content);
        // The German/English description is measured here with raw length, not BrandLength.
        if ((Sections(merged.Description, merged.DescriptionEn, merged.Shared)?.Length ?? 0) > MaxDiscordDescription)
        {
            errors.Add("Beschreibung DE + EN + gemeinsamer Text sind zusammen länger als 4096 Zeichen.");
        }

        if (DiscordLanguages.HasPolish(languages))
        {
            // Uses ComposeWithPolish directly, without the fallbacks in Compose. This way Validate
            // reports what Compose would otherwise quietly replace with German/English.
            var composed = ComposeWithPolish(merged);
            if (BrandLength(composed.Description, MaxBrandLength) > MaxDiscordDescription)
            {
                errors.Add($"Beschreibung DE + EN + PL + gemeinsamer Text sind zusammen länger als {MaxDiscordDescription} Zeichen (bei einem Namen mit {MaxBrandLength} Zeichen).");
            }

            for (var i = 0; i < composed.Fields.Count; i++)
            {
                if (BrandLength(composed.Fields[i].Value, MaxBrandLength) > MaxFieldValue)
                {
                    // Composed and merged fields share indices, so the error names the German
                    // field name at the same position.
                    errors.Add($"Feld „{merged.Fields[i].Name}“: Inhalt DE + EN + PL zusammen höchstens {MaxFieldValue} Zeichen.");
                }
            }

            var total = EmbedLength(composed, MaxBrandLength);
            // Example: the marketplace listing is held to 5000 so that 1000 of Discord's 6000
            // remain; every other key gets the full 6000.
            var budget = TotalBudget(definition.Key);
            if (total > budget)
            {
                errors.Add($"Das Embed ist mit Deutsch, Englisch und Polnisch zusammen {total} Zeichen lang (bei einem Namen mit {MaxBrandLength} Zeichen) – höchstens {budget} (Discord-Grenze {MaxEmbedTotal}{(budget < MaxEmbedTotal ? ", Rest für die Angebotsdaten" : "")}).");
            }
        }

        return errors;
    }

    /// <summary>Ersetzt bekannte Platzhalter; unbekannte bleiben stehen.</summary>
    public static string? Fill(string? text, IReadOnlyDictionary<string, string> values) =>
        text is null
            ? null
            : Token.Replace(text, m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

    /// <summary>
    /// Relative or unparsable URLs fail. Uri gives the scheme in lowercase, so an upper-case
    /// "HTTPS" prefix also passes.
    /// </summary>
    public static bool IsHttpsOrEmpty(string? url) =>
        string.IsNullOrWhiteSpace(url) || (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Example: 0xF5901E becomes "#F5901E". A null colour gives an empty string.
    /// </summary>
    public static string ColorHex(int? color) => color is int value ? $"#{value:X6}" : "";

    public static int? ParseColor(string? hex)
    {
        // Strips surrounding whitespace and every leading '#'.
        var digits = hex?.Trim().TrimStart('#');
        // Exactly six hex digits are required. Example: "#f5901e" gives 16093214 (0xF5901E), so
        // any value returned here is within the range Validate accepts.
        if (digits is null || digits.Length != 6 || !int.TryParse(digits, NumberStyles.HexNumber, null, out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Whitespace-only values count as missing, the rule Merge uses for every override text.
    /// </summary>
    internal static string? Fallback(string? value, string? fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
