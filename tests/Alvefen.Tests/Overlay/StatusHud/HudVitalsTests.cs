using Alvefen.Overlay.StatusHud;
using Xunit;

namespace Alvefen.Tests.Overlay.StatusHud;

// StatusHudLayout, StatusHudGeometry and the geometry of StatusHudItems are built on
// System.Windows Point/Vector/Rect (WindowsBase): they do not load on this test host.
public class HudVitalsTests
{
    static readonly DateTimeOffset Now = new(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly HudVitalsPercent Server = new(90, 80, 70, 60, 50);
    static readonly HudVitalsPercent Agent = new(11, 12, 13, 14, 15);
    static readonly HudVitalsPercent Cached = new(21, 22, 23, 24, null);
    static readonly StatusHudNutrients Food = new(30, 40, 50);

    static HudVitalsReading At(HudVitalsPercent v, double secondsAgo) => new(v, Now.AddSeconds(-secondsAgo));

    [Theory]
    [InlineData(true, 1.0, 1.0, "server-direct", 90.0, false)]
    [InlineData(false, 3.0, 1.0, "game-agent", 11.0, false)]
    [InlineData(false, 3.5, 5.0, "fallback", 21.0, false)]   // a stale agent drops to the cached frame
    [InlineData(false, null, 6.0, "fallback", 21.0, true)]   // an old cached frame is flagged stale
    [InlineData(false, null, null, "none", null, false)]
    public void Vitals_come_from_the_freshest_source_in_priority_order(
        bool server, double? agentAge, double? cachedAge, string source, double? health, bool stale)
    {
        var values = HudVitalsPriority.Compose(new HudVitalsSources(
            server ? Server : null,
            agentAge is { } a ? At(Agent, a) : null,
            cachedAge is { } c ? At(Cached, c) : null,
            null, null), Now);

        Assert.Equal((source, health, stale), (values.VitalsSource, values.Health, values.VitalsStale));
    }

    [Fact]
    public void An_empty_cached_frame_is_never_flagged_stale()
    {
        var values = HudVitalsPriority.Compose(new HudVitalsSources(null, null, At(HudVitalsPercent.None, 60), null, null), Now);
        Assert.Equal(("fallback", false), (values.VitalsSource, values.VitalsStale));
    }

    [Theory]
    [InlineData(10, false, true, false)]
    [InlineData(20, false, true, true)]      // older than the live window
    [InlineData(10, true, true, true)]       // the owner marked the feed stale
    [InlineData(121, false, false, false)]   // expired: no longer shown
    public void Nutrients_show_until_they_expire_and_turn_stale_first(double age, bool feedStale, bool shown, bool stale)
    {
        var values = HudVitalsPriority.Compose(
            new HudVitalsSources(Server, null, null, Food, Now.AddSeconds(-age), feedStale), Now);
        Assert.Equal((shown ? Food : null, stale), (values.Nutrients, values.NutrientsStale));
    }

    [Fact]
    public void Nutrients_without_a_time_are_not_shown_and_the_simple_compose_prefers_server_values()
    {
        Assert.Null(HudVitalsPriority.Compose(new HudVitalsSources(Server, null, null, Food, null), Now).Nutrients);

        var simple = HudVitalsPriority.Compose(null, Agent, Food);
        Assert.Equal((11.0, Food, false), (simple.Health, simple.Nutrients, simple.VitalsStale));
        Assert.Equal(90.0, HudVitalsPriority.Compose(Server, Agent, null).Health);
    }

    [Fact]
    public void Status_items_name_their_hexagons()
    {
        Assert.Equal(["carb", "protein", "lipid"], StatusHudItems.NodesOf(StatusHudItems.Nutrients));
        Assert.Equal(["thirst"], StatusHudItems.NodesOf("thirst"));
        Assert.True(StatusHudItems.IsKnown("growth"));
        Assert.False(StatusHudItems.IsKnown("carb"));
        Assert.False(StatusHudItems.IsKnown(null!));
    }
}
