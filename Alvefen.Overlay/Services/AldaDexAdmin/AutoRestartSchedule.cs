using System.Globalization;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The auto-restart strip's reading of wall clocks: position of the day, the
/// next occurrence of a given clock time, and the single slot that comes first
/// from now. Pure, so the 24-hour strip's math is testable without the game.
/// </summary>
public static class AutoRestartSchedule
{
    // The settings editor takes free text, so hand-typed times may be padded
    // or single-digit. Anything else is rejected so a typo never reaches the
    // config file or the strip.
    private static readonly Regex TimePattern = new(
        @"^\s*(\d{1,2}):(\d{2})\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse a configured clock time ("H:mm" or "HH:mm") into a time of day;
    /// returns false when the text is anything else.
    /// </summary>
    public static bool TryParseTime(string text, out TimeSpan time)
    {
        time = default;
        Match match;
        if (text is not null)
        {
            match = TimePattern.Match(text);
        }
        else
        {
            // Null text is treated like a failed match, returning false with time left at zero.
            match = null!;
        }

        if (match is null || !match.Success)
        {
            return false;
        }

        // Each group is one or two digits, so the parse cannot overflow or fail.
        var hour = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minute = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // The pattern accepts any one or two digits, so values like 24:00 or 7:75 get this far and
        // are rejected here.
        if (hour > 23 || minute > 59)
        {
            return false;
        }

        time = new TimeSpan(hour, minute, 0);
        return true;
    }

    /// <summary>
    /// The configured restart times the strip can show: unparseable entries are
    /// dropped and the rest are deduplicated and ascending, so the list is
    /// stable and one marker sits per distinct time.
    /// </summary>
    public static IReadOnlyList<TimeSpan> Times(IEnumerable<string> raw)
        => (raw ?? [])
            .Select(t => TryParseTime(t, out var time) ? time : (TimeSpan?)null)
            .OfType<TimeSpan>()
            .Distinct()
            .Order()
            .ToList();

    /// <summary>
    /// Resolve an IANA zone name. Null when the name is empty or unknown, or
    /// when the zone cannot be loaded; the strip renders without countdowns in
    /// that case rather than failing.
    /// </summary>
    public static TimeZoneInfo? ResolveZone(string? iana)
    {
        // Whitespace-only names count as empty and never reach the system lookup.
        if (string.IsNullOrWhiteSpace(iana))
        {
            return null;
        }

        try
        {
            // An IANA name with a Windows equivalent is looked up by that id;
            // otherwise the name is looked up as given.
            return TimeZoneInfo.TryConvertIanaIdToWindowsId(iana, out var windows)
                ? TimeZoneInfo.FindSystemTimeZoneById(windows)
                : TimeZoneInfo.FindSystemTimeZoneById(iana);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The next future instant at which a clock reads <paramref name="timeOfDay"/>
    /// in <paramref name="zone"/>. Walks today, tomorrow and the day after: a clock
    /// time that falls in a DST gap does not exist on that date and is skipped, and
    /// one in a fall-back overlap exists twice — the earlier instant of the two is
    /// taken, so it never comes around late.
    /// </summary>
    public static DateTimeOffset NextOccurrence(TimeSpan timeOfDay, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The date comes from the zone's calendar, not the machine's, so "today" is the game's
        // today near midnight.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // A daily time can be past today and in a gap tomorrow, but gaps never fall on consecutive
        // days, so the third day always yields one unless the zone's rules are unusual.
        for (var offset = 0; offset < 3; offset++)
        {
            // The wall-clock date plus time stays Unspecified, so the zone checks read it as a
            // clock time in the zone rather than in machine-local time or UTC.
            var date = DateTime.SpecifyKind(today.AddDays(offset) + timeOfDay, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(date))
            {
                continue;
            }

            // In a fall-back overlap the larger offset gives the earlier instant. With +02:00
            // falling back to +01:00, 01:30 is 23:30 UTC at +02:00 and 00:30 UTC at +01:00, so Max
            // picks 23:30.
            var utcOffset = zone.IsAmbiguousTime(date)
                ? zone.GetAmbiguousTimeOffsets(date).Max()
                : zone.GetUtcOffset(date);
            var candidate = new DateTimeOffset(date, utcOffset);
            // Strictly later, so a slot that reads exactly now rolls to the next day instead of
            // being returned as already due.
            if (candidate > now)
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("no occurrence within three days");
    }

    /// <summary>
    /// Where a clock time falls on a 24-hour strip: 0 is midnight, 1 the next
    /// midnight.
    /// </summary>
    public static double DayPosition(TimeSpan timeOfDay) => timeOfDay.TotalMinutes / 1440d;

    /// <summary>Where "now" sits on the day strip, 0..1, in the game's timezone.</summary>
    public static double NowPosition(DateTimeOffset now, TimeZoneInfo zone)
        => DayPosition(TimeZoneInfo.ConvertTime(now, zone).TimeOfDay);

    /// <summary>
    /// Whole hours and minutes until an occurrence. Rounds the remainder up, so
    /// the display never shows 0m for a restart that has not happened yet.
    /// </summary>
    public static (int Hours, int Minutes) Countdown(TimeSpan until)
    {
        // Partial minutes round up and anything at or below zero becomes 1, so 61.2 minutes gives
        // 62 and reads (1, 2).
        var minutes = Math.Max(1, (int)Math.Ceiling(until.TotalMinutes));
        return (minutes / 60, minutes % 60);
    }

    /// <summary>
    /// The configured warning leads: positive values only, deduplicated, biggest
    /// first.
    /// </summary>
    public static IReadOnlyList<int> WarnLeads(IEnumerable<int> seconds)
        => (seconds ?? [])
            .Where(s => s > 0)
            .Distinct()
            .OrderDescending()
            .ToList();

    /// <summary>
    /// A single warning lead read out in whole minutes when it divides evenly
    /// into them, otherwise in seconds: 600 -> (10, minutes), 30 ->
    /// (30, seconds), 90 -> (90, seconds).
    /// </summary>
    /// <param name="seconds">The warning lead in seconds.</param>
    public static (int Value, bool Minutes) WarnUnit(int seconds)
        => seconds % 60 == 0 ? (seconds / 60, true) : (seconds, false);

    /// <summary>
    /// Build the overview partial once per status push. A timezone that fails to
    /// resolve still yields the strip: its positions and the configured warning
    /// leads survive, with every countdown and the next-restart pick missing.
    /// </summary>
    public static AutoRestartOverview Overview(AutoRestartConfig config, DateTimeOffset now)
    {
        var zone = ResolveZone(config.Timezone);
        // Disabled or unresolved configs still list slot positions; only instants, countdowns and
        // the next pick are withheld.
        var countdowns = config.Enabled && zone is not null;
        var slots = Times(config.Times)
            .Select(t => countdowns
                ? new AutoRestartSlot(t, DayPosition(t), NextOccurrence(t, now, zone!), NextOccurrence(t, now, zone!) - now)
                : new AutoRestartSlot(t, DayPosition(t), null, null))
            .ToList();

        // Times are distinct, so slot records never compare equal and IndexOf finds the exact slot
        // MinBy chose.
        int? next = countdowns && slots.Count > 0
            ? slots.IndexOf(slots.MinBy(s => s.Until!.Value)!)
            : null;

        return new AutoRestartOverview(
            Enabled: config.Enabled,
            Timezone: config.Timezone,
            ZoneKnown: zone is not null,
            Slots: slots,
            NowPosition: zone is not null ? NowPosition(now, zone) : null,
            NextIndex: next,
            WarnSeconds: WarnLeads(config.WarnSeconds));
    }
}

/// <summary>
/// The whole partial the admin panel renders the 24-hour strip from, carried on
/// the status payload so the view never re-derives a time zone.
/// </summary>
/// <param name="Enabled">The on/off switch, passed through for the caption.</param>
/// <param name="Timezone">The configured zone, verbatim.</param>
/// <param name="ZoneKnown">False when the name could not be resolved to a clock.</param>
/// <param name="Slots">One position per distinct configured time, ascending; empty when no time parses.</param>
/// <param name="NowPosition">Where "now" sits on the 24-hour strip, or null when the zone is unknown.</param>
/// <param name="NextIndex">Index into <see cref="Slots"/> of the first occurrence from now, or null when auto-restart is off, the zone is unknown or there are no slots.</param>
/// <param name="WarnSeconds">The warning leads, deduplicated and largest-first; positive values only.</param>
public sealed record AutoRestartOverview(
    bool Enabled,
    string Timezone,
    bool ZoneKnown,
    IReadOnlyList<AutoRestartSlot> Slots,
    double? NowPosition,
    int? NextIndex,
    IReadOnlyList<int> WarnSeconds);
