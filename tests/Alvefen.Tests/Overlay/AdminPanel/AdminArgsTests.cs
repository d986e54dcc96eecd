using System.Text.Json.Nodes;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPanel;

public class AdminArgsTests
{
    private const string Steam = "76561198000000001";
    private static readonly string[] Four = ["Hematophagy", "None", "None", "None"];

    [Fact]
    public void Player_stats_become_the_action_argv_with_growth_as_a_fraction_and_leading_dollars_escaped()
    {
        Assert.True(AldaDexAdminArgs.TryBuildPlayerStatsArgs("srv", Steam,
            new PlayerStatsEdit(Health: 500, GrowthPercent: 50), "  zu klein  ", out var args));

        Assert.Equal($$"""["srv","{{Steam}}",{"health":500,"growth":0.5},"zu klein"]""", AldaDexAdminArgs.SerializeActionArgs(args));
        Assert.Equal($$"""["srv","{{Steam}}",{"name":"$$Admin","message":"a$ or $5"}]""",
            AldaDexAdminArgs.SerializeActionArgs(AldaDexAdminArgs.BuildWarnPlayerArgs("srv", Steam, "$Admin", "a$ or $5")));
        Assert.Equal("""["srv",{"steamId":"s","playerName":"Rex","reason":null,"hours":null}]""",
            AldaDexAdminArgs.SerializeActionArgs(AldaDexAdminArgs.BuildBanPlayerArgs("srv", "s", "Rex", " ", 0)));
        Assert.Equal(new string('x', AldaDexAdminArgs.MaxReasonLength), AldaDexAdminArgs.NormalizeReason(new string('x', 300)));
    }

    [Fact]
    public void Player_and_garage_writes_with_an_impossible_value_send_nothing()
    {
        static bool Stats(PlayerStatsEdit edit) => AldaDexAdminArgs.TryBuildPlayerStatsArgs("srv", Steam, edit, null, out _);
        bool Add(string gender = "Male", string elder = "frail", string[]? active = null) =>
            AldaDexAdminArgs.TryBuildAddGarageDinoArgs("srv", Steam, "BP_Stego_C", 0.5, gender, active ?? Four, Four, Four, Four, elder, null, out _);

        Assert.False(Stats(new PlayerStatsEdit()));
        Assert.False(Stats(new PlayerStatsEdit(Health: 0)));
        Assert.False(Stats(new PlayerStatsEdit(Thirst: double.NaN)));
        Assert.False(Stats(new PlayerStatsEdit(GrowthPercent: 0)));
        Assert.False(Stats(new PlayerStatsEdit(GrowthPercent: 100.5)));
        Assert.True(Stats(new PlayerStatsEdit(Hunger: 0, GrowthPercent: 100)));
        Assert.True(Add());
        Assert.False(Add(gender: "male"));
        Assert.False(Add(elder: "elder"));
        Assert.False(Add(active: ["Hematophagy", "None", "None"]));
        Assert.False(Add(active: ["Hematophagy", "", "None", "None"]));
        Assert.True(AldaDexAdminArgs.TryBuildEditGarageDinoArgs("srv", "d1", new GarageDinoEdit(25, 0, null, null), out var edit));
        Assert.Equal("""["srv","d1",{"growth":0.25,"health":0}]""", AldaDexAdminArgs.SerializeActionArgs(edit));
        Assert.True(AldaDexAdminArgs.TryBuildAdminTeleportArgs("srv", Steam, AdminTeleportMode.Bring, out var bring));
        Assert.Equal(["srv", Steam, "bring", ""], bring);
        Assert.False(AldaDexAdminArgs.TryBuildAdminTeleportArgs("srv", Steam, (AdminTeleportMode)7, out _));
        Assert.Null(AldaDexAdminArgs.BuildMemberIngameAdminArgs("clxy_1234567", true));
    }

    [Fact]
    public void Text_fields_parse_like_the_web_panel()
    {
        Assert.Equal(42, AldaDexAdminServerArgs.JsParseInt("  42abc"));
        Assert.Equal([600, 60, 30], AldaDexAdminServerArgs.ParseWarnSeconds("600, 60 ,x,-5,0,30s"));
        Assert.Equal(15, AldaDexAdminServerArgs.ParseCadenceMin("0"));
        Assert.Equal(30, AldaDexAdminServerArgs.ParseCadenceMin("30min"));
        Assert.Equal(["a", "b", "c", "d"], AldaDexAdminServerArgs.ParseRestoreSteamIds(" a, b;c\n d "));
        Assert.True(AldaDexAdminServerArgs.LooksLikeSteamId64(" 76561198000000001 "));
        Assert.False(AldaDexAdminServerArgs.LooksLikeSteamId64("76561298000000001"));
    }

    [Fact]
    public void Day_cycle_write_keeps_unknown_keys_and_checks_the_mode_ranges()
    {
        var raw = JsonNode.Parse("""{"enabled":false,"mode":"speed","futureKey":7}""")!.AsObject();
        var edited = new DayCycleConfig(true, "minutes", 90, 30, 1, 1, false, 12.5);

        Assert.True(AldaDexAdminServerArgs.TryBuildDayCycleArgs("srv", raw, edited, out var args));
        var config = (JsonObject)args[1];
        Assert.Equal((7, "minutes", 12.5), (config["futureKey"]!.GetValue<int>(), config["mode"]!.GetValue<string>(), config["fixedTimeOfDay"]!.GetValue<double>()));
        Assert.False(raw["enabled"]!.GetValue<bool>());
        Assert.False(AldaDexAdminServerArgs.TryBuildDayCycleArgs("srv", raw, edited with { DayLengthMin = 0 }, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildDayCycleArgs("srv", raw, edited with { Mode = "speed", NightSpeed = 101 }, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildDayCycleArgs("srv", raw, edited with { FixedTimeOfDay = 12.25 }, out _));
    }

    [Fact]
    public void Mixpack_write_sends_canonical_pairs_once()
    {
        var mix = new MixpackConfig(true, false, 4, 60, 100, [new MixpackPair("Stego", "Rex", 2)]);
        Assert.True(AldaDexAdminServerArgs.TryBuildMixpackConfigArgs("srv", ["Stego", "Rex"], mix, "n1", out var mixArgs));
        Assert.Equal("""[{"a":"Rex","b":"Stego","max":2}]""", ((JsonObject)mixArgs[1])["pairs"]!.ToJsonString());
        Assert.False(AldaDexAdminServerArgs.TryBuildMixpackConfigArgs("srv", ["Stego", "Rex"],
            mix with { Pairs = [new("Stego", "Rex", 2), new("Rex", "Stego", 3)] }, "n1", out _));
    }

    [Fact]
    public void Server_writes_refuse_values_the_web_panel_would_refuse()
    {
        var draft = new AnnouncementDraft("Hi", "Restart soon", 600, 10, true);
        var restart = new AutoRestartConfig(true, ["4:00", "16:30"], "Europe/Berlin", [600], "", "");
        var wipe = new AiWipeConfig(true, 3600, "ai", [60], "", "");

        Assert.True(AldaDexAdminServerArgs.TryBuildCreateAnnouncementArgs("srv", draft, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildCreateAnnouncementArgs("srv", draft with { IntervalSec = 9 }, out _));
        Assert.True(AldaDexAdminServerArgs.TryBuildAutoRestartArgs("srv", restart, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildAutoRestartArgs("srv", restart with { Times = ["24:00"] }, out _));
        Assert.True(AldaDexAdminServerArgs.TryBuildAiWipeArgs("srv", new JsonObject(), wipe, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildAiWipeArgs("srv", new JsonObject(), wipe with { IntervalSec = 90 }, out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildChatLogArgs("srv", true, ["global", "global"], out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildAddLogsFeedArgs("srv", "c1", ["logins"], true, out _));
        Assert.True(AldaDexAdminServerArgs.TryBuildTicketAssigneeArgs("srv", "t1", " u1 ", out var assign));
        Assert.Equal(["srv", "t1", "u1"], assign);
        Assert.False(AldaDexAdminServerArgs.TryBuildTicketAssigneeArgs("srv", "t1", "76561198000000001", out _));
        Assert.False(AldaDexAdminServerArgs.TryBuildHideTicketMessageArgs("srv", "t1", "t1", out _));
    }
}
