using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Source origin of an admin-side ticket item.
/// </summary>
public enum AdminTicketSource { AldaDex, Team, Discord }

/// <summary>
/// Admin-side view filter in the mixed Admin → Tickets queue.
/// </summary>
public enum AdminTicketOrigin { All, AldaDex, Team, Discord }

/// <summary>
/// A single row in the mixed Admin → Tickets inbox, from any of the three origins.
/// </summary>
/// <param name="Key">Source-prefixed discovery key (e.g. "aldadex:7", "team:3f2a…"),
/// stable enough for list diffing.</param>
/// <param name="DisplayNumber">Human number within its source. AldaDex is a
/// zero-padded local source number (#0007), Discord is shown as <c>D-0004</c>,
/// Team is the <c>T-####</c> number.</param>
/// <param name="PlayerName">Display name when known.</param>
/// <param name="PlayerSteamId">64-bit Steam ID where the source reports it; null for AldaDex rows.</param>
/// <param name="CategoryLabel">Server-owned category label (e.g. "Verwaltung").</param>
/// <param name="StatusKey">Server-owned status key; null for AldaDex rows.</param>
/// <param name="StatusLabel">Already-localised status label (AldaDex only).</param>
/// <param name="Urgent">Urgency, where the source can express it (AldaDex only).</param>
/// <param name="Unread">Unread-for-staff flag (Team and Discord). Drives the red "new activity" dot.</param>
/// <param name="CreatedAt">Server timestamp — drives the relative "vor X" label.</param>
/// <param name="UpdatedAt">Discord/Team activity hint only. AldaDex rows omit it.</param>
/// <param name="Subject">Ticket subject.</param>
public sealed record AdminTicketItem(
    AdminTicketSource Source,
    string Key,
    string DisplayNumber,
    string? Subject,
    string? PlayerName,
    string? PlayerSteamId,
    string CategoryLabel,
    string? StatusKey,
    string? StatusLabel,
    bool Urgent,
    bool Unread,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt)
{
    /// <summary>
    /// Falls back to CreatedAt because AldaDex rows always have a null UpdatedAt. A row with
    /// neither timestamp sorts last in Merge through DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset? LastActivity => UpdatedAt ?? CreatedAt;
}

/// <summary>
/// Pure merge + mapping for the admin ticket <em>discovery</em> inbox. Kept free of network and
/// XAML so the origin filter, staff-queue search and open-only Team/Discord discovery are
/// unit-testable without a live gateway.
///
/// After merge, duplicate Keys keep their first row and the list is ordered by
/// <see cref="AdminTicketItem.LastActivity"/> descending (recent activity first).
/// </summary>
public static class AdminTicketInbox
{
    /// <summary>Source-prefixed key for an AldaDex ticket — the mod's ticket number.</summary>
    public static string AldaDexKey(string number) => "aldadex:" + number;

    /// <summary>Source-prefixed key for a server Team-inbox incident — the GUID conversation id.</summary>
    public static string TeamKey(Guid id) => "team:" + id.ToString("N");

    /// <summary>Source-prefixed key for a server Discord ticket — the ticket GUID hex.</summary>
    public static string DiscordKey(Guid id) => "discord:" + id.ToString("N");

    /// <summary>Display label for a server Discord ticket — <c>D-####</c>.</summary>
    public static string DiscordNumber(int number) => $"D-{number:0000}";

    /// <summary>
    /// Number 4 becomes "D-0004", and numbers over 9999 keep all their digits. Status is passed
    /// through raw and is only mapped to a filter key inside Merge.
    /// </summary>
    public static AdminTicketItem FromDiscord(OverlayAdminDiscordTicketDto t) =>
        new(AdminTicketSource.Discord, DiscordKey(t.Id), DiscordNumber(t.Number), t.Subject,
            t.CreatorName, t.LinkedSteamId, t.CategoryLabel, t.Status, StatusLabel: null,
            Urgent: false, Unread: t.UnreadForStaff, CreatedAt: t.CreatedAt,
            UpdatedAt: t.LastActivityAt);

    /// <summary>Maps the server-owned Discord inbox status to the admin filter's key set.</summary>
    public static string DiscordStatusFilterKey(string status) => status switch
    {
        "open" or "waiting_for_support" => "waiting_staff",
        "closed" => "resolved",
        _ => "open",
    };

    /// <summary>
    /// PadLeft only widens the number, so "7" becomes "#0007" and "12345" stays "#12345". A missing
    /// or unparseable CreatedAt becomes null, which sorts the row last.
    /// </summary>
    public static AdminTicketItem FromAldaDex(TicketQueueRow row) =>
        new(AdminTicketSource.AldaDex,
            Key: AldaDexKey(row.Number),
            DisplayNumber: "#" + row.Number.PadLeft(4, '0'),
            Subject: row.Subject,
            PlayerName: row.PlayerName,
            PlayerSteamId: null,                // The AldaDex row shape omits it; never invented.
            CategoryLabel: row.CategoryLabel,
            StatusKey: null,                    // AldaDex uses its own status set.
            StatusLabel: row.StatusLabel,
            Urgent: row.Urgent,
            Unread: false,
            CreatedAt: Parse(row.CreatedAt),
            UpdatedAt: null);                   // Not exposed by the AldaDex row shape.

    /// <summary>
    /// This "T-0000" format must match the string searched in Merge so that typing the shown label
    /// finds the row. For example, 3 becomes "T-0003".
    /// </summary>
    public static AdminTicketItem FromTeam(OverlayAdminConversationDto c) =>
        new(AdminTicketSource.Team, TeamKey(c.Id), $"T-{c.Number:0000}", c.Subject,
            c.PlayerName, c.PlayerSteamId, c.CategoryLabel, c.Status, StatusLabel: null,
            Urgent: false, Unread: c.UnreadForStaff,
            CreatedAt: c.CreatedAt, UpdatedAt: c.UpdatedAt);

    /// <summary>Maps the server-owned Team inbox status to the admin filter's key set.</summary>
    public static string TeamStatusFilterKey(string status) => status switch
    {
        "waiting_staff" => "waiting_staff",
        "closed" => "resolved",
        _ => "open",
    };

    /// <summary>Merges AldaDex and Team rows under the origin filter; applies the staff-only
    /// search to Team rows; orders by activity (Team UpdatedAt; AldaDex falls to CreatedAt),
    /// newest first. Does NOT page.</summary>
    public static IReadOnlyList<AdminTicketItem> Merge(
        IReadOnlyList<TicketQueueRow>? aldaDex,
        IReadOnlyList<OverlayAdminConversationDto>? team,
        AdminTicketOrigin origin,
        TicketQueueQuery query)
        => Merge(aldaDex, team, discord: null, origin, query);

    /// <summary>As above plus optional Discord inbox page. <paramref name="discord"/> null
    /// skips Discord (e.g. tests). UrgentOnly omits Discord and Team, which carry no urgency.</summary>
    public static IReadOnlyList<AdminTicketItem> Merge(
        IReadOnlyList<TicketQueueRow>? aldaDex,
        IReadOnlyList<OverlayAdminConversationDto>? team,
        IReadOnlyList<OverlayAdminDiscordTicketDto>? discord,
        AdminTicketOrigin origin,
        TicketQueueQuery query)
    {
        // Rows are added AldaDex first, then Discord, then Team. That order decides which row
        // survives the per-Key dedupe. Because the sort is stable, it also orders rows with equal
        // activity.
        var items = new List<AdminTicketItem>();
        // Whitespace-only search counts as no search. Trimming lets " T-0003 " still match.
        var search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim();
        // AldaDex rows ignore Status, Search and UrgentOnly and are always included for these
        // origins.
        if ((origin is AdminTicketOrigin.All or AdminTicketOrigin.AldaDex) && aldaDex is not null)
            items.AddRange(aldaDex.Select(FromAldaDex));
        // UrgentOnly drops Discord entirely because its rows are never urgent. Status is compared
        // after mapping. Both "open" and "waiting_for_support" match "waiting_staff", and any
        // unknown status matches "open".
        if ((origin is AdminTicketOrigin.All or AdminTicketOrigin.Discord)
            && discord is not null && !query.UrgentOnly)
            items.AddRange(discord
                .Where(t => query.Status is null || DiscordStatusFilterKey(t.Status) == query.Status)
                .Where(t => search is null
                    || t.Subject.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || t.CreatorName.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (t.LinkedPlayerName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || DiscordNumber(t.Number).Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(FromDiscord));
        // The Steam ID match is case-sensitive ordinal, unlike the other fields. Team statuses
        // other than "waiting_staff" and "closed" all filter as "open".
        if ((origin is AdminTicketOrigin.All or AdminTicketOrigin.Team) && team is not null && !query.UrgentOnly)
            items.AddRange(team
                .Where(c => query.Status is null || TeamStatusFilterKey(c.Status) == query.Status)
                .Where(c => search is null
                    || c.Subject.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (c.PlayerName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                    || c.PlayerSteamId.Contains(search, StringComparison.Ordinal)
                    || $"T-{c.Number:0000}".Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(FromTeam));
        // All merges up to three inboxes that can expose the same incident under the same Key.
        // Keep the first row for each Key before the newest-activity sort.
        return items.GroupBy(i => i.Key, StringComparer.Ordinal).Select(g => g.First())
            .OrderByDescending(i => i.LastActivity ?? DateTimeOffset.MinValue).ToList();
    }

    /// <summary>ISO-8601 (round-trip) from the mapped DTO — invariant parse only;
    /// malformed/null ⇒ null.</summary>
    private static DateTimeOffset? Parse(string? iso)
        => iso is not null && DateTimeOffset.TryParse(
               iso, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind, out var v)
            ? v : null;
}
