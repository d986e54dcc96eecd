using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Live;
using Alvefen.Overlay.Utils;
using Xunit;

namespace Alvefen.Tests.Overlay.Dashboard;

// The dashboard's player read (DashboardReload → CurrentPlayerState, AlvefenDashboardAdapter → prime goals)
// and the live pipeline's vitals behind the status HUD.
public class DashboardJobTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private DateTimeOffset _now = T0;

    private static CurrentPlayerResponseDto Player(bool online, string? species, PrimeStatusDto? prime = null, VitalsDto? vitals = null) =>
        new(true, true, new PlayerDto("7656", "Rex", null, null, null, online, "42", null, null,
            species is null ? null : new CharacterDto(species, true, 0.5,
                vitals ?? new VitalsDto(500, 1000, 0, 0, 300, 200),
                prime ?? new PrimeStatusDto(true, false, 0, 10, 10, [])),
            null));

    private static OverlayMeDto Me(string species) =>
        new(true, null, null, null, true, species, false, 0.8, null, null, null, null, null, null, null, null, null, null, null!);

    [Fact]
    public void ServerAnswer_makes_the_dino_active_and_the_overlay_sample_wins_over_it()
    {
        var state = new CurrentPlayerState(() => _now);
        state.ApplyPlayer(Player(true, " Carnotaurus "));
        Assert.Equal((DinoPresence.Active, "Carnotaurus", "server", true),
            (state.Current.Presence, state.Current.Dino!.Species, state.Current.Dino.Source, state.Current.IsOnline));

        state.ApplyOverlayMe(Me("Allosaurus"), connected: true);
        Assert.Equal(("Allosaurus", "overlay"), (state.Current.Dino!.Species, state.Current.Dino.Source));
    }

    [Fact]
    public void A_no_dino_answer_holds_the_previous_dino_until_offline_is_confirmed()
    {
        var state = new CurrentPlayerState(() => _now);
        state.ApplyPlayer(Player(true, "Carnotaurus"));

        _now = T0.AddSeconds(5);
        state.ApplyPlayer(Player(false, null));
        Assert.Equal((DinoPresence.Active, "Carnotaurus", true),
            (state.Current.Presence, state.Current.Dino!.Species, state.Current.IsOnline));

        _now = T0 + CurrentPlayerState.OfflineConfirm + TimeSpan.FromSeconds(1);
        state.Tick();
        Assert.Equal((DinoPresence.NoActiveDino, false), (state.Current.Presence, state.Current.IsOnline));
    }

    [Fact]
    public void Without_fresh_data_or_after_a_failed_read_the_last_dino_is_kept()
    {
        var state = new CurrentPlayerState(() => _now);
        Assert.Equal(DinoPresence.Unknown, state.Current.Presence);
        state.ApplyPlayer(Player(true, "Carnotaurus"));

        _now = T0 + CurrentPlayerState.PlayerFresh + TimeSpan.FromSeconds(1);
        state.ApplyPlayer(null);
        Assert.Equal((DinoPresence.Active, "Carnotaurus"), (state.Current.Presence, state.Current.Dino!.Species));
    }

    [Fact]
    public void Dashboard_json_carries_the_vitals_as_ratios_and_the_prime_goals_the_sidebar_reads()
    {
        _ = ServerContext.Current ?? new ServerContext();
        var prime = new PrimeStatusDto(true, true, 1, 10, 0,
            [new PrimeQuestDto(2, "Raise children to Sub-Adult", false), new PrimeQuestDto(1, "Visit 2 Migration zones", true)]);
        var root = AlvefenDashboardAdapter.Build(Player(true, "Carnotaurus", prime, new VitalsDto(500, 1000, 0, 0, 300, 200)));

        var dino = root["currentDino"]!;
        Assert.Equal(0.5, (double)dino["health"]!);
        Assert.Null(dino["hunger"]);                         // no maximum: no gauge
        Assert.Equal(1.0, (double)dino["thirst"]!);          // above the maximum: clamped
        Assert.False((bool)dino["isPrime"]!);                // 1 of 10 done
        Assert.Equal("female", (string)dino["gender"]!);

        // The same node and names the prime sidebar reads (ResolvePrimeGoals): total falls back to the required count.
        var node = root["prime"];
        var goals = PrimeGoalsResolver.Resolve(null, node, JsonFx.Num(node!["completed"]), JsonFx.Num(node["total"]), PrimeGoalsModel.DefaultLabels);
        Assert.Equal(["Visit 2 Migration zones", "Raise children to Sub-Adult"], goals.Rows.Select(r => r.Label));
        Assert.Equal([true, false], goals.Rows.Select(r => r.Done));
        Assert.Equal((1d, 10d), (goals.Completed!.Value, goals.Total!.Value));

        // GrowthPercentOrNull's fallback search returns a nested growth at full precision.
        Assert.Equal(0.755, JsonFx.FindFirstNumberByKey(JsonNode.Parse("""{"data":{"growth":0.755}}"""), "growth"));

        Assert.False((bool)AlvefenDashboardAdapter.Build(null)["online"]!);
        Assert.Null(AlvefenDashboardAdapter.Build(null)["prime"]);
    }

    [Fact]
    public void Live_vitals_reach_the_hud_as_percents_in_gauge_order_only_while_the_dino_is_spawned()
    {
        var model = new ServerLiveModel();
        model.BeginConnection();
        model.Apply(new LiveFrameDto(LiveProtocol.Version, LiveProtocol.Snapshot, 1, DateTimeOffset.UnixEpoch,
            new LivePlayerDataDto { Present = true, Health = 0.5, Hunger = 0.25, Thirst = 1.25, Growth = 0.75 }), 0);

        Assert.Equal(((double?)50, (double?)25, (double?)100, (double?)null, (double?)75), model.VitalsPercent(1)!.Value);

        model.Apply(new LiveFrameDto(LiveProtocol.Version, LiveProtocol.Delta, 2, DateTimeOffset.UnixEpoch,
            new LivePlayerDataDto { Present = false }), 1);
        Assert.Null(model.VitalsPercent(1.5));
        Assert.Equal("not_spawned", model.NotLiveReason(1.5));
    }
}
