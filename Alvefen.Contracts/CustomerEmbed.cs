/*
 * Holds the shared content limits and the operations applied to customer embed content. Validate
 * collects German error messages against those limits without throwing. Normalize trims text and
 * turns blank optional values into null. WithCommunity substitutes the {community} placeholder in
 * the visible texts. ValidateName and IsHttps are standalone checks, and Validate also uses
 * IsHttps for each link. All methods are static and build their results with new lists or
 * with-expressions.
 */
using System.Text.RegularExpressions;

namespace Alvefen.Contracts;

// ── Grenzen (Discord) ──────────────────────────────────────────────────────

/// <summary>Geteilte Prüfregeln — Portal und Worker validieren denselben Inhalt.</summary>
public static class CustomerEmbedRules
{
    /// <summary>
    /// Checked against the trimmed name in ValidateName, so surrounding spaces do not count toward
    /// it.
    /// </summary>
    public const int MaxNameLength = 80;
    public const int MaxTitle = 256;
    public const int MaxDescription = 4096;
    public const int MaxFields = 25;
    public const int MaxFieldName = 256;
    public const int MaxFieldValue = 1024;
    public const int MaxFooter = 2048;
    public const int MaxAuthor = 256;
    /// <summary>
    /// Budget for the sum of author, title, description, footer and all field names and values;
    /// button labels and URLs are not counted.
    /// </summary>
    public const int MaxTotal = 6000;
    public const int MaxButtons = 5;
    public const int MaxButtonLabel = 80;
    /// <summary>
    /// Compared in IsHttps with the untrimmed length, so leading or trailing spaces count toward
    /// it.
    /// </summary>
    public const int MaxUrl = 512;

    /// <summary>Prüft Inhalt gegen Discord-Grenzen; liefert eine Liste von Meldungen (leer = ok).</summary>
    public static IReadOnlyList<string> Validate(CustomerEmbedContent content)
    {
        // Every check appends to this list instead of returning early, so one call reports all
        // problems at once; an empty list means the content passes.
        var errors = new List<string>();
        // Null means the value is absent and is skipped; length is string.Length, e.g. a
        // 257-character title yields "Titel: höchstens 256 Zeichen (257)."
        static void Len(string? value, int max, string label, List<string> errs)
        {
            if (value is not null && value.Length > max)
                errs.Add($"{label}: höchstens {max} Zeichen ({value.Length}).");
        }
        // Blank links count as not set and pass; only non-blank ones must satisfy IsHttps.
        static void Https(string? value, string label, List<string> errs)
        {
            if (!string.IsNullOrWhiteSpace(value) && !IsHttps(value))
                errs.Add(label + ": nur vollständige https-Adressen.");
        }

        Len(content.Author, MaxAuthor, "Autor", errors);
        Len(content.Title, MaxTitle, "Titel", errors);
        Https(content.TitleUrl, "Titel-Link", errors);
        Len(content.Description, MaxDescription, "Beschreibung", errors);
        Len(content.Footer, MaxFooter, "Footer", errors);
        Https(content.ThumbnailUrl, "Thumbnail", errors);
        Https(content.ImageUrl, "Bild", errors);

        // Accepts 0 through 0xFFFFFF, a 24-bit RGB value; null means no colour.
        if (content.Color is { } color && (color < 0 || color > 0xFFFFFF))
            errors.Add("Farbe: ungültiger Wert.");

        var fields = content.FieldList;
        if (fields.Count > MaxFields)
            errors.Add($"Höchstens {MaxFields} Felder.");
        // Runs over every field even past MaxFields, so each empty or oversized field is still
        // reported with its 1-based number.
        for (var i = 0; i < fields.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(fields[i].Name) || string.IsNullOrWhiteSpace(fields[i].Value))
                errors.Add($"Feld {i + 1}: Name und Inhalt sind Pflicht.");
            Len(fields[i].Name, MaxFieldName, $"Feld {i + 1} Name", errors);
            Len(fields[i].Value, MaxFieldValue, $"Feld {i + 1} Inhalt", errors);
        }

        var buttons = content.ButtonList;
        if (buttons.Count > MaxButtons)
            errors.Add($"Höchstens {MaxButtons} Buttons.");
        for (var i = 0; i < buttons.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(buttons[i].Label) && string.IsNullOrWhiteSpace(buttons[i].Emoji))
                errors.Add($"Button {i + 1}: Beschriftung oder Emoji angeben.");
            Len(buttons[i].Label, MaxButtonLabel, $"Button {i + 1}", errors);
            // Unlike embed links, a button URL is mandatory: null or blank fails here.
            if (!IsHttps(buttons[i].Url))
                errors.Add($"Button {i + 1}: Link muss eine vollständige https-Adresse sein.");
            // Emoji syntax is delegated to DiscordEmoji.IsValid and only checked when an emoji is
            // given.
            if (!string.IsNullOrWhiteSpace(buttons[i].Emoji) && !DiscordEmoji.IsValid(buttons[i].Emoji))
                errors.Add($"Button {i + 1}: ungültiges Emoji.");
        }

        // Gesamttext-Grenze (Discord zählt alle Texte zusammen).
        var total = (content.Author?.Length ?? 0) + (content.Title?.Length ?? 0) + (content.Description?.Length ?? 0)
                  + (content.Footer?.Length ?? 0) + fields.Sum(f => (f.Name?.Length ?? 0) + (f.Value?.Length ?? 0));
        if (total > MaxTotal)
            errors.Add($"Zusammen höchstens {MaxTotal} Zeichen Text ({total}).");

        // With no text at all, an image or thumbnail alone is enough; a title link or buttons
        // alone still count as empty.
        if (total == 0 && string.IsNullOrWhiteSpace(content.ImageUrl) && string.IsNullOrWhiteSpace(content.ThumbnailUrl))
            errors.Add("Das Embed ist leer — gib mindestens einen Titel, eine Beschreibung oder ein Bild an.");

        return errors;
    }

    public static IReadOnlyList<string> ValidateName(string name)
        => string.IsNullOrWhiteSpace(name) || name.Trim().Length > MaxNameLength
            ? [$"Name: 1–{MaxNameLength} Zeichen."] : [];

    public static bool IsHttps(string? value)
        => value is { Length: > 0 and <= MaxUrl }
           && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && string.IsNullOrEmpty(uri.UserInfo)
           && uri.Host.Length > 0; // avoid //user@host tricks

    /// <summary>
    /// Blank optional texts become null through Trim, while field names and values and button
    /// labels and URLs become empty strings, which Validate then reports as missing.
    /// </summary>
    public static CustomerEmbedContent Normalize(CustomerEmbedContent c) => c with
    {
        Author = Trim(c.Author), Title = Trim(c.Title), TitleUrl = Trim(c.TitleUrl),
        // Nur rechts trimmen, sonst gehen eingerückte Zeilen am Beschreibungsanfang verloren.
        Description = c.Description?.Trim().Length > 0 ? c.Description.TrimEnd() : null,
        Fields = c.FieldList.Select(f => new CustomerEmbedField(f.Name?.Trim() ?? "", f.Value?.TrimEnd() ?? "", f.Inline)).ToList(),
        Footer = Trim(c.Footer), ThumbnailUrl = Trim(c.ThumbnailUrl),
        ImageUrl = Trim(c.ImageUrl),
        Buttons = c.ButtonList.Select(b => new CustomerEmbedButton(b.Label?.Trim() ?? "", b.Url?.Trim() ?? "", Trim(b.Emoji))).ToList(),
    };

    static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Ersetzt Platzhalter in allen Texten (Community-Name). Unbekannte bleiben stehen.</summary>
    public static CustomerEmbedContent WithCommunity(CustomerEmbedContent c, string community)
    {
        // Matches the literal text {community}; e.g. "Welcome to {community}" with "Alpha" becomes
        // "Welcome to Alpha". Null stays null.
        string? Sub(string? v) => v is null ? null : Regex.Replace(v, @"\{community\}", community);
        // TitleUrl, the image links and the buttons are left unchanged.
        return c with
        {
            Author = Sub(c.Author), Title = Sub(c.Title), Description = Sub(c.Description), Footer = Sub(c.Footer),
            Fields = c.FieldList.Select(f => f with { Name = Sub(f.Name)!, Value = Sub(f.Value)! }).ToList(),
        };
    }
}
