using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPlayers;

/// <summary>The rules the admin panel's player list, player bundle, map trail and teleport rest on.</summary>
[Collection(OverlayStaticState.Name)]
public class AdminPanelFlowTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Player_bundle_reloads_when_forced_uncached_or_twenty_seconds_old()
    {
        Assert.True(AdminRequestRules.NeedsLoad(Now, Now, forceFresh: true));
        Assert.True(AdminRequestRules.NeedsLoad(null, Now, forceFresh: false));
        Assert.False(AdminRequestRules.NeedsLoad(Now.AddSeconds(-19), Now, forceFresh: false));
        Assert.True(AdminRequestRules.NeedsLoad(Now.AddSeconds(-20), Now, forceFresh: false));
    }

    [Fact]
    public void A_stale_rate_limited_or_unavailable_roster_reads_as_delayed_even_with_players()
    {
        Assert.Equal(AdminPlayerListState.Delayed, AdminPlayerListStateRules.From("Stale", 3));
        Assert.Equal(AdminPlayerListState.Delayed, AdminPlayerListStateRules.From("RateLimited", 0));
        Assert.Equal(AdminPlayerListState.Available, AdminPlayerListStateRules.From("", 3));
        Assert.Equal(AdminPlayerListState.Empty, AdminPlayerListStateRules.From("Fresh", 0));
    }

    [Theory]
    [InlineData("provider_rate_limited", true)]
    [InlineData("overlay_network", true)]
    [InlineData("http_429", true)]
    [InlineData("http_503", true)]
    [InlineData("http_404", false)]
    [InlineData("forbidden", false)]
    [InlineData(null, false)]
    public void Only_rate_limits_timeouts_network_faults_and_5xx_are_transient(string? code, bool transient)
        => Assert.Equal(transient, AdminRequestRules.IsTransient(code!));

    [Fact]
    public void A_failed_read_keeps_the_previous_value_and_a_good_one_replaces_it()
    {
        var previous = new WalletResponseDto(true, 10, "Coins");
        var fresh = new WalletResponseDto(true, 20, "Coins");

        Assert.Same(fresh, AdminRequestRules.Merge(true, fresh, previous));
        Assert.Same(previous, AdminRequestRules.Merge(false, fresh, previous));
        Assert.Null(AdminRequestRules.Merge(true, null!, previous));
    }

    [Fact]
    public void Overlay_filter_splits_the_roster_by_an_active_overlay()
    {
        var active = Presence("active");
        var recent = Presence("recent");

        Assert.True(AdminOverlayPresenceText.MatchesFilter(null, "all"));
        Assert.True(AdminOverlayPresenceText.MatchesFilter(active, "active"));
        Assert.False(AdminOverlayPresenceText.MatchesFilter(recent, "active"));
        Assert.True(AdminOverlayPresenceText.MatchesFilter(recent, "without"));
        Assert.True(AdminOverlayPresenceText.MatchesFilter(null, "without"));
        Assert.False(AdminOverlayPresenceText.MatchesFilter(active, "without"));
    }

    [Fact]
    public void Roster_line_names_an_active_overlay_or_rounds_the_last_sighting_up_to_whole_minutes()
    {
        Assert.Null(AdminOverlayPresenceText.ListLine(null, Now));
        Assert.Equal("● " + Loc.T("AdminOverlay_Active") + " · v1.4 · " + Loc.F("AdminOverlay_Instances", 2),
            AdminOverlayPresenceText.ListLine(Presence("active", instances: 2), Now));
        Assert.Equal("● " + Loc.T("AdminOverlay_Active") + " · v1.4",
            AdminOverlayPresenceText.ListLine(Presence("active"), Now));
        Assert.Equal(Loc.F("AdminOverlay_RecentMinutes", 2) + " · v1.4",
            AdminOverlayPresenceText.ListLine(Presence("recent", seen: Now.AddSeconds(-61)), Now));
        Assert.Equal(Loc.F("AdminOverlay_RecentMinutes", 1) + " · v1.4",
            AdminOverlayPresenceText.ListLine(Presence("recent", seen: Now), Now));
    }

    [Fact]
    public void Only_bring_asks_first_and_each_mode_has_its_wire_value()
    {
        Assert.True(AdminTeleportModes.RequiresConfirmation(AdminTeleportMode.Bring));
        Assert.False(AdminTeleportModes.RequiresConfirmation(AdminTeleportMode.GoTo));
        Assert.Equal(("goto", "bring"), (AdminTeleportModes.WireValue(AdminTeleportMode.GoTo), AdminTeleportModes.WireValue(AdminTeleportMode.Bring)));
        Assert.Null(AdminTeleportModes.WireValue((AdminTeleportMode)7));
    }

    [Fact]
    public async Task Map_trail_asks_for_one_to_sixty_minutes_of_the_escaped_player()
    {
        var api = new FakeApi(_ => FakeApi.Json(HttpStatusCode.OK,
            """{"steamId":"a b","minutes":60,"points":[],"collectingSince":null}"""));
        var client = api.Client();

        var trail = await client.GetAdminTrailAsync("a b", 240, CancellationToken.None);
        await client.GetAdminTrailAsync("a b", 0, CancellationToken.None);

        Assert.True(trail.Ok);
        Assert.Equal("a b", trail.Value!.SteamId);
        Assert.Equal(["/api/v1/admin/overlay/players/a%20b/trail?minutes=60", "/api/v1/admin/overlay/players/a%20b/trail?minutes=1"],
            api.Requests.Select(r => r.PathAndQuery));
    }

    private static OverlayPresenceDto Presence(string state, int instances = 1, DateTimeOffset? seen = null)
        => new(state, seen ?? Now, "1.4", instances, VoiceConnected: false);
}
