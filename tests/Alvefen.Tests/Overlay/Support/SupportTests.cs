using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Support;
using Xunit;

namespace Alvefen.Tests.Overlay.Support;

[Collection("Loc")]
public class SupportTests
{
    static readonly DateTimeOffset Now = new(2025, 5, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task The_ticket_list_reads_against_the_open_cap_and_a_refused_ticket_explains_why()
    {
        var api = new ApiStub()
            .On("GET /api/v1/me/support/tickets", """
                {"tickets":[
                  {"id":"t1","number":7,"subject":"Stuck","status":"waiting_player","unread":true},
                  {"id":"team-2","number":12,"status":"escalated","origin":"staff"},
                  {"id":"discord-3","number":3,"status":"resolved"},
                  {"id":"t4","number":null,"status":"closed"}],"unreadCount":1}
                """)
            .On("POST /api/v1/me/support/tickets", """{"error":"support_duplicate","message":"same ticket"}""", HttpStatusCode.Conflict);
        var client = api.Client();

        var tickets = (await client.GetSupportTicketsAsync(CancellationToken.None)).Value!.Tickets;
        Assert.Equal(2, SupportPresentation.OpenCount(tickets));
        Assert.True(SupportPresentation.OpenLimitReached(tickets, 2));
        Assert.False(SupportPresentation.OpenLimitReached(tickets, 3));
        Assert.False(SupportPresentation.OpenLimitReached(tickets, 0));   // no cap configured
        Assert.Equal(["#0007", "T-0012", "D-0003", "#—"], tickets.Select(t => SupportPresentation.Number(t.Number, t.Origin, t.Id)));
        Assert.Equal(["TicketStatus_WaitingPlayer", "TicketStatus_InProgress", "TicketStatus_Resolved", "TicketStatus_Closed"],
            tickets.Select(t => SupportPresentation.StatusKey(t.Status!)));
        Assert.Equal([SupportPresentation.Tone.Warning, SupportPresentation.Tone.Accent, SupportPresentation.Tone.Success, SupportPresentation.Tone.Muted],
            tickets.Select(t => SupportPresentation.StatusTone(t.Status!)));

        var created = await client.CreateSupportTicketAsync(new PlayerTicketCreateRequest("bug", "Stuck", "Help"), CancellationToken.None);
        Assert.Equal(Loc.T("Support_Duplicate"), SupportPresentation.ErrorText(created.Error, "Support_CreateFailed"));
    }

    [Fact]
    public void ErrorText_maps_known_codes_and_appends_a_rejection_message()
    {
        Assert.Equal(Loc.T("Support_NotConnected"), SupportPresentation.ErrorText(new ApiError("overlay_token_invalid", ""), "X_Fallback"));
        Assert.Equal(Loc.T("Support_RateLimited"), SupportPresentation.ErrorText(new ApiError("provider_rate_limited", ""), "X_Fallback"));
        Assert.Equal(Loc.T("X_Fallback") + " Too many links", SupportPresentation.ErrorText(new ApiError("support_rejected", "Too many links"), "X_Fallback"));
        Assert.Equal(Loc.T("X_Fallback"), SupportPresentation.ErrorText(new ApiError("support_rejected", " "), "X_Fallback"));
        Assert.Equal(Loc.T("X_Fallback"), SupportPresentation.ErrorText(null, "X_Fallback"));
    }

    [Fact]
    public void Ticket_numbers_read_by_origin_and_session_id()
    {
        Assert.Equal("T-—", SupportPresentation.Number(null, "staff"));
        Assert.Equal("#0042", SupportPresentation.Number(42, "player", "t-42"));
        Assert.Equal("T-0042", SupportPresentation.Number(42, "player", "team-9"));
        Assert.Equal("D-—", SupportPresentation.Number(null, "staff", "discord-1"));
        Assert.Equal("TicketStatus_Open", SupportPresentation.StatusKey("mystery"));
    }

    [Theory]
    [InlineData(30, "Time_JustNow")]
    [InlineData(5 * 60 + 59, "Time_MinutesAgo:5")]
    [InlineData(3 * 3600 + 1, "Time_HoursAgo:3")]
    [InlineData(2 * 86400, "Time_DaysAgo:2")]
    public void Relative_age_reads_in_the_largest_whole_unit(int secondsAgo, string expected)
    {
        var parts = expected.Split(':');
        var text = parts.Length == 1 ? Loc.T(parts[0])
            : parts[0] == "Time_DaysAgo" ? Loc.Plural(parts[0], int.Parse(parts[1]))
            : Loc.F(parts[0], int.Parse(parts[1]));
        Assert.Equal(text, SupportPresentation.Relative(Now.AddSeconds(-secondsAgo), Now));
    }

    [Fact]
    public void Relative_age_falls_back_to_a_date_after_a_week_and_to_nothing_without_a_time()
    {
        var old = Now.AddDays(-8);
        Assert.Equal(old.ToLocalTime().ToString("d", Loc.Culture), SupportPresentation.Relative(old, Now));
        Assert.Equal("", SupportPresentation.Relative(null, Now));
        Assert.Equal("", SupportPresentation.Timestamp(null));
    }

    [Fact]
    public void Messages_are_attributed_to_the_player_the_system_or_the_staff_member()
    {
        PlayerTicketMessageDto Message(string type, string name) => new("m", type, name, Now, "hi", []);
        Assert.Equal(Loc.T("Support_You"), SupportPresentation.AuthorLabel(Message("player", "Me")));
        Assert.Equal(Loc.T("Support_System"), SupportPresentation.AuthorLabel(Message("system", "Bot")));
        Assert.Equal("Mod Ana", SupportPresentation.AuthorLabel(Message("staff", "Mod Ana")));
        Assert.Equal(Loc.T("Support_ServerTeam"), SupportPresentation.AuthorLabel(Message("staff", " ")));
    }

    [Fact]
    public void Forms_submit_only_with_a_category_and_bounded_trimmed_texts()
    {
        Assert.True(SupportPresentation.CanSubmitCreate("bug", " Stuck ", new string('x', 4000)));
        Assert.False(SupportPresentation.CanSubmitCreate(" ", "Stuck", "Help"));
        Assert.False(SupportPresentation.CanSubmitCreate("bug", new string('s', 121), "Help"));
        Assert.False(SupportPresentation.CanSubmitCreate("bug", "Stuck", "   "));
        Assert.True(SupportPresentation.CanSubmitReply("  ok  "));
        Assert.False(SupportPresentation.CanSubmitReply(new string('x', 4001)));
        Assert.False(SupportPresentation.CanSubmitReply(null));
    }

    [Fact]
    public void The_panel_hangs_centred_below_the_title_strip_within_the_window()
    {
        Assert.Equal(new SupportPanelArea(0, 56, 800, 544), SupportPanelLayout.Layer(800, 600));
        Assert.Equal(new SupportPanelArea(90, 56, 620, 536), SupportPanelLayout.Panel(800, 600));
        Assert.Equal(new SupportPanelArea(8, 56, 284, 0), SupportPanelLayout.Panel(300, 40));
        Assert.Equal(new SupportPanelArea(0, 56, 0, 0), SupportPanelLayout.Panel(double.NaN, -5));
        Assert.True(SupportPanelLayout.CanOpen(true, true, false, true));
        Assert.False(SupportPanelLayout.CanOpen(true, true, true, true));
    }
}
