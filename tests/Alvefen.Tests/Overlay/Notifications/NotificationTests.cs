using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Notifications;

public sealed class NotificationTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 14, 21, 30, 0, TimeSpan.Zero);
    private static readonly TimeZoneInfo Berlin = TimeZoneInfo.CreateCustomTimeZone("test+2", TimeSpan.FromHours(2), "test+2", "test+2");

    private static NotificationEntry Entry(string key, string category = "garage", double hoursAgo = 0, bool read = false) =>
        new() { Key = key, Category = category, Title = "t", Body = "b", At = Now.AddHours(-hoursAgo), Read = read };

    [Fact]
    public void TryAdd_KeepsOnlyNewKnownEnabledRecentEntries()
    {
        var list = new List<NotificationEntry>();
        var loud = Entry("k1");
        loud.Severity = "loud";
        loud.Title = "  " + new string('x', 100);

        Assert.True(NotificationCenter.TryAdd(list, loud, [], Now));
        Assert.Equal((NotificationSeverity.Routine, 80), (loud.Severity, loud.Title.Length));
        Assert.EndsWith("x…", loud.Title);
        Assert.False(NotificationCenter.TryAdd(list, Entry("k1"), [], Now));
        Assert.False(NotificationCenter.TryAdd(list, Entry("k2", "quests"), [], Now));
        Assert.False(NotificationCenter.TryAdd(list, Entry("k3", "shop"), ["shop"], Now));
        Assert.False(NotificationCenter.TryAdd(list, Entry("k4", hoursAgo: 15 * 24), [], Now));
        Assert.False(NotificationCenter.TryAdd(list, Entry(" "), [], Now));
        Assert.Single(list);
    }

    [Fact]
    public void History_IsCappedPerScopeAndInScopes()
    {
        var list = Enumerable.Range(0, NotificationCenter.MaxEntries).Select(i => Entry("e" + i, hoursAgo: 1 + i)).ToList();

        Assert.True(NotificationCenter.TryAdd(list, Entry("newest"), [], Now));
        Assert.False(NotificationCenter.TryAdd(list, Entry("oldest", hoursAgo: 500 / 4), [], Now));
        Assert.Equal(NotificationCenter.MaxEntries, list.Count);
        Assert.DoesNotContain(list, e => e.Key == "e99");

        var history = Enumerable.Range(0, 7).ToDictionary(i => "scope" + i, i => new List<NotificationEntry> { Entry("s" + i, hoursAgo: i) });
        history[" "] = [Entry("blank")];
        history["stale"] = [Entry("old", hoursAgo: 24 * 20)];
        history["scope0"].Add(Entry("x", "cases"));
        history["scope0"][0].Severity = "urgent";

        var normalized = NotificationCenter.NormalizeHistory(history, Now);

        Assert.Equal(["scope0", "scope1", "scope2", "scope3", "scope4"], normalized.Keys.Order());
        Assert.Equal(NotificationSeverity.Routine, Assert.Single(normalized["scope0"]).Severity);
        Assert.Empty(NotificationCenter.NormalizeHistory(null, Now));
    }

    [Fact]
    public void ScopeKey_IsOneBucketPerUserAndServer()
    {
        var user = Guid.NewGuid();
        var key = NotificationCenter.ScopeKey(user, Guid.Parse("11111111-1111-1111-1111-111111111111"));

        Assert.Matches("^[0-9a-f]{24}$", key);
        Assert.Equal(key, NotificationCenter.ScopeKey(user, Guid.Parse("11111111-1111-1111-1111-111111111111")));
        Assert.NotEqual(key, NotificationCenter.ScopeKey(user, Guid.NewGuid()));
        Assert.Null(NotificationCenter.ScopeKey(user, Guid.Empty));
        Assert.Null(NotificationCenter.ScopeKey(null, Guid.NewGuid()));
    }

    [Fact]
    public void Panel_GroupsUnreadTodayAndOlderOnTheLocalDay()
    {
        var list = new List<NotificationEntry>
        {
            Entry("unread-old", hoursAgo: 30), Entry("read-today", hoursAgo: 23, read: true),
            Entry("read-yesterday", hoursAgo: 24, read: true), Entry("unread-new", hoursAgo: 1), Entry("dismissed"),
        };
        Assert.True(NotificationCenter.Dismiss(list, "dismissed"));
        Assert.False(NotificationCenter.Dismiss(list, "nope"));

        var groups = NotificationCenter.Grouped(list, Now, Berlin);

        Assert.Equal([NotificationCenter.Group.New, NotificationCenter.Group.Today, NotificationCenter.Group.Older], groups.Select(g => g.Group));
        Assert.Equal(["unread-new", "unread-old"], groups[0].Items.Select(e => e.Key));
        Assert.Equal("read-today", Assert.Single(groups[1].Items).Key);
        Assert.Equal(2, NotificationCenter.UnreadCount(list));
        NotificationCenter.MarkAllRead(list);
        Assert.Equal(0, NotificationCenter.UnreadCount(list));
        Assert.Equal(["", "7", "99", "99+"], new[] { 0, 7, 99, 100 }.Select(NotificationCenter.BadgeText));
    }

    [Fact]
    public void Toasts_QuietModeLetsOnlyWarningsThrough()
    {
        var warning = Entry("w");
        warning.Severity = NotificationSeverity.Warning;

        Assert.True(NotificationCenter.ShouldToast(Entry("r"), toastsEnabled: true, quietMode: false));
        Assert.False(NotificationCenter.ShouldToast(Entry("r"), toastsEnabled: true, quietMode: true));
        Assert.True(NotificationCenter.ShouldToast(warning, toastsEnabled: true, quietMode: true));
        Assert.False(NotificationCenter.ShouldToast(warning, toastsEnabled: false, quietMode: false));
        Assert.True(NotificationCenter.SupportReplyArrived(2, 3));
        Assert.False(NotificationCenter.SupportReplyArrived(3, 3));
        Assert.False(NotificationCenter.SupportReplyArrived(null, 3));
    }

    [Fact]
    public void When_ReadsAsAgeThenClockThenDate()
    {
        static string Text(string key) => key == "Notify_MinutesAgo" ? "{0} min" : key;

        Assert.Equal("Notify_JustNow", NotificationCenter.When(Now.AddSeconds(-59), Now, Text, Berlin));
        Assert.Equal("59 min", NotificationCenter.When(Now.AddMinutes(-59.5), Now, Text, Berlin));
        Assert.Equal("00:30", NotificationCenter.When(Now.AddHours(-23), Now, Text, Berlin));
        Assert.Equal("13.05. 23:30", NotificationCenter.When(Now.AddHours(-24), Now, Text, Berlin));
    }

    private static PlayerOverlayMessageDto Message(string id, double hoursAgo, bool read = false) =>
        new(id, "body " + id, read, Now.AddHours(-hoursAgo));

    [Fact]
    public void Inbox_ShowsTheNewestThreeFreshMessagesAndCountsTheRest()
    {
        var messages = new[]
        {
            Message("m5", 1), Message("m1", 5), Message("read", 1, read: true), Message("seen", 2), Message("m3", 3),
            Message("ancient", 24 * 8), Message("m2", 4), Message("m4", 2), Message("m4", 2), Message(" ", 1),
            new PlayerOverlayMessageDto("undated", "", false, null),
        };

        var decision = PlayerMessageInbox.Decide(messages, ["seen"], Now);

        Assert.Equal(["m4", "m5", "undated"], decision.Show.Select(m => m.Id));
        Assert.Equal(3, decision.Overflow);
    }

    [Fact]
    public void Inbox_LedgerDropsDuplicatesAndKeepsTheNewest()
    {
        var ledger = Enumerable.Range(0, PlayerMessageInbox.MaxRemembered).Select(i => "id" + i).ToList();

        var merged = PlayerMessageInbox.Remember(ledger, ["id5", "new1", "new1"]);

        Assert.Equal(PlayerMessageInbox.MaxRemembered, merged.Count);
        Assert.Equal(["id1", "new1"], new[] { merged[0], merged[^1] });
        Assert.Equal(["a", "b"], PlayerMessageInbox.Remember(["a"], ["b", "a"]));
    }
}
