/*
 * Turns a server limits response into the strings, bands and segment counts the population panel
 * shows. Rows is the entry point for the list: per species it computes the band, derives the label
 * from that band, and adds population text, segment count, group text and whether the species is
 * the player's own. ConfigNote, CompactStatus and StateText build the status lines around the
 * list. All time-based text takes the current time as a parameter, so results depend only on the
 * arguments and the localized strings.
 */
using System.Globalization;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Logik für das Populations-Panel: Belegungsband, Text, Zeilen. Bewusst
/// ohne WPF-Bezug, damit sie unit-testbar bleibt.
/// </summary>
public static class ServerLimitsView
{
    /// <summary>
    /// Number of cells in the occupancy bar; Segments never returns more than this.
    /// </summary>
    public const int SegmentCount = 7;

    public static string GroupLimitUnavailable => Loc.T("Ov_Limits_NotAvailable");

    public static string CountsUnavailable => Loc.T("Ov_Limits_CountsUnavailable");

    /// <summary>
    /// Anzeigeband für die Belegungsoberfläche.
    /// </summary>
    public static PopulationBand Band(SpeciesLimitDto s)
    {
        // The lock check comes first, so a locked species is shown as locked even when it is also
        // unlimited or full.
        if (s.Locked == true || string.Equals(s.Status, "locked", StringComparison.OrdinalIgnoreCase)) return PopulationBand.Locked;
        if (s.Unlimited == true) return PopulationBand.Unlimited;
        if (IsPercent(s)) return PopulationBand.Unknown; // Prozentkappe: Anzahl gegen Sättigung zu zeigen wäre falsch
        // A missing cap or missing alive count leaves the band unknown, since neither fullness nor
        // openness can be judged.
        if (s.Cap is not { } cap || s.Alive is not { } alive) return PopulationBand.Unknown;
        // A cap of zero or below is treated as no limit, matching PopulationText, which shows such
        // caps as ∞.
        if (cap <= 0) return PopulationBand.Unlimited;
        if (alive >= cap) return PopulationBand.Full;
        // The almost-full threshold is 80 % of the cap, e.g. cap 10: alive 8 gives AlmostFull,
        // alive 7 gives Open.
        if (alive >= 0.8 * cap) return PopulationBand.AlmostFull;
        return PopulationBand.Open;
    }

    public static string Label(PopulationBand band) => band switch
    {
        PopulationBand.Unlimited => Loc.T("Ov_Limits_Band_Unlimited"),
        PopulationBand.Open => Loc.T("Ov_Limits_Band_Open"),
        PopulationBand.AlmostFull => Loc.T("Ov_Limits_Band_AlmostFull"),
        PopulationBand.Full => Loc.T("Ov_Limits_Band_Full"),
        PopulationBand.Locked => Loc.T("Ov_Limits_Band_Locked"),
        _ => "",
    };

    public static string PopulationText(SpeciesLimitDto s)
    {
        // Alive is formatted invariantly, and a missing count shows as "–", e.g. percent cap 25
        // with alive 12 gives "12 / 25 %", while cap 0 with alive 5 gives "5 / ∞".
        var alive = s.Alive?.ToString(CultureInfo.InvariantCulture);
        if (s.Unlimited == true) return alive is null ? "∞" : $"{alive} / ∞";
        if (IsPercent(s) && s.Cap is { } pct) return $"{alive ?? "–"} / {pct.ToString(CultureInfo.InvariantCulture)} %";
        if (s.Cap is { } cap)
            return cap > 0 ? $"{alive ?? "–"} / {cap.ToString(CultureInfo.InvariantCulture)}"
                 : alive is null ? "∞" : $"{alive} / ∞";
        return alive ?? "–";
    }

    /// <summary>
    /// Baut die Zeilen für alle Spezies der Antwort in deren Reihenfolge.
    /// </summary>
    public static IReadOnlyList<ServerLimitRow> Rows(ServerLimitsResponseDto? limits, string? ownSpecies)
    {
        // A missing response yields an empty list rather than null; otherwise the species keep the
        // order of the response.
        if (limits is null) return Array.Empty<ServerLimitRow>();
        return limits.Species.Select(s =>
        {
            var band = Band(s);
            return new ServerLimitRow(s.Species, PopulationText(s), band, Label(band),
                                      IsOwn(s.Species, ownSpecies),
                                      Segments(s), GroupText(s));
        }).ToList();
    }

    /// <summary>Anzahl gefüllter Segmente (0 bis <see cref="SegmentCount"/>).</summary>
    public static int Segments(SpeciesLimitDto s)
    {
        // Percent caps and zero or negative counts leave the bar empty.
        if (s.Alive is not { } alive || alive <= 0 || IsPercent(s))
            return 0;
        // The bar is filled proportionally and rounded up, with at least one cell, e.g. alive 3 of
        // cap 10 gives ceil(2.1) = 3, alive 1 of 100 gives 1, and alive 15 of 10 is clamped to 7.
        if (s.Unlimited != true && s.Cap is { } cap and > 0)
            return Math.Clamp((int)Math.Ceiling(alive / (double)cap * SegmentCount), 1, SegmentCount);
        // Without a usable cap, each living animal fills one cell, up to seven.
        return Math.Min(SegmentCount, alive);
    }

    /// <summary>
    /// Unlimited overrides percent mode, so an unlimited species never takes the percent branches.
    /// </summary>
    private static bool IsPercent(SpeciesLimitDto s) =>
        string.Equals(s.CapMode, "percent", StringComparison.OrdinalIgnoreCase) && s.Unlimited != true;

    /// <summary>Gruppenregel der Spezies als Text; null ohne bekannte Regel.</summary>
    public static string? GroupText(SpeciesLimitDto s) => s.GroupRule switch
    {
        "solo" => Loc.F("Ov_Limits_Group", GroupLimitText(0)),
        "max" when s.GroupCap is > 0 => Loc.F("Ov_Limits_Group", GroupLimitText(s.GroupCap)),
        _ => null,
    };

    /// <summary>Die Konfigurationszeile.</summary>
    public static string ConfigNote(ServerLimitsResponseDto? limits, DateTimeOffset now)
    {
        if (limits is null) return "";
        var parts = new List<string>();
        // The disabled note is only added when group limits are available; unavailability takes
        // precedence.
        if (!limits.GroupLimitsAvailable) parts.Add(Loc.T("Ov_Limits_GroupLimitsUnavailable"));
        else if (limits.GroupLimitsEnabled == false) parts.Add(Loc.T("Ov_Limits_NoGroupLimit"));
        if (limits.PopulationAvailable && limits.PopulationEnabled == false)
            parts.Add(Loc.T("Ov_Limits_NoPopulationLimit"));
        // The older of the two config timestamps is taken; when both are missing, DefaultIfEmpty
        // yields the default value, which the next check skips.
        var oldest = new[] { limits.PopulationConfigUpdatedAt, limits.GroupLimitsConfigUpdatedAt }
            .Where(x => x is not null).Select(x => x!.Value).DefaultIfEmpty().Min();
        if (oldest != default && now - oldest > ConfigStaleAfter)
            parts.Add(Loc.F("Ov_Limits_ConfigAge", UpdatedAgo(oldest, now)));
        return string.Join(" · ", parts);
    }

    /// <summary>Kompakter Panelstatus oberhalb der Liste.</summary>
    public static string CompactStatus(ServerLimitsResponseDto? limits, string? state)
    {
        var parts = new List<string>();
        if (limits?.PlayersOnline is { } players) parts.Add(Loc.F("Ov_Limits_Players", players));
        // The text before the placeholder of the "updated" string is cut from the state, so only
        // the age part remains in the compact line.
        string prefix = Loc.T("Ov_Limits_Updated").Split("{0}")[0];
        if (!string.IsNullOrEmpty(state))
            parts.Add(state.StartsWith(prefix, StringComparison.Ordinal) ? state[prefix.Length..] : state);
        return string.Join(" · ", parts);
    }

    public static string? GroupLimitText(int? limit) => limit switch
    {
        null => null,
        0 => Loc.T("Ov_Limits_Solo"),
        > 0 => Loc.F("Ov_Limits_Max", limit.Value.ToString(CultureInfo.InvariantCulture)),
        _ => null,
    };

    public static string NotCurrentText => Loc.T("Ov_Limits_NotCurrent");

    public static string StateText(ServerLimitsResponseDto? limits, bool refreshing, bool lastRefreshFailed, DateTimeOffset now)
    {
        // The checks run in order: no data, refresh in progress, nothing to report, then stale
        // (failed refresh or older than 90 seconds), and only then the age text.
        if (limits is null) return refreshing ? Loc.T("Live_Loading") : "";
        if (refreshing) return Loc.T("Ov_Limits_Refreshing");
        if (!limits.PopulationAvailable && limits.Species.Count == 0) return "";
        if (lastRefreshFailed || now - limits.UpdatedAt > TimeSpan.FromSeconds(90))
            return NotCurrentText;
        return Loc.F("Ov_Limits_Updated", UpdatedAgo(limits.UpdatedAt, now));
    }

    /// <summary>
    /// Comparison ignores surrounding whitespace and case, and an empty or blank own species never
    /// matches.
    /// </summary>
    private static bool IsOwn(string species, string? own) =>
        !string.IsNullOrWhiteSpace(own)
        && string.Equals(species.Trim(), own.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Relativer Text für den Populations-Aufklapper.</summary>
    public static string UpdatedAgo(DateTimeOffset updatedAt, DateTimeOffset now)
    {
        // A timestamp in the future gives a negative difference and therefore also counts as just
        // now; e.g. 90 seconds gives one minute, since each unit is truncated.
        var d = now - updatedAt;
        if (d < TimeSpan.FromSeconds(5)) return Loc.T("Time_JustNow");
        if (d < TimeSpan.FromMinutes(1)) return Loc.F("Ov_Ago_Seconds", (int)d.TotalSeconds);
        if (d < TimeSpan.FromHours(1)) return Loc.F("Ov_Ago_Minutes", (int)d.TotalMinutes);
        if (d < TimeSpan.FromDays(1)) return Loc.F("Ov_Ago_Hours", (int)d.TotalHours);
        return Loc.Plural("Time_DaysAgo", (int)d.TotalDays);
    }

    /// <summary>Ab diesem Alter gilt die Konfigurationszeile als veraltet.</summary>
    public static readonly TimeSpan ConfigStaleAfter = TimeSpan.FromMinutes(10);
}
