using System.Globalization;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Prüfungen der manuellen Liste (Paket 5, 45-05 §3.8.2).
///
/// Die Regeln des Backends spiegeln, damit die Zeile sofort Bescheid geben kann.
/// Reine Funktionen: der Test prüft die Grenzen, ohne Dispatcher, Netzwerk
/// oder Konfiguration.
/// </summary>
public static class IngameAdminManualRules
{
    /// <summary>Höchstlänge des manuellen Anzeigenamens.</summary>
    public const int MaxNameLength = 48;

    /// <summary>
    /// SteamID64 als der Server vergleicht: eine URL endet auf den Kandidaten,
    /// genau 17 Stellen, alle Ziffern, öffentliche ID aus dem individuellen
    /// Bereich.
    /// </summary>
    public static string? NormalizeSteamId(string? raw)
    {
        var value = (raw ?? "").Trim();
        const string profiles = "/profiles/";
        var at = value.IndexOf(profiles, StringComparison.OrdinalIgnoreCase);
        // Only the segment after "/profiles/" is kept, cut at the next '/', '?' or '#'. A trailing
        // slash or query string therefore still leaves the bare ID.
        if (at >= 0)
            value = value[(at + profiles.Length)..].Split('/', '?', '#')[0];

        // Null input became "" above and ends here as null.
        if (value.Length != 17)
            return null;
        // IsAsciiDigit rejects non-ASCII digits that char.IsDigit would accept.
        if (!value.All(char.IsAsciiDigit))
            return null;
        if (!value.StartsWith("7656119", StringComparison.Ordinal))
            return null;
        return value;
    }

    /// <summary>
    /// Anzeigename wie der Backend-Helfer: ohne Steuerzeichen und
    /// Format-Codepunkte, höchstens 48 Zeichen, Rand getrimmt.
    /// <c>null</c> = nicht verwendbar.
    /// </summary>
    public static string? NormalizeName(string? raw)
    {
        if (raw is null)
            return null;

        static string CleanupName(string value) =>
            new string(value.Where(c =>
                    !char.IsControl(c) &&
                    char.GetUnicodeCategory(c) != UnicodeCategory.Format)
                .ToArray())
            .Trim();

        var cleaned = CleanupName(raw);
        // Truncated to 48, then trimmed again, so the result may be shorter than 48. A name made
        // only of control or format characters yields null.
        if (cleaned.Length > MaxNameLength)
            cleaned = cleaned[..MaxNameLength].TrimEnd();

        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Backend-Helfer <c>IngameAdminManualPersistence::playerOptions()</c>:
    /// aktuell angemeldet, gültige SteamID64, bereits eingetragene SteamID64
    /// herausgerechnet, pro ID genau ein Vorschlag. Sortiert nach Namen
    /// (sonst SteamID64); Anzeige „Name (SteamID64)“, ohne Namen nur die
    /// SteamID64.
    /// </summary>
    public static IReadOnlyList<AdminOption> OnlinePlayerOptions(
        IEnumerable<OverlayAdminPlayerDto> players, IEnumerable<string> listed)
    {
        // Exclusion and grouping compare the raw SteamId ordinally, so case and whitespace count.
        // For duplicate IDs the first player in input order wins.
        var taken = new HashSet<string>(listed, StringComparer.Ordinal);
        // The sort key falls back to SteamId only when Name is null. The display text also falls
        // back for blank or whitespace names.
        return players
            .Where(p => p.Online
                        && NormalizeSteamId(p.SteamId) is not null
                        && !taken.Contains(p.SteamId))
            .GroupBy(p => p.SteamId, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(p => p.Name ?? p.SteamId, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new AdminOption(
                p.SteamId,
                string.IsNullOrWhiteSpace(p.Name) ? p.SteamId : p.Name + " (" + p.SteamId + ")"))
            .ToList();
    }

    /// <summary>
    /// Anzeigename eines Spielers nach <see cref="NormalizeName"/>, auch wenn
    /// er gerade nicht online ist.
    /// </summary>
    public static string? NameOfPlayer(IEnumerable<OverlayAdminPlayerDto> players, string steamId) =>
        NormalizeName(players.FirstOrDefault(p => p.SteamId == steamId)?.Name);
}
