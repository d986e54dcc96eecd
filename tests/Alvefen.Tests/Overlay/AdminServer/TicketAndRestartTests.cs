using System.Text.Json.Nodes;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Tests.Overlay.AdminPanel;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminServer;

public class TicketPlayerContextTests
{
    [Fact]
    public void Player_context_keeps_only_verified_ids_and_readable_facts()
    {
        var context = TicketPlayerContextParser.Parse(JsonNode.Parse("""
            {"steamId":"76561198000000001x","discordId":" 123456789012345678 ","name":" Rex ","ingameName":"",
             "createdContext":{"className":null,"growth":null},
             "live":{"name":"Rexy","className":"BP_Rex_C","growth":"0.5","pos":{"X":1,"Y":"2","Z":3},"online":"yes","lastSeenAt":"2025-03-01"},
             "activeWarns":2.0,"totalBans":1.5,
             "prevTickets":[{"number":7,"subject":"Alt","status":"closed"},{"number":0},{"number":"8"},"x"]}
            """)!.AsObject())!;

        Assert.Null(context.SteamId);
        Assert.Equal(("123456789012345678", "Rex", null), (context.DiscordId, context.Name, context.IngameName));
        Assert.Null(context.Created);
        Assert.Equal(new TicketPlayerLive("Rexy", "BP_Rex_C", 0.5, new AdminWorldPosition(1, 2, 3), null, "2025-03-01"), context.Live);
        Assert.Equal((2, null), (context.ActiveWarns, context.TotalBans));
        Assert.Equal([new TicketPreviousTicket(7, "Alt", "closed"), new TicketPreviousTicket(8, "", null)], context.PreviousTickets);
        Assert.Null(TicketPlayerContextParser.Parse(null));
    }

    [Theory]
    [InlineData("\"10.5, -2; 3\"", true)]
    [InlineData("[10.5,\"-2\",3]", true)]
    [InlineData("{\"x\":10.5,\"Y\":-2,\"z\":3}", true)]
    [InlineData("\"1,2\"", false)]
    [InlineData("[1,2,3,4]", false)]
    [InlineData("\"0,0,0\"", false)]
    [InlineData("[1,\"NaN\",3]", false)]
    public void Positions_are_read_from_every_wire_form_and_never_guessed(string json, bool known)
    {
        var position = TicketPlayerContextParser.Position(JsonNode.Parse(json));

        Assert.Equal(known ? new AdminWorldPosition(10.5, -2, 3) : null, position);
    }

    [Fact]
    public void Punishments_need_the_owner_or_the_punishments_permission()
    {
        Assert.True(TicketPlayerContextRules.CanSeePunishments(AldaDexServerAccess.Create("s", true, false, [], [])));
        Assert.True(TicketPlayerContextRules.CanSeePunishments(AldaDexServerAccess.Create("s", false, false, [], ["tickets_punishments"])));
        Assert.False(TicketPlayerContextRules.CanSeePunishments(AldaDexServerAccess.Create("s", false, false, [], ["tickets_manage"])));
        Assert.False(TicketPlayerContextRules.CanSeePunishments(null));
    }

    [Fact]
    public void Previous_tickets_are_newest_first_once_each_without_the_open_one()
    {
        var previous = TicketPlayerContextRules.Previous(
            [new(3, "a", null), new(9, "open", null), new(5, "b", null), new(3, "dup", null)], currentNumber: 9);

        Assert.Equal([new TicketPreviousTicket(5, "b", null), new TicketPreviousTicket(3, "a", null)], previous);
        Assert.Empty(TicketPlayerContextRules.Previous(null!, 1));
    }

    [Fact]
    public void Position_rules_render_known_positions_and_the_dino_line()
    {
        Assert.Null(AdminPositionRules.Current(false, 1, 2, 3));
        Assert.Equal(new AdminWorldPosition(1, 2, 3), AdminPositionRules.Current(true, 1, 2, 3));
        Assert.Equal("75 %", AdminPositionRules.GrowthPercent(0.75));
        Assert.Equal("100 %", AdminPositionRules.GrowthPercent(130));
        Assert.Equal("Stego · 50 %", AdminPositionRules.DinoLine("BP_Stego_C", 0.5));
        Assert.Equal("50 %", AdminPositionRules.DinoLine(" ", 0.5));
        Assert.Null(AdminPositionRules.DinoLine(null, null));
    }
}

public class AutoRestartScheduleTests
{
    private static readonly TimeZoneInfo Berlin = AutoRestartSchedule.ResolveZone("Europe/Berlin")!;

    [Fact]
    public void Restart_page_becomes_the_strip_with_countdowns_and_the_next_slot()
    {
        var config = AldaDexAdminPageParsers.ParseAutoRestart(Rsc.Page(("AutoRestartEditor", """
            {"initialConfig":{"enabled":true,"times":["16:00"," 4:00","04:00","25:00","x"],"timezone":"Europe/Berlin",
             "warnSeconds":[60,600,60,0,-5]}}
            """)))!;
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero); // 14:00 in Berlin (CEST)

        var overview = AutoRestartSchedule.Overview(config, now);

        Assert.True(overview.ZoneKnown);
        Assert.Equal([TimeSpan.FromHours(4), TimeSpan.FromHours(16)], overview.Slots.Select(s => s.Time));
        Assert.Equal(1, overview.NextIndex);
        Assert.Equal(TimeSpan.FromHours(2), overview.Slots[1].Until);
        Assert.Equal(new DateTimeOffset(2025, 6, 2, 4, 0, 0, TimeSpan.FromHours(2)), overview.Slots[0].Next);
        Assert.Equal(14 / 24d, overview.NowPosition!.Value, 9);
        Assert.Equal(16 / 24d, overview.Slots[1].Position, 9);
        Assert.Equal([600, 60], overview.WarnSeconds);
    }

    [Fact]
    public void Strip_without_a_known_zone_or_switched_off_has_no_countdowns()
    {
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        var config = new AutoRestartConfig(true, ["06:00"], "Mars/Olympus", [60], "", "");

        var unknown = AutoRestartSchedule.Overview(config, now);
        var off = AutoRestartSchedule.Overview(config with { Enabled = false, Timezone = "Europe/Berlin" }, now);

        Assert.False(unknown.ZoneKnown);
        Assert.Null(unknown.NowPosition);
        Assert.Equal((null, null, null), (unknown.NextIndex, unknown.Slots[0].Next, unknown.Slots[0].Until));
        Assert.Equal(0.25, unknown.Slots[0].Position);
        Assert.True(off.ZoneKnown);
        Assert.NotNull(off.NowPosition);
        Assert.Equal((null, null), (off.NextIndex, off.Slots[0].Until));
        Assert.Null(AutoRestartSchedule.ResolveZone(" "));
    }

    [Theory]
    [InlineData("7:05", 7, 5)]
    [InlineData(" 23:59 ", 23, 59)]
    [InlineData("24:00", -1, 0)]
    [InlineData("12:60", -1, 0)]
    [InlineData("12:5", -1, 0)]
    [InlineData(null, -1, 0)]
    public void Clock_times_parse_only_as_hours_and_minutes(string? text, int hour, int minute)
    {
        var ok = AutoRestartSchedule.TryParseTime(text!, out var time);

        Assert.Equal(hour >= 0, ok);
        Assert.Equal(ok ? new TimeSpan(hour, minute, 0) : TimeSpan.Zero, time);
    }

    [Fact]
    public void Next_occurrence_skips_a_dst_gap_and_takes_the_earlier_of_two_overlapping_instants()
    {
        var beforeGap = new DateTimeOffset(2025, 3, 30, 0, 0, 0, TimeSpan.Zero); // 01:00 CET, the night clocks jump 02:00 -> 03:00
        var beforeOverlap = new DateTimeOffset(2025, 10, 26, 0, 0, 0, TimeSpan.Zero); // 02:00 CEST, 02:00-03:00 happens twice
        var justAfter = new DateTimeOffset(2025, 6, 1, 2, 0, 0, TimeSpan.Zero); // 04:00 CEST

        Assert.Equal(new DateTimeOffset(2025, 3, 31, 2, 30, 0, TimeSpan.FromHours(2)),
            AutoRestartSchedule.NextOccurrence(new TimeSpan(2, 30, 0), beforeGap, Berlin));
        Assert.Equal(new DateTimeOffset(2025, 10, 26, 2, 30, 0, TimeSpan.FromHours(2)),
            AutoRestartSchedule.NextOccurrence(new TimeSpan(2, 30, 0), beforeOverlap, Berlin));
        Assert.Equal(new DateTimeOffset(2025, 6, 2, 4, 0, 0, TimeSpan.FromHours(2)),
            AutoRestartSchedule.NextOccurrence(TimeSpan.FromHours(4), justAfter, Berlin));
    }

    [Fact]
    public void Countdown_and_warning_leads_read_out_for_the_strip()
    {
        Assert.Equal((0, 1), AutoRestartSchedule.Countdown(TimeSpan.FromSeconds(5)));
        Assert.Equal((0, 1), AutoRestartSchedule.Countdown(TimeSpan.Zero));
        Assert.Equal((2, 1), AutoRestartSchedule.Countdown(TimeSpan.FromMinutes(120.2)));
        Assert.Equal((10, true), AutoRestartSchedule.WarnUnit(600));
        Assert.Equal((90, false), AutoRestartSchedule.WarnUnit(90));
    }
}
