/*
 * Holds a fixed catalog of nine built-in embed templates, each pairing a key, display name and
 * short description with a prefilled CustomerEmbedContent. All is built once when the class is
 * first used, and Find looks up a single entry by key. Texts such as the footer use the literal
 * placeholder {community}, which stays unresolved here.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Contracts;

/// <summary>
/// Mitgelieferte Embed-Vorlagen (Design-Referenzen) — im Frontend geladen, um sie aufzumachen,
/// zu bearbeiten und als Custom wieder zu speichern.
/// </summary>
public static class CustomerEmbedTemplates
{
    /// <summary>
    /// Shared color for the welcome, support, tickets, links and info templates, so changing it
    /// recolors all five at once.
    /// </summary>
    private const int Accent = 0x5AD1FF;

    /// <summary>
    /// The entries from support onward pass CustomerEmbedContent arguments by position, in the same
    /// order the first three name them: Author, Title, TitleUrl, Description, Color, Fields,
    /// Footer, ThumbnailUrl, ImageUrl, Timestamp, Buttons. Swapping two arguments of the same type,
    /// such as two nullable strings, would still compile but put text in the wrong slot. Only
    /// serverstatus and announcement enable the timestamp, and no template sets Buttons. Info and
    /// announcement start with an empty description, while custom leaves every value null. Keys
    /// must stay unique because Find returns the first match, so a later duplicate could never be
    /// found.
    /// </summary>
    public static readonly IReadOnlyList<CustomerEmbedTemplateDto> All = new[]
    {
        new CustomerEmbedTemplateDto("serverstatus", "Serverstatus", "Status und Verbindungsdaten deines Servers.",
            new CustomerEmbedContent(
                Author: null,
                Title: "🟢 Serverstatus",
                TitleUrl: null,
                Description: "Hier findest du den aktuellen Status von {community}.",
                Color: 0x4ADE80,
                Fields: new[]
                {
                    new CustomerEmbedField("Status", "Online", true),
                    new CustomerEmbedField("Spieler", "–", true),
                },
                Footer: "{community}",
                ThumbnailUrl: null,
                ImageUrl: null,
                Timestamp: true,
                Buttons: null)),

        new CustomerEmbedTemplateDto("welcome", "Willkommen", "Begrüßung für neue Mitglieder.",
            new CustomerEmbedContent(
                Author: null,
                Title: "Willkommen bei {community}! 👋",
                TitleUrl: null,
                Description: "Schön, dass du da bist. Lies dir bitte zuerst die Regeln durch.",
                Color: Accent,
                Fields: null,
                Footer: "{community}",
                ThumbnailUrl: null,
                ImageUrl: null,
                Timestamp: false,
                Buttons: null)),

        new CustomerEmbedTemplateDto("rules", "Regeln", "Server- und Community-Regeln.",
            new CustomerEmbedContent(
                Author: null,
                Title: "📜 Regeln",
                TitleUrl: null,
                Description: "Mit dem Beitritt akzeptierst du diese Regeln.",
                Color: 0xF59E0B,
                Fields: new[]
                {
                    new CustomerEmbedField("1. Respekt", "Behandle alle respektvoll.", false),
                    new CustomerEmbedField("2. Kein Spam", "Keine Werbung und kein Spam.", false),
                },
                Footer: "{community}",
                ThumbnailUrl: null,
                ImageUrl: null,
                Timestamp: false,
                Buttons: null)),

        new CustomerEmbedTemplateDto("support", "Support", "Wo und wie Spieler Hilfe bekommen.",
            new CustomerEmbedContent(null, "🛟 Support", null,
                "Du brauchst Hilfe? Unser Team ist für dich da.", Accent, null, "{community}", null, null, false, null)),

        new CustomerEmbedTemplateDto("tickets", "Ticket-System", "Hinweis auf das Ticket-System.",
            new CustomerEmbedContent(null, "🎫 Tickets", null,
                "Für persönliche Anliegen eröffne bitte ein Ticket in #ticket-support.", Accent, null, "{community}", null, null, false, null)),

        new CustomerEmbedTemplateDto("links", "Link-Panel", "Wichtige Links als Buttons.",
            new CustomerEmbedContent(null, "🔗 Wichtige Links", null,
                "Alles Wichtige auf einen Klick.", Accent, null, "{community}", null, null, false, null)),

        new CustomerEmbedTemplateDto("info", "Information", "Allgemeine Informationen.",
            new CustomerEmbedContent(null, "ℹ\uFE0F Information", null,
                "", Accent, null, "{community}", null, null, false, null)),

        new CustomerEmbedTemplateDto("announcement", "Ankündigung", "Neuigkeiten und Updates.",
            new CustomerEmbedContent(null, "📣 Ankündigung", null,
                "", 0xEF4444, null, "{community}", null, null, true, null)),

        new CustomerEmbedTemplateDto("custom", "Custom", "Leeres Embed — frei gestalten.",
            new CustomerEmbedContent(null, null, null, null, null, null, null, null, null, false, null)),
    };

    /// <summary>
    /// Uses string ==, which compares ordinally and is case-sensitive, so Find("rules") returns the
    /// rules template while Find("Rules") returns null. A null or unknown key also yields null, so
    /// callers must handle the missing case.
    /// </summary>
    public static CustomerEmbedTemplateDto? Find(string key) =>
        All.FirstOrDefault(t => t.Key == key);
}
