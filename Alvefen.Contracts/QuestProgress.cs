using System.Globalization;

namespace Alvefen.Contracts;

/// <summary>Quest period bucket keys. The key of the active bucket is stored in
/// <see cref="QuestDto.PeriodKey"/>; a stored key that no longer matches is a bucket that
/// has rolled over, and its progress is stale.
///
/// Daily keys are UTC <c>yyyy-MM-dd</c>; weekly keys are ISO 8601 <c>yyyy-Www</c>
/// (ISO week-year plus ISO week number); monthly keys are UTC <c>yyyy-MM</c>.</summary>
public static class QuestProgressModel
{
    /// <summary>The period buckets a quest can fall into, in display order.</summary>
    public static readonly IReadOnlyList<string> Periods = ["daily", "weekly", "monthly"];

    /// <summary>The UTC bucket key a given period falls into on a given date, or null
    /// for an unrecognized period. <paramref name="date"/> is expected to be UTC.</summary>
    public static string? PeriodKeyFor(string period, DateTime date) => period switch
    {
        "daily" => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "weekly" => $"{ISOWeek.GetYear(date)}-W{ISOWeek.GetWeekOfYear(date):00}",
        "monthly" => date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => null,
    };

    // How far either side of `now` a stored key may lie and still count as current,
    // covering the widest timezone offsets.
    private static readonly TimeSpan ZoneSpread = TimeSpan.FromHours(14);

    /// <summary>True when <paramref name="periodKey"/> matches the bucket key of
    /// <paramref name="now"/> shifted by minus the zone spread, not shifted, or shifted by
    /// plus the zone spread. An empty key is never current; a period without a key
    /// (unrecognized period) is always treated as current.</summary>
    public static bool IsCurrent(string period, string? periodKey, DateTimeOffset now)
    {
        // A missing or blank key is never current, so a quest that was never stamped reads as Open
        // and its progress restarts from zero.
        if (string.IsNullOrWhiteSpace(periodKey)) return false;
        if (PeriodKeyFor(period, now.UtcDateTime) is null)
        {
            // Unrecognized period: nothing to compare against, so treat it as current.
            return true;
        }
        // A key is current if it matches the bucket of now shifted back 14 hours, now itself, or
        // now shifted forward 14 hours. At 23:00 UTC, now+14h falls on the next UTC day, so that
        // day's daily key and today's both pass. Keys outside this window are stale.
        foreach (var offset in new[] { now - ZoneSpread, now, now + ZoneSpread })
        {
            if (PeriodKeyFor(period, offset.UtcDateTime) == periodKey) return true;
        }
        return false;
    }

    /// <summary>
    /// Staleness wins: a rolled-over quest is Open even if ClaimedAt or CompletedAt is set. Claimed
    /// is checked before Completed, so a quest with both shows as Claimed.
    /// </summary>
    public static QuestState State(QuestDto quest, DateTimeOffset now) =>
        !IsCurrent(quest.Period, quest.PeriodKey, now) ? QuestState.Open
        : quest.ClaimedAt is not null ? QuestState.Claimed
        : quest.CompletedAt is not null ? QuestState.Completed
        : QuestState.Open;

    /// <summary>The progress number to display for the quest, already reconciled against the
    /// current period: the raw <see cref="QuestDto.Progress"/> (never below zero) when it's
    /// current, or <c>null</c> (meaning "restart from zero") when the period has rolled over.</summary>
    public static double? CurrentProgress(QuestDto quest, DateTimeOffset now) =>
        IsCurrent(quest.Period, quest.PeriodKey, now) ? Math.Max(0, quest.Progress) : null;

    /// <summary>Fraction (0..1) toward the goal's target, or null when the quest has no numeric
    /// target (a completion-only quest) or the target isn't a positive number. A quest that is
    /// completed or claimed counts as 1.</summary>
    public static double? Fraction(QuestDto quest, DateTimeOffset now)
    {
        // Null, zero or negative targets give null, which also guards the division below.
        if (quest.Goal.Target is not > 0) return null;
        if (State(quest, now) != QuestState.Open) return 1.0;
        // Stale progress counts as 0. Overshoot is clamped, so progress 15 of target 10 gives 1.0.
        return Math.Clamp((CurrentProgress(quest, now) ?? 0) / quest.Goal.Target.Value, 0.0, 1.0);
    }

    /// <summary>Groups quests by their period, in <see cref="Periods"/> display order first,
    /// then any unrecognized period, omitting empty groups.</summary>
    public static IReadOnlyList<(string Period, IReadOnlyList<QuestDto> Quests)> Group(
        IEnumerable<QuestDto> quests)
    {
        var list = quests.ToList();
        // Known periods come first in Periods order, then unrecognized ones in the order they
        // first appear in the input.
        var order = Periods.Concat(list.Select(q => q.Period).Distinct().Where(p => !Periods.Contains(p))).ToList();
        return [.. order.Select(p => (Period: p, Quests: (IReadOnlyList<QuestDto>)list.Where(q => q.Period == p).ToList()))
            .Where(g => g.Quests.Count > 0)];
    }
}
