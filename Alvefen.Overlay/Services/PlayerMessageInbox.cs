using System;
using System.Collections.Generic;
using System.Linq;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Which unread messages still deserve an interruption, from one poll of
/// the backend contract list. Old messages stay in history but stop
/// surfacing: anything older than <see cref="MaxAge"/> or already shown
/// in an earlier session is dropped instead of flooding the overlay.
/// Pure over the inputs (no clock outside the parameter, no settings).
/// </summary>
public static class PlayerMessageInbox
{
    /// <summary>Messages this old are not shown, even if they were never
    /// seen.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>Ledger size: bounds the set of message ids already
    /// shown.</summary>
    public const int MaxRemembered = 300;

    /// <summary>Never more banners than this at once: the rest of a
    /// backlog is reported as an overflow count.</summary>
    public const int MaxBanners = 3;

    /// <summary>
    /// Show is in oldest-first order; Overflow counts the fresh messages left out of Show and is
    /// never negative.
    /// </summary>
    public sealed record Decision(IReadOnlyList<PlayerOverlayMessageDto> Show, int Overflow);

    /// <summary>Unread, recent, not yet handled, oldest first, deduplicated
    /// by id.</summary>
    public static List<PlayerOverlayMessageDto> Fresh(
        IEnumerable<PlayerOverlayMessageDto> messages,
        IReadOnlyCollection<string> shown,
        DateTimeOffset now)
    {
        // A missing CreatedAt counts as now, so it always passes the age check and sorts as if
        // created this instant. When ids repeat, the first occurrence wins.
        return messages
            .Where(m =>
                !m.Read &&
                !string.IsNullOrWhiteSpace(m.Id) &&
                !shown.Contains(m.Id) &&
                now - (m.CreatedAt ?? now) <= MaxAge)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderBy(m => m.CreatedAt ?? now)
            .ToList();
    }

    /// <summary>Decide banners from one poll.</summary>
    public static Decision Decide(
        IEnumerable<PlayerOverlayMessageDto> messages,
        IReadOnlyCollection<string> shown,
        DateTimeOffset now)
    {
        var fresh = Fresh(messages, shown, now);
        // Keeps the newest MaxBanners from the tail. With 5 fresh, 2 are skipped, 3 are shown and
        // Overflow is 2. With 2 fresh, nothing is skipped.
        var banners = fresh.Skip(Math.Max(0, fresh.Count - MaxBanners)).ToList();
        return new Decision(banners, fresh.Count - banners.Count);
    }

    /// <summary>Merge ids into the ledger: drop duplicates, cap total
    /// size while keeping the newest entries.</summary>
    public static List<string> Remember(
        IEnumerable<string> shown,
        IEnumerable<string> newlyShown)
    {
        var merged = shown.ToList();
        foreach (var id in newlyShown)
        {
            if (!merged.Contains(id))
            {
                merged.Add(id);
            }
        }

        // The list is in insertion order, so trimming the head drops the oldest ids. For example,
        // 305 entries keep the last 300.
        return merged.Count <= MaxRemembered
            ? merged
            : merged.Skip(merged.Count - MaxRemembered).ToList();
    }
}
