using Alvefen.Contracts;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminServer;

// Admin → Support: the mixed ticket queue (AldaDex, Team, Discord) and the AldaDex queue query.
public class TicketInboxTests
{
    private static readonly Guid TeamId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid DiscordId = Guid.Parse("22222222-2222-2222-2222-222222222222");

    private static TicketQueueRow AldaDex(string number, string? createdAt, bool urgent = false) =>
        new("t" + number, number, "Subject " + number, "Rex", "Verwaltung", "", "Offen", urgent, createdAt!);

    private static OverlayAdminConversationDto Team(string status, int day = 2, Guid? id = null) =>
        new(id ?? TeamId, 3, "76561198000000001", "Anna", "Support", "Dino stuck", status,
            new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero),
            true, []);

    private static OverlayAdminDiscordTicketDto Discord(string status) =>
        new(DiscordId, 4, "Lost saddle", "", status, "Support", "normal", "discorduser", true, "76561198000000002",
            "Bert", null, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 1, 3, 0, 0, 0, TimeSpan.Zero),
            new DateTimeOffset(2026, 1, 3, 0, 0, 0, TimeSpan.Zero), false, null, null, []);

    private static readonly TicketQueueQuery NoFilter = new(null!, false, null!);

    [Fact]
    public void All_origins_merge_newest_activity_first_with_source_keys()
    {
        var items = AdminTicketInbox.Merge([AldaDex("7", "2026-01-01T10:00:00Z")], [Team("open")], [Discord("open")],
            AdminTicketOrigin.All, NoFilter);

        Assert.Equal(["discord:" + DiscordId.ToString("N"), "team:" + TeamId.ToString("N"), "aldadex:7"], items.Select(i => i.Key));
        Assert.Equal(["D-0004", "T-0003", "#0007"], items.Select(i => i.DisplayNumber));
        Assert.Null(items[2].PlayerSteamId);
    }

    [Fact]
    public void Origin_filter_and_urgent_only_keep_the_matching_sources()
    {
        IReadOnlyList<TicketQueueRow> aldaDex = [AldaDex("7", "2026-01-01T10:00:00Z", urgent: true)];
        IReadOnlyList<OverlayAdminConversationDto> team = [Team("open")];
        IReadOnlyList<OverlayAdminDiscordTicketDto> discord = [Discord("open")];

        Assert.Equal(AdminTicketSource.Team,
            Assert.Single(AdminTicketInbox.Merge(aldaDex, team, discord, AdminTicketOrigin.Team, NoFilter)).Source);
        Assert.Equal(AdminTicketSource.Discord,
            Assert.Single(AdminTicketInbox.Merge(aldaDex, team, discord, AdminTicketOrigin.Discord, NoFilter)).Source);
        // Team and Discord carry no urgency: the urgent filter leaves only AldaDex rows.
        Assert.Equal(AdminTicketSource.AldaDex,
            Assert.Single(AdminTicketInbox.Merge(aldaDex, team, discord, AdminTicketOrigin.All, new(null!, true, null!))).Source);
    }

    [Fact]
    public void Status_filter_maps_team_and_discord_states_to_the_filter_keys()
    {
        var resolved = new TicketQueueQuery("resolved", false, null!);
        Assert.Single(AdminTicketInbox.Merge(null, [Team("closed")], null, AdminTicketOrigin.All, resolved));
        Assert.Empty(AdminTicketInbox.Merge(null, [Team("open")], null, AdminTicketOrigin.All, resolved));

        var waiting = new TicketQueueQuery("waiting_staff", false, null!);
        Assert.Single(AdminTicketInbox.Merge(null, null, [Discord("waiting_for_support")], AdminTicketOrigin.All, waiting));
        Assert.Empty(AdminTicketInbox.Merge(null, null, [Discord("closed")], AdminTicketOrigin.All, waiting));
        Assert.Equal("open", AdminTicketInbox.TeamStatusFilterKey("something_new"));
    }

    [Theory]
    [InlineData("t-0003", 2)]            // Team number, any case
    [InlineData("76561198000000001", 2)] // Team Steam ID
    [InlineData("bert", 2)]              // Discord linked player name
    [InlineData("nobody", 1)]
    public void Search_filters_team_and_discord_but_not_the_server_searched_aldadex_rows(string search, int expected)
    {
        var items = AdminTicketInbox.Merge([AldaDex("7", "2026-01-01T10:00:00Z")], [Team("open")], [Discord("open")],
            AdminTicketOrigin.All, new(null!, false, "  " + search + " "));
        Assert.Equal(expected, items.Count);
        Assert.Contains(items, i => i.Source == AdminTicketSource.AldaDex);
    }

    [Fact]
    public void Duplicate_keys_keep_one_row_and_an_unreadable_date_sorts_last()
    {
        var items = AdminTicketInbox.Merge([AldaDex("9", "not a date"), AldaDex("8", "2025-12-31T00:00:00Z")],
            [Team("open", 2), Team("open", 5)], null, AdminTicketOrigin.All, NoFilter);

        Assert.Equal(["team:" + TeamId.ToString("N"), "aldadex:8", "aldadex:9"], items.Select(i => i.Key));
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero), items[0].UpdatedAt);
        Assert.Null(items[2].CreatedAt);
    }

    [Fact]
    public void Ticket_queue_query_sends_only_known_statuses_and_escapes_the_search()
    {
        Assert.Equal("?status=waiting_staff&prio=urgent&q=a%20%26b",
            AldaDexAdminSessionHost.BuildTicketQueueQueryString(new("waiting_staff", true, " a &b ")));
        Assert.Equal("", AldaDexAdminSessionHost.BuildTicketQueueQueryString(new("bogus", false, "  ")));
    }
}
