using Alvefen.Overlay;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPanel;

public class AdminEditRulesTests
{
    private static readonly string[] None4 = ["None", "None", "None", "None"];

    private static GarageAdminDino Dino(double? growth = 0.5, bool prime = false, string[]? elderA = null) =>
        new("d1", "Stego", "76561198000000001", "Male", growth, 500, 50, 200, 50, null, null,
            ["Hematophagy", "None", "None", "None", "None"], None4, elderA ?? None4, None4, prime);

    [Fact]
    public void Weather_cycle_names_the_first_bad_step()
    {
        string[] presets = ["Clear", "Rain"];
        WeatherStep Step(string preset = "Rain", int hold = 600, int transition = 30, int chance = 50) => new(preset, hold, transition, chance);

        Assert.Equal(Loc.T("Admin_Edit_WeatherNoSteps"), AdminEditRules.ValidateWeatherCycle(true, [], presets));
        Assert.Null(AdminEditRules.ValidateWeatherCycle(false, [], presets));
        Assert.Equal(Loc.F("Admin_Edit_WeatherStepPreset", 2), AdminEditRules.ValidateWeatherCycle(true, [Step(), Step("Snow")], presets));
        Assert.Equal(Loc.F("Admin_Edit_WeatherStepChance", 1), AdminEditRules.ValidateWeatherCycle(true, [Step(chance: 101)], presets));
        Assert.Null(AdminEditRules.ValidateWeatherCycle(true, [Step(hold: 60, transition: 0, chance: 0)], presets));
    }

    [Fact]
    public void Garage_edit_is_checked_against_the_dinos_own_maxima()
    {
        var dino = Dino();

        Assert.Equal(Loc.T("Admin_Edit_NoChange"), AdminEditRules.ValidateGarageEdit(new GarageDinoEdit(null, null, null, null), dino));
        Assert.Equal(Loc.T("Admin_Edit_GrowthRange"), AdminEditRules.ValidateGarageEdit(new GarageDinoEdit(0.5, null, null, null), dino));
        Assert.Equal(Loc.T("Admin_Edit_HungerRange"), AdminEditRules.ValidateGarageEdit(new GarageDinoEdit(null, null, 201, null), dino));
        Assert.Equal(Loc.T("Admin_Edit_ThirstRange"), AdminEditRules.ValidateGarageEdit(new GarageDinoEdit(null, null, null, double.NaN), dino));
        Assert.Null(AdminEditRules.ValidateGarageEdit(new GarageDinoEdit(100, 0, 200, 5000), dino));
    }

    [Fact]
    public void Garage_read_back_confirms_edits_within_tolerance_and_mutations_with_the_elder_type()
    {
        var edit = new GarageDinoEdit(50.4, 499, null, null);

        Assert.True(AdminEditRules.GarageEditApplied(edit, Dino(0.5)));
        Assert.False(AdminEditRules.GarageEditApplied(edit, Dino(0.498)));
        Assert.False(AdminEditRules.GarageEditApplied(edit, Dino(null)));
        var groups = new MutationGroups(["Hematophagy", "None", "None", "None"], None4, None4, None4);
        Assert.True(AdminEditRules.GarageMutationsApplied(Dino(), groups, "frail"));
        Assert.False(AdminEditRules.GarageMutationsApplied(Dino(), groups, "prime"));
        Assert.Equal("prime", AdminEditRules.DefaultGarageElderType(Dino(prime: true)));
        Assert.Null(AdminEditRules.DefaultGarageElderType(Dino(elderA: ["Featherweight"])));
        Assert.Equal("none", AdminEditRules.DefaultGarageElderType(Dino()));
    }

    [Fact]
    public void Player_message_needs_valid_recipients_and_a_body_within_the_limit()
    {
        string[] to = ["76561198000000001"];

        Assert.Equal(Loc.T("Admin_Edit_MessageNoRecipient"), AdminEditRules.ValidateMessage([], "Hi"));
        Assert.Equal(Loc.T("Admin_Edit_MessageInvalidRecipient"), AdminEditRules.ValidateMessage([.. to, "Rex"], "Hi"));
        Assert.Equal(Loc.F("Admin_Edit_MessageTooLong", 1000), AdminEditRules.ValidateMessage(to, new string('x', 1001)));
        Assert.Null(AdminEditRules.ValidateMessage(to, $"  {new string('x', 1000)}  "));
    }

    [Fact]
    public void Teleport_button_says_why_it_is_blocked_in_priority_order()
    {
        Assert.Equal(AdminTeleportBlock.NoPermission, AdminTeleportRules.Block(AdminCapabilityState.Verified, false, false, true));
        Assert.Equal(AdminTeleportBlock.NotDiscovered, AdminTeleportRules.Block(AdminCapabilityState.Discovered, true, false, true));
        Assert.Equal(AdminTeleportBlock.TargetOffline, AdminTeleportRules.Block(AdminCapabilityState.Verified, true, false, true));
        Assert.Equal(AdminTeleportBlock.Busy, AdminTeleportRules.Block(AdminCapabilityState.Verified, true, true, true));
        Assert.Equal(Loc.F("Admin_Teleport_TargetOffline", "Rex"), AdminTeleportRules.Tooltip(AdminTeleportMode.GoTo, AdminTeleportBlock.TargetOffline, "Rex"));
    }
}

public class AdminPaletteTests
{
    private const string Anna = "76561198000000001";

    private static AdminPaletteSnapshot Snapshot(IReadOnlyList<AdminPalettePlayer>? players = null, bool loaded = true) => new(
        PlayerSearch: true, PlayersLoaded: loaded,
        Players: players ?? [new(Anna, "Anna", false), new("76561198000000002", "Anders", true), new("76561198000000003", " ", true)],
        Tabs: [new("Players", "Spieler", "p"), new("Garage", "Garage", "g")],
        ServerPages: [new("Rules", null!, "Regeln", "r"), new("Rules", "Mixpack", "Mixpacking", "m")],
        Selection: new(Anna, "Anna", CanGoTo: true, CanBring: false, CanOpenGarage: true, CanOpenWallet: false),
        CanRefresh: true);

    [Fact]
    public void Empty_query_lists_known_recent_entries_first_then_the_navigation()
    {
        var entries = AdminCommandPalette.Build(Snapshot(), " ", ["garage:" + Anna, "gone", "tab:Garage", "garage:" + Anna]);

        Assert.Equal(["garage:" + Anna, "tab:Garage", "tab:Players", "server:Rules", "server:Rules/Mixpack"], entries.Select(e => e.Id));
        Assert.Equal([AdminPaletteSection.Recent, AdminPaletteSection.Recent], entries.Take(2).Select(e => e.Section));
        Assert.Equal("g", entries[0].Glyph);
    }

    [Fact]
    public void Query_ranks_players_by_match_then_online_and_caps_the_section()
    {
        var many = Enumerable.Range(0, 10).Select(i => new AdminPalettePlayer($"765611980000001{i:00}", $"Anton {i}", i == 9)).ToList();

        var anton = AdminCommandPalette.Build(Snapshot(many), "ant", []).Where(e => e.Section == AdminPaletteSection.Players).ToList();
        var an = AdminCommandPalette.Build(Snapshot(), "an", []).Where(e => e.Kind == AdminPaletteKind.Player).Select(e => e.Title);
        var bySteamId = AdminCommandPalette.Build(Snapshot(), "76561198000000003", []);

        Assert.Equal(AdminCommandPalette.MaxPlayers, anton.Count);
        Assert.Equal("Anton 9", anton[0].Title);
        Assert.Equal(["Anders", "Anna"], an);
        Assert.Equal("76561198000000003", bySteamId[0].Title);
        Assert.Equal(Loc.T("Admin_Palette_PlayersLoading"),
            Assert.Single(AdminCommandPalette.Build(Snapshot(loaded: false), "zzz", [])).Title);
    }

    [Theory]
    [InlineData("spieler liste", 100)]
    [InlineData("sp", 80)]
    [InlineData("li", 60)]
    [InlineData("iel", 40)]
    [InlineData("sp li", 40)]
    [InlineData("pie ste", 30)]
    [InlineData("sp xy", 0)]
    [InlineData("", 0)]
    public void Score_prefers_whole_then_prefix_then_word_then_substring_matches(string query, int score)
    {
        Assert.Equal(score, AdminCommandPalette.Score(query, "Spieler  Liste"));
    }

    [Fact]
    public void Normalize_folds_case_accents_and_letters_without_decomposition()
    {
        Assert.Equal("lodz strasse zoe oeuvre", AdminCommandPalette.Normalize("  Łódź \t Straße ZOË  Œuvre "));
    }

}

public class AdminRequestPacingTests
{
    [Fact]
    public void Only_the_latest_request_stays_current()
    {
        var gate = new LatestRequestGate();

        var first = gate.Begin();
        var second = gate.Begin();

        Assert.False(first.IsCurrent);
        Assert.True(first.Token.IsCancellationRequested);
        Assert.True(second.IsCurrent);
        gate.CancelAll();
        Assert.False(second.IsCurrent);
        Assert.True(second.Token.IsCancellationRequested);
        Assert.True(gate.Begin().IsCurrent);
    }

    [Fact]
    public void Message_sender_keeps_one_send_in_flight_a_minimum_gap_and_a_window_quota()
    {
        var t0 = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var limiter = new AdminMessageRateLimiter();

        Assert.True(limiter.TryBegin(t0));
        Assert.Equal(TimeSpan.FromSeconds(1), limiter.WaitBefore(t0));
        Assert.False(limiter.TryBegin(t0));
        limiter.End(t0, sent: true);
        Assert.Equal(TimeSpan.FromSeconds(2), limiter.WaitBefore(t0.AddSeconds(1)));
        Assert.True(limiter.TryBegin(t0.AddSeconds(3)));
        limiter.End(t0.AddSeconds(3), sent: false);
        Assert.Null(limiter.WaitBefore(t0.AddSeconds(3)));

        for (var i = 1; i < AdminMessageRateLimiter.MaxPerWindow; i++)
        {
            Assert.True(limiter.TryBegin(t0.AddSeconds(3 * i)));
            limiter.End(t0.AddSeconds(3 * i), sent: true);
        }

        Assert.Equal(TimeSpan.FromSeconds(270), limiter.WaitBefore(t0.AddSeconds(30)));
        Assert.Null(limiter.WaitBefore(t0.AddMinutes(5)));
    }
}
