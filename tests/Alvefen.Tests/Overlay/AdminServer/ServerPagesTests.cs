using Alvefen.Contracts;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminServer;

// Admin → Server: scheduled restarts strip, server limits mirror, activity log and killfeed inputs.
public class ServerPagesTests
{
    private static readonly TimeZoneInfo Berlin = AutoRestartSchedule.ResolveZone("Europe/Berlin")!;

    [Theory]
    [InlineData("7:05", true, 7, 5)]
    [InlineData(" 23:59 ", true, 23, 59)]
    [InlineData("24:00", false, 0, 0)]
    [InlineData("07:60", false, 0, 0)]
    [InlineData("7:5", false, 0, 0)]
    [InlineData(null, false, 0, 0)]
    public void Restart_time_parse(string? text, bool ok, int hour, int minute)
    {
        Assert.Equal(ok, AutoRestartSchedule.TryParseTime(text!, out var time));
        Assert.Equal(new TimeSpan(hour, minute, 0), time);
    }

    [Fact]
    public void Next_occurrence_skips_a_dst_gap_and_takes_the_earlier_instant_of_an_overlap()
    {
        var gap = AutoRestartSchedule.NextOccurrence(new TimeSpan(2, 30, 0), new DateTimeOffset(2026, 3, 28, 12, 0, 0, TimeSpan.Zero), Berlin);
        Assert.Equal(new DateTimeOffset(2026, 3, 30, 2, 30, 0, TimeSpan.FromHours(2)), gap);

        var overlap = AutoRestartSchedule.NextOccurrence(new TimeSpan(2, 30, 0), new DateTimeOffset(2026, 10, 24, 12, 0, 0, TimeSpan.Zero), Berlin);
        Assert.Equal(new DateTimeOffset(2026, 10, 25, 0, 30, 0, TimeSpan.Zero), overlap.UtcDateTime);
    }

    [Fact]
    public void Overview_picks_the_soonest_restart_and_drops_countdowns_without_a_zone()
    {
        var now = new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero); // 12:00 in Berlin
        var config = new AutoRestartConfig(true, ["18:00", "6:00", "bad", "06:00"], "Europe/Berlin", [30, 0, -5, 600, 30], "", "");

        var overview = AutoRestartSchedule.Overview(config, now);
        Assert.Equal([new TimeSpan(6, 0, 0), new TimeSpan(18, 0, 0)], overview.Slots.Select(s => s.Time));
        Assert.Equal(1, overview.NextIndex);
        Assert.Equal(TimeSpan.FromHours(6), overview.Slots[1].Until);
        Assert.Equal(0.5, overview.NowPosition);
        Assert.Equal([600, 30], overview.WarnSeconds);

        var unknown = AutoRestartSchedule.Overview(config with { Timezone = "Mars/Olympus" }, now);
        Assert.False(unknown.ZoneKnown);
        Assert.Null(unknown.NextIndex);
        Assert.Null(unknown.NowPosition);
        Assert.All(unknown.Slots, s => Assert.Null(s.Until));

        var off = AutoRestartSchedule.Overview(config with { Enabled = false }, now);
        Assert.Null(off.NextIndex);
        Assert.NotNull(off.NowPosition);
    }

    [Fact]
    public void Countdown_rounds_up_and_warn_leads_read_in_minutes_only_when_whole()
    {
        Assert.Equal((0, 1), AutoRestartSchedule.Countdown(TimeSpan.FromSeconds(10)));
        Assert.Equal((1, 2), AutoRestartSchedule.Countdown(TimeSpan.FromMinutes(61) + TimeSpan.FromSeconds(1)));
        Assert.Equal((10, true), AutoRestartSchedule.WarnUnit(600));
        Assert.Equal((90, false), AutoRestartSchedule.WarnUnit(90));
    }

    [Fact]
    public void Limits_mirror_follows_the_species_order_and_clamps_caps()
    {
        var group = ServerLimitsMirrorSync.ToMirror(new GroupLimitsPageState("n", ["Rex", "Utah"], true,
            new Dictionary<string, GroupLimitsSpeciesRule> { ["Rex"] = new(true, 250) }));
        Assert.Equal([new MirrorGroupLimitSpeciesDto("Rex", true, 100), new MirrorGroupLimitSpeciesDto("Utah", false, 0)], group.Species);

        // Without a species list the rules' own keys give the order.
        var population = ServerLimitsMirrorSync.ToMirror(new PopulationPageState("n", [],
            new PopulationConfig(true, 0, false, [], new Dictionary<string, PopulationSpeciesRule>
            {
                ["Rex"] = new(true, "PERCENT", 20),
                ["Utah"] = new(false, "weird", -3),
            }, []), null!, null!, [], [], ""));
        Assert.Equal([new MirrorPopulationSpeciesDto("Rex", true, "percent", 20), new MirrorPopulationSpeciesDto("Utah", false, "count", 0)],
            population.Species);
    }

    [Fact]
    public void Limits_mirror_pushes_an_unchanged_side_again_only_after_the_repeat_gap_or_a_forget()
    {
        var server = Guid.NewGuid();
        var at = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.True(ServerLimitsMirrorSync.ShouldPush(server, "group", "a", at));
        Assert.False(ServerLimitsMirrorSync.ShouldPush(server, "group", "a", at.AddMinutes(1)));
        Assert.True(ServerLimitsMirrorSync.ShouldPush(server, "population", "a", at.AddMinutes(1)));
        Assert.True(ServerLimitsMirrorSync.ShouldPush(server, "group", "b", at.AddMinutes(1)));
        Assert.True(ServerLimitsMirrorSync.ShouldPush(server, "group", "b", at.AddMinutes(1) + ServerLimitsMirrorSync.RepeatAfter));

        ServerLimitsMirrorSync.Forget(server, "population");
        Assert.True(ServerLimitsMirrorSync.ShouldPush(server, "population", "a", at.AddMinutes(2)));
    }

    [Fact]
    public void Logs_query_drops_a_non_numeric_cursor_and_killfeed_ids_split_on_commas_and_space()
    {
        Assert.Equal("?type=kill&q=x%26y", AldaDexAdminSessionHost.BuildLogsQueryString(new(" kill ", "x&y", "12a")));
        Assert.Equal("?before=123", AldaDexAdminSessionHost.BuildLogsQueryString(new(null!, " ", " 123 ")));
        Assert.Equal(["7656", "7657", "7658"], AldaDexAdminServerArgs.ParseKillfeedSteamIds("7656, 7657\n\n 7658 ,"));
        Assert.Empty(AldaDexAdminServerArgs.ParseKillfeedSteamIds(null));
    }
}
