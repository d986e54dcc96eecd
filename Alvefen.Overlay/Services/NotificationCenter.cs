namespace Alvefen.Overlay.Services;

/// <summary>One notification in the local history. The key is the dedup key; Title/Body are the
/// already-localized text; <see cref="Target"/> is where opening the entry leads.</summary>
public sealed class NotificationEntry
{
    public string Key { get; set; } = "";
    public string Category { get; set; } = "";
    public string Severity { get; set; } = NotificationSeverity.Routine;
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Target { get; set; }
    public DateTimeOffset At { get; set; }
    public bool Read { get; set; }
    public bool Dismissed { get; set; }
}

public static class NotificationSeverity
{
    public const string Routine = "routine";
    public const string Warning = "warning";
    /// <summary>
    /// The match is exact and case-sensitive, so "Warning" or any unknown value becomes routine.
    /// </summary>
    public static string Normalize(string? value) => value == Warning ? Warning : Routine;
}

/// <summary>Notification category: label key and whether it is currently available.</summary>
public sealed record NotificationSource(string Category, string LabelKey, bool Available);

public static class NotificationCenter
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(14);
    public const int MaxEntries = 100, MaxScopes = 5, MaxTitleLength = 80, MaxBodyLength = 400;

    /// <summary>The closed category set. Only available categories count as known.</summary>
    public static readonly IReadOnlyList<NotificationSource> Sources =
    [
        new("messages",  "Notify_Cat_Messages", true),
        new("support",   "Notify_Cat_Support", true),
        new("garage",    "Notify_Cat_Garage", true),
        new("shop",      "Notify_Cat_Shop", true),
        new("groups",    "Notify_Cat_Groups", true),
        new("quests",    "Notify_Cat_Quests", false),
        new("prime",     "Notify_Cat_Prime", false),
        new("cases",     "Notify_Cat_Cases", false),
        new("server",    "Notify_Cat_ServerStatus", false),
    ];

    public static bool IsKnownCategory(string category) =>
        Sources.Any(s => s.Available && s.Category == category);

    /// <summary>Lower-cased hex of the first 12 bytes of SHA256("alvefen-notify|{userId:N}|{serverId:N}") — one history
    /// bucket per user and server; null when either id is missing or empty.</summary>
    public static string? ScopeKey(Guid? userId, Guid? serverId)
    {
        // Guid.Empty counts as missing, so no bucket is ever built from an empty id.
        if (userId is not { } u || serverId is not { } s || u == Guid.Empty || s == Guid.Empty) return null;
        var bytes = System.Text.Encoding.UTF8.GetBytes($"alvefen-notify|{u:N}|{s:N}");
        // 12 bytes give a 24-character key.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes), 0, 12).ToLowerInvariant();
    }

    /// <summary>One add-path for every producer: drops empty keys, unknown or disabled categories, entries older than
    /// <see cref="Retention"/> and duplicate keys; normalizes the severity, clips title and body, adds and prunes.
    /// Returns whether the entry is still in the list.</summary>
    public static bool TryAdd(List<NotificationEntry> list, NotificationEntry entry,
        IReadOnlyCollection<string> disabledCategories, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(entry.Key) || !IsKnownCategory(entry.Category)
            || disabledCategories.Contains(entry.Category)) return false;
        // The test is strict, so an entry exactly Retention old is still accepted, and a future
        // timestamp gives a negative age and passes.
        if (now - entry.At > Retention) return false;
        // Keys compare ordinally, matching the dedup set in Prune.
        if (list.Any(e => e.Key == entry.Key)) return false;
        entry.Severity = NotificationSeverity.Normalize(entry.Severity);
        entry.Title = Clip(entry.Title, MaxTitleLength); entry.Body = Clip(entry.Body, MaxBodyLength);
        list.Add(entry);
        Prune(list, now);
        // Prune can drop the new entry when it is older than the newest MaxEntries, so membership
        // is checked again instead of returning true.
        return list.Contains(entry);
    }

    public static void Prune(List<NotificationEntry> list, DateTimeOffset now)
    {
        // Nulls are dropped first so the later passes can read Key and At. Entries whose category
        // is no longer available are deleted here too, but disabled categories are not.
        list.RemoveAll(e => e == null || string.IsNullOrWhiteSpace(e.Key)
            || now - e.At > Retention || !IsKnownCategory(e.Category));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // RemoveAll tests entries front to back, so the first entry with a key is kept and later
        // duplicates go.
        list.RemoveAll(e => !seen.Add(e.Key));
        if (list.Count <= MaxEntries) return;
        // The sort is stable, so among equal timestamps the earlier list positions survive. The
        // set compares entries by reference.
        var keep = list.OrderByDescending(e => e.At).Take(MaxEntries).ToHashSet();
        list.RemoveAll(e => !keep.Contains(e));
    }

    /// <summary>Stored history → pruned per-scope lists with normalized severities, keeping at most
    /// <see cref="MaxScopes"/> scopes (those with the newest entries).</summary>
    public static Dictionary<string, List<NotificationEntry>> NormalizeHistory(
        Dictionary<string, List<NotificationEntry>>? history, DateTimeOffset now)
    {
        var normalized = new Dictionary<string, List<NotificationEntry>>(StringComparer.Ordinal);
        if (history is null) return normalized;
        foreach (var (scope, raw) in history)
        {
            if (string.IsNullOrWhiteSpace(scope) || raw is null) continue;
            // Pruning works on a copy, so the stored list keeps its order and length. The entries
            // are shared, though, so the severity fix below changes the stored objects.
            var list = raw.ToList();
            foreach (var entry in list.Where(e => e is not null)) entry.Severity = NotificationSeverity.Normalize(entry.Severity);
            Prune(list, now);
            // Empty scopes are left out. This also keeps Max on the newest-entry sort from failing
            // on an empty list.
            if (list.Count > 0) normalized[scope] = list;
        }
        if (normalized.Count <= MaxScopes) return normalized;
        return normalized
            .OrderByDescending(kv => kv.Value.Max(e => e.At))
            .Take(MaxScopes)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }

    public static IEnumerable<NotificationEntry> Visible(IEnumerable<NotificationEntry> list) => list.Where(e => !e.Dismissed);

    /// <summary>
    /// Dismissed entries never count, even if Read were false.
    /// </summary>
    public static int UnreadCount(IEnumerable<NotificationEntry> list)
        => list.Count(e => !e.Dismissed && !e.Read);

    /// <summary>Badge text: empty for none, capped at "99+".</summary>
    public static string BadgeText(int unread) => unread <= 0 ? "" : unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public enum Group { New, Today, Older }

    /// <summary>Group buckets: New (unread), Today (read, this local day), Older — newest-first inside
    /// each bucket; empty buckets are left out.</summary>
    public static IReadOnlyList<(Group Group, IReadOnlyList<NotificationEntry> Items)> Grouped(
        IEnumerable<NotificationEntry> list, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Unread entries are always New whatever their age. Only read ones are split by their
        // local date in the given zone.
        Group GroupOf(NotificationEntry e) => e.Read
            ? (TimeZoneInfo.ConvertTime(e.At, zone).Date == today ? Group.Today : Group.Older) : Group.New;
        var visible = Visible(list).OrderByDescending(e => e.At).ToList();
        return new[] { Group.New, Group.Today, Group.Older }
            .Select(g => (g, (IReadOnlyList<NotificationEntry>)visible.Where(e => GroupOf(e) == g).ToList()))
            .Where(x => x.Item2.Count > 0).ToList();
    }

    /// <summary>MarkAllRead: the unread counter clears, the notifications stay in Today/Older.</summary>
    public static void MarkAllRead(IEnumerable<NotificationEntry> list)
    {
        foreach (var entry in list) entry.Read = true;
    }

    /// <summary>Dismiss: hidden from the panel and marked read. Returns false when no entry has the key.</summary>
    public static bool Dismiss(IEnumerable<NotificationEntry> list, string key)
    {
        // Keys are unique after Prune, so the first match is the only one.
        var entry = list.FirstOrDefault(e => e.Key == key);
        if (entry is null) return false;
        entry.Dismissed = true; entry.Read = true;
        return true;
    }

    /// <summary>Toast decision: toasts must be enabled, and quiet mode lets only warnings through.
    /// Entries and the badge are never suppressed by either setting.</summary>
    public static bool ShouldToast(NotificationEntry entry, bool toastsEnabled, bool quietMode)
        => toastsEnabled
           && (!quietMode || entry.Severity == NotificationSeverity.Warning);

    /// <summary>A support reply counts only when a baseline unread count was captured and the
    /// new count grew past it.</summary>
    public static bool SupportReplyArrived(int? baseline, int unread)
        => baseline is { } count && unread > count;

    /// <summary>Timestamp text: "just now" under a minute, minutes under an hour, HH:mm when it landed
    /// on the same local day, otherwise dd.MM. HH:mm; <paramref name="zone"/> pins the day boundary.</summary>
    public static string When(DateTimeOffset at, DateTimeOffset now, Func<string, string> text, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var age = now - at;
        if (age < TimeSpan.FromMinutes(1)) return text("Notify_JustNow");
        // Minutes are truncated, so 59.9 minutes shows as 59.
        if (age < TimeSpan.FromHours(1)) return string.Format(text("Notify_MinutesAgo"), (int)age.TotalMinutes);
        var local = TimeZoneInfo.ConvertTime(at, zone);
        return local.Date == TimeZoneInfo.ConvertTime(now, zone).Date ? local.ToString("HH:mm") : local.ToString("dd.MM. HH:mm");
    }

    /// <summary>Trims and caps a text, ending with an ellipsis when cut.</summary>
    private static string Clip(string value, int max)
    {
        var text = (value ?? "").Trim();
        // Cuts to max - 1 characters plus the ellipsis, so the result is exactly max long. An
        // 85-character title becomes 79 characters and "…", 80 in all. Trimming happens first.
        return text.Length > max ? text[..(max - 1)] + "…" : text;
    }
}
