/*
 * Builds and ranks the entries of an admin command palette from an AdminPaletteSnapshot and a
 * typed query. Candidates turns the snapshot into player rows, actions for the selected player, a
 * refresh action, tabs and server pages, in that order. Build uses them two ways: a blank query
 * shows resolved recent ids plus navigation, and any other query scores every candidate and groups
 * the hits by section. Normalize runs on both sides of every comparison, so case, accents,
 * repeated spaces and a few special letters never decide a match.
 */
using System.Globalization;
using System.Text;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminCommandPalette
{
    /// <summary>
    /// Caps the Recent section in Build and the id list kept by AdminPaletteRecent.
    /// </summary>
    public const int MaxRecent = 5;
    /// <summary>
    /// Applies only to the Players section of a non-blank query.
    /// </summary>
    public const int MaxPlayers = 8;

    private const string PlayerGlyph = "\uE77B";
    private const string GoToGlyph = "\uE707";
    private const string BringGlyph = "\uE77B";
    private const string RefreshGlyph = "\uE72C";
    private const string LoadingGlyph = "\uE895";

    /// <summary>
    /// Order matters here: Build breaks score ties by list index, so earlier candidates win within
    /// a section.
    /// </summary>
    public static IReadOnlyList<AdminPaletteEntry> Candidates(AdminPaletteSnapshot s)
    {
        var list = new List<AdminPaletteEntry>();

        if (s.PlayerSearch)
        {
            // Until players load, one placeholder row stands in for the list, and Build keeps it
            // for any non-blank query.
            if (!s.PlayersLoaded)
            {
                list.Add(new AdminPaletteEntry("players:loading", AdminPaletteKind.PlayersLoading,
                    AdminPaletteSection.Players, Loc.T("Admin_Palette_PlayersLoading"), null, LoadingGlyph, false));
            }
            else
            {
                // The SteamId term lets a typed id find the player, scored 10 points below an
                // equal title match.
                foreach (var p in s.Players)
                    list.Add(new AdminPaletteEntry("player:" + p.SteamId, AdminPaletteKind.Player,
                        AdminPaletteSection.Players, DisplayName(p.Name, p.SteamId),
                        PlayerDetail(p.Online, p.SteamId), PlayerGlyph)
                    { SteamId = p.SteamId, Online = p.Online, Terms = [p.SteamId] });
            }
        }

        // Action ids combine kind and SteamId, so each player's actions stay distinct and a
        // remembered id can be resolved again later.
        if (s.Selection is { } sel)
        {
            var name = DisplayName(sel.Name, sel.SteamId);
            if (sel.CanGoTo) list.Add(new AdminPaletteEntry("goto:" + sel.SteamId, AdminPaletteKind.TeleportGoTo,
                    AdminPaletteSection.Actions, Loc.F("Admin_Palette_GoTo", name), null, GoToGlyph) { SteamId = sel.SteamId });
            if (sel.CanBring) list.Add(new AdminPaletteEntry("bring:" + sel.SteamId, AdminPaletteKind.TeleportBring,
                    AdminPaletteSection.Actions, Loc.F("Admin_Palette_Bring", name), null, BringGlyph) { SteamId = sel.SteamId });
            if (sel.CanOpenGarage) list.Add(new AdminPaletteEntry("garage:" + sel.SteamId, AdminPaletteKind.OpenGarage,
                    AdminPaletteSection.Actions, Loc.F("Admin_Palette_OpenGarage", name), null, TabGlyph(s, "Garage"))
                { SteamId = sel.SteamId, Tab = "Garage" });
            if (sel.CanOpenWallet) list.Add(new AdminPaletteEntry("wallet:" + sel.SteamId, AdminPaletteKind.OpenWallet,
                    AdminPaletteSection.Actions, Loc.F("Admin_Palette_OpenWallet", name), null, TabGlyph(s, "Wallet"))
                { SteamId = sel.SteamId, Tab = "Wallet" });
        }

        if (s.CanRefresh)
            list.Add(new AdminPaletteEntry("refresh", AdminPaletteKind.Refresh, AdminPaletteSection.Actions,
                AdminText.Refresh, null, RefreshGlyph));

        foreach (var tab in s.Tabs)
            list.Add(new AdminPaletteEntry("tab:" + tab.Tab, AdminPaletteKind.Tab, AdminPaletteSection.Navigation,
                tab.Label, null, tab.Glyph) { Tab = tab.Tab });

        foreach (var page in s.ServerPages)
        {
            // For example, group "Rules" with no Sub gives "server:Rules", and with Sub "Bans"
            // gives "server:Rules/Bans".
            var id = page.Sub is null ? "server:" + page.Group : "server:" + page.Group + "/" + page.Sub;
            list.Add(new AdminPaletteEntry(id, AdminPaletteKind.ServerPage, AdminPaletteSection.Navigation,
                page.Label, null, page.Glyph) { Group = page.Group, Sub = page.Sub });
        }

        return list;
    }

    public static IReadOnlyList<AdminPaletteEntry> Build(AdminPaletteSnapshot snapshot, string? query, IReadOnlyList<string> recent)
    {
        var candidates = Candidates(snapshot);
        var normalized = Normalize(query);

        if (normalized.Length == 0)
        {
            // Duplicate ids keep their first entry, and entries that are not Enabled are excluded,
            // so recent ids that point at them are dropped.
            var byId = candidates.Where(c => c.Enabled).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
            // For example, recent ["a","b","a","x"] with no candidate "x" resolves to entries a
            // then b, relabelled as Recent.
            var resolved = recent
                .Distinct(StringComparer.Ordinal)
                .Select(id => byId.GetValueOrDefault(id))
                .OfType<AdminPaletteEntry>()
                .Take(MaxRecent)
                .Select(e => e with { Section = AdminPaletteSection.Recent })
                .ToList();

            var shown = resolved.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
            // A blank query lists only recent entries and the navigation not already shown;
            // players and actions appear only through recent ids.
            return resolved
                .Concat(candidates.Where(c => c.Section == AdminPaletteSection.Navigation && !shown.Contains(c.Id)))
                .ToList();
        }

        // The loading placeholder gets a fixed score of 1 so it survives the filter whatever was
        // typed.
        var scored = candidates
            .Select((entry, index) => (entry, index,
                score: entry.Kind == AdminPaletteKind.PlayersLoading ? 1 : Score(normalized, entry)))
            .Where(x => x.score > 0)
            .ToList();

        // Within a section, rows sort by score, then online players first, then candidate order;
        // sections sort by their best score, with the enum value breaking ties.
        return scored
            .GroupBy(x => x.entry.Section)
            .Select(g =>
            {
                var ordered = g
                    .OrderByDescending(x => x.score)
                    .ThenByDescending(x => x.entry.Online == true)
                    .ThenBy(x => x.index)
                    .Select(x => x.entry);
                if (g.Key == AdminPaletteSection.Players) ordered = ordered.Take(MaxPlayers);
                return (Section: g.Key, Best: g.Max(x => x.score), Entries: ordered.ToList());
            })
            .OrderByDescending(g => g.Best)
            .ThenBy(g => (int)g.Section)
            .SelectMany(g => g.Entries)
            .ToList();
    }

    /// <summary>
    /// Uses the better of the title score and each term's score minus 10, floored at 0; a query
    /// equal to a SteamId term gives 90.
    /// </summary>
    internal static int Score(string normalizedQuery, AdminPaletteEntry entry)
    {
        var best = Score(normalizedQuery, entry.Title);
        foreach (var term in entry.Terms)
            best = Math.Max(best, Math.Max(0, Score(normalizedQuery, term) - 10));
        return best;
    }

    /// <summary>
    /// Ranks by match type: exact text 100, prefix of the text 80, prefix of a word 60, substring
    /// 40; otherwise multi-word queries fall through to a per-token check.
    /// </summary>
    public static int Score(string? query, string? text)
    {
        var q = Normalize(query);
        var t = Normalize(text);
        if (q.Length == 0 || t.Length == 0) return 0;

        if (t == q) return 100;
        if (t.StartsWith(q, StringComparison.Ordinal)) return 80;

        var words = Words(t);
        if (words.Any(w => w.StartsWith(q, StringComparison.Ordinal))) return 60;
        if (t.Contains(q, StringComparison.Ordinal)) return 40;

        // For example, "jo sm" against "john smith" scores 40 because each token starts a word,
        // while "oh mi" scores 30 because both tokens are only substrings.
        var tokens = Words(q);
        if (tokens.Count < 2) return 0;
        if (!tokens.All(token => t.Contains(token, StringComparison.Ordinal))) return 0;
        return tokens.All(token => words.Any(w => w.StartsWith(token, StringComparison.Ordinal))) ? 40 : 30;
    }

    /// <summary>
    /// For example, "  Żółć  Ab " becomes "zolc ab": marks are stripped after FormD decomposition,
    /// and ł is mapped explicitly.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var formD = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(formD.Length);
        var lastSpace = false;
        foreach (var ch in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(ch))
            {
                // Collapses any whitespace run into one space and never emits a leading one.
                if (!lastSpace && sb.Length > 0) sb.Append(' ');
                lastSpace = true;
                continue;
            }

            lastSpace = false;
            // ł has no Unicode decomposition, so pl/de/nordic "little slash"
            // letters expand to ASCII explicitly or queries won't match them.
            sb.Append(ch switch
            {
                'ł' => "l",
                'ß' => "ss",
                'ø' => "o",
                'đ' => "d",
                'æ' => "ae",
                'œ' => "oe",
                'ı' => "i",
                _ => ch.ToString(),
            });
        }

        // A trailing space left by the loop is removed, and FormC recomposes whatever the mapping
        // left decomposed.
        return sb.ToString().TrimEnd().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Splits on every distinct non-letter, non-digit character found in the text, so punctuation
    /// separates words just as spaces do.
    /// </summary>
    private static List<string> Words(string normalized) => normalized.Split(
        normalized.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(),
        StringSplitOptions.RemoveEmptyEntries).ToList();

    private static string DisplayName(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();

    /// <summary>
    /// For example, online with id "1234567" gives the online text followed by " · …34567"; ids of
    /// five characters or fewer are shown whole.
    /// </summary>
    internal static string PlayerDetail(bool online, string steamId)
        => (online ? AdminText.Online : AdminText.Offline)
           + " · …" + (steamId.Length <= 5 ? steamId : steamId[^5..]);

    /// <summary>
    /// Uses the glyph of the matching snapshot tab, or a fixed fallback glyph when that tab is
    /// absent.
    /// </summary>
    private static string TabGlyph(AdminPaletteSnapshot s, string tab)
        => s.Tabs.FirstOrDefault(t => t.Tab == tab)?.Glyph ?? "\uE8A7";
}
