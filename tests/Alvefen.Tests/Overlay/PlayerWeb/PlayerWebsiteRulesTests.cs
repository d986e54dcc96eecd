using System.Text.Json;
using Alvefen.Overlay.Services.PlayerWeb;
using Xunit;
using Rules = Alvefen.Overlay.Services.PlayerWeb.PlayerWebsiteRules;

namespace Alvefen.Tests.Overlay.PlayerWeb;

public class PlayerWebsiteRulesTests
{
    const string Sid = "cabcdefghij12";

    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Overlay_sign_in_sends_the_loopback_url_and_reads_the_code_back()
    {
        var ret = Rules.LoopbackReturnUrl(5123);
        Assert.Equal("http://127.0.0.1:5123/callback/", ret);
        Assert.Equal("http://api.test/api/v1/auth/steam/start?returnUrl=" + Uri.EscapeDataString(ret),
            Rules.AlvefenLoginUrl("http://api.test/", ret));

        Assert.Equal("a+b c", Rules.AlvefenCodeFrom(ret + "?state=1&code=a%2Bb+c", ret));
        Assert.Null(Rules.AlvefenCodeFrom("http://127.0.0.1:9999/callback/?code=x", ret));
        Assert.Null(Rules.AlvefenCodeFrom(ret + "?code=", ret));
        Assert.Null(Rules.AlvefenCodeFrom(null, ret));
    }

    [Fact]
    public void Deep_link_and_openid_answers_yield_only_well_formed_ids()
    {
        Assert.Equal(("s1", "t k"), Rules.OverlayRedirect("ISLE-OVERLAY://connect?sid=s1&token=t%20k"));
        Assert.Equal(((string?)null, (string?)null), Rules.OverlayRedirect("https://x.test/?sid=s1&token=t"));
        Assert.Equal(((string?)null, (string?)null), Rules.OverlayRedirect("isle-overlay://connect"));

        const string id = "76561198000000001";
        Assert.Equal(id, Rules.SteamIdFromOpenIdResponse(
            "http://127.0.0.1/cb?openid.claimed_id=" + Uri.EscapeDataString("https://steamcommunity.com/openid/id/" + id)));
        Assert.Null(Rules.SteamIdFromOpenIdResponse(
            "http://127.0.0.1/cb?openid.claimed_id=" + Uri.EscapeDataString("https://evil.test/openid/id/" + id)));

        Assert.True(Rules.IsAccountMismatch(id, "76561198000000002"));
        Assert.False(Rules.IsAccountMismatch(id, id));
        Assert.False(Rules.IsAccountMismatch(id, "7656119800000000x"));
    }

    [Theory]
    [InlineData("skinhub.example", true)]
    [InlineData("cdn.SkinHub.example", true)]
    [InlineData("evilskinhub.example", false)]
    [InlineData("challenges.cloudflare.com", true)]
    [InlineData("x.challenges.cloudflare.com", false)]
    [InlineData("eu.getnexis.example", true)]
    [InlineData("api.test", true)]
    public void Only_the_websites_own_hosts_and_the_api_are_allowed(string host, bool allowed)
        => Assert.Equal(allowed, Rules.IsAllowedHost(host, "https://api.test:8443/"));

    [Fact]
    public void Slugs_server_ids_and_the_skin_page_are_checked_strictly()
    {
        Assert.True(Rules.IsValidSlug("alpha-1"));
        Assert.False(Rules.IsValidSlug("Alpha"));
        Assert.True(Rules.IsValidServerId(Sid));
        Assert.False(Rules.IsValidServerId("cabc"));

        Assert.Equal(Rules.Origin + "/api/player/steam/login?redirect=%2Fp%2Falpha%2Fskin", Rules.LoginUrl("alpha"));
        Assert.True(Rules.ReachedSkinPage(Rules.Origin + "/p/alpha/skin?x=1", "alpha"));
        Assert.False(Rules.ReachedSkinPage(Rules.Origin + "/p/beta/skin", "alpha"));
        Assert.False(Rules.ReachedSkinPage("https://other.test/p/alpha/skin", "alpha"));
    }

    [Fact]
    public void Entitlement_is_refreshed_only_for_known_states_once_its_ttl_ran_out()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0);
        Assert.False(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Missing, null, now, true));
        Assert.False(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Checking, null, now, true));
        Assert.True(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Connected, null, now, false));
        Assert.False(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Expired, now.AddSeconds(-44), now, false));
        Assert.True(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Error, now.AddSeconds(-45), now, false));
        Assert.True(Rules.ShouldRefreshEntitlement(PlayerWebsiteAuthState.Connected, now, now, true));
    }

    [Fact]
    public void Entitlement_refresh_keeps_the_last_truth_on_network_errors_and_forgets_it_when_signed_out()
    {
        var kept = Rules.ApplyEntitlementRefresh(PlayerWebsiteAuthState.Connected, true, Sid,
            new PlayerWebsiteCheck(false, null, null, true), true);
        Assert.Equal((PlayerWebsiteAuthState.Connected, (bool?)true, Sid, Rules.EntitlementRefreshOutcome.Transient), kept);

        var expired = Rules.ApplyEntitlementRefresh(PlayerWebsiteAuthState.Connected, true, Sid,
            new PlayerWebsiteCheck(false, null, false, false), true);
        Assert.Equal((PlayerWebsiteAuthState.Expired, (bool?)null, (string?)null, Rules.EntitlementRefreshOutcome.Updated), expired);

        Assert.Equal(PlayerWebsiteAuthState.Missing,
            Rules.StateAfterCheck(new PlayerWebsiteCheck(false, null, null, false), false));
        var connected = Rules.ApplyEntitlementRefresh(PlayerWebsiteAuthState.Missing, null, null,
            new PlayerWebsiteCheck(true, Sid, false, false), false);
        Assert.Equal((PlayerWebsiteAuthState.Connected, (bool?)false, Sid), (connected.State, connected.CanSetSkin, connected.ServerId));
    }

    [Fact]
    public void Check_answer_is_read_into_sign_in_server_and_entitlement()
    {
        var full = Rules.ParseCheck($"{{\"loggedIn\":true,\"serverId\":\"{Sid}\",\"canSetSkin\":true,\"status\":200}}");
        Assert.Equal(new PlayerWebsiteCheck(true, Sid, true, false), full);
        // Signed in but the page carries no editor: no entitlement, never "unknown".
        Assert.Equal(new PlayerWebsiteCheck(true, null, false, false), Rules.ParseCheck("{\"loggedIn\":true,\"serverId\":\"bad\",\"status\":200}"));
        Assert.Equal(new PlayerWebsiteCheck(true, Sid, null, false), Rules.ParseCheck($"{{\"loggedIn\":true,\"serverId\":\"{Sid}\"}}"));
        Assert.Equal(new PlayerWebsiteCheck(false, null, null, false), Rules.ParseCheck("{\"loggedIn\":false,\"status\":200}"));

        var network = new PlayerWebsiteCheck(false, null, null, true);
        Assert.Equal(network, Rules.ParseCheck(null));
        Assert.Equal(network, Rules.ParseCheck("{\"networkError\":true}"));
        Assert.Equal(network, Rules.ParseCheck("{\"loggedIn\":true,\"status\":502}"));
        Assert.Equal(network, Rules.ParseCheck("[]"));
        Assert.Equal(network, Rules.ParseCheck("{oops"));
    }

    [Theory]
    [InlineData("{\"stage\":\"auth\"}", false, PlayerSkinApplyOutcome.AuthMissing, null)]
    [InlineData("{\"stage\":\"auth\"}", true, PlayerSkinApplyOutcome.AuthExpired, null)]
    [InlineData("{\"stage\":\"access\"}", true, PlayerSkinApplyOutcome.AccessDenied, null)]
    [InlineData("{\"stage\":\"server-mismatch\"}", true, PlayerSkinApplyOutcome.Rejected, "server-mismatch")]
    [InlineData("{\"stage\":\"unavailable\"}", true, PlayerSkinApplyOutcome.Unavailable, null)]
    [InlineData("{\"networkError\":true,\"stage\":\"apply\"}", true, PlayerSkinApplyOutcome.Unavailable, null)]
    [InlineData("not json", true, PlayerSkinApplyOutcome.Unavailable, null)]
    [InlineData("{\"stage\":\"apply\",\"status\":401}", false, PlayerSkinApplyOutcome.AuthMissing, null)]
    [InlineData("{\"stage\":\"apply\",\"status\":403,\"error\":\"nope\"}", true, PlayerSkinApplyOutcome.AccessDenied, "nope")]
    [InlineData("{\"stage\":\"apply\",\"status\":200,\"ok\":true,\"jobId\":\"job-1\"}", true, PlayerSkinApplyOutcome.Rejected, null)]
    [InlineData("{\"stage\":\"apply\",\"status\":400,\"ok\":false,\"error\":\"bad color\"}", true, PlayerSkinApplyOutcome.Rejected, "bad color")]
    [InlineData("{\"stage\":\"apply\",\"status\":503}", true, PlayerSkinApplyOutcome.Unavailable, null)]
    [InlineData("{\"stage\":\"apply\"}", true, PlayerSkinApplyOutcome.Unavailable, null)]
    public void Apply_answer_maps_to_its_outcome(string json, bool everConnected, PlayerSkinApplyOutcome outcome, string? error)
    {
        var result = Rules.ParseApply(json, everConnected);
        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(error, result.Error);
        Assert.Null(result.JobId);
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public void Accepted_apply_is_queued_and_its_job_status_is_polled_to_the_end()
    {
        var queued = Rules.ParseApply($"{{\"stage\":\"apply\",\"status\":200,\"ok\":true,\"jobId\":\"{Sid}\"}}", true);
        Assert.Equal(new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Queued, Sid, null), queued);
        Assert.True(queued.IsSuccess);
        Assert.Equal(PlayerSkinApplyOutcome.Unavailable, Rules.ParseApply(null, true).Outcome);

        var done = Rules.ParseCommandStatus("{\"status\":200,\"state\":\"done\"}", Sid);
        Assert.Equal(new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Done, Sid, null), done);
        Assert.True(done!.IsSuccess);
        Assert.Equal(new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Failed, Sid, "dino died"),
            Rules.ParseCommandStatus("{\"state\":\"failed\",\"error\":\"dino died\"}", Sid));
        Assert.Null(Rules.ParseCommandStatus("{\"state\":\"pending\"}", Sid));
        Assert.Null(Rules.ParseCommandStatus("{bad", Sid));
        Assert.Null(Rules.ParseCommandStatus(null, Sid));
    }

    [Fact]
    public void Scripts_refuse_unsafe_input_and_embed_values_as_json()
    {
        var check = Rules.BuildCheckScript("alpha", "id\"');x");
        Assert.Contains("__alvefenReadRoute(\"/p/alpha/skin\")", check);
        Assert.Contains("correlationId: " + JsonSerializer.Serialize("id\"');x"), check);
        Assert.DoesNotContain("__PATH__", check);
        Assert.Throws<ArgumentException>(() => Rules.BuildCheckScript("Alpha\"", "c"));

        var apply = Rules.BuildApplyScript("alpha", "not-an-id", Json("{\"colors\":{\"body\":\"#112233\"}}"), "c");
        Assert.Contains("const expected = null;", apply);
        Assert.Contains("payload: {\"colors\":{\"body\":\"#112233\"}}", apply);
        Assert.Contains($"const expected = \"{Sid}\";", Rules.BuildApplyScript("alpha", Sid, Json("{}"), "c"));
        Assert.Throws<ArgumentException>(() => Rules.BuildApplyScript("alpha", Sid, Json("[]"), "c"));
        Assert.Throws<ArgumentException>(() => Rules.BuildApplyScript("alpha", Sid, Json("{\"targetSteamId\":\"1\"}"), "c"));

        Assert.Contains(JsonSerializer.Serialize(Sid), Rules.BuildCommandStatusScript(Sid, "c"));
        Assert.Throws<ArgumentException>(() => Rules.BuildCommandStatusScript("'); alert(1); //", "c"));
        Assert.Contains("drafts: [{\"a\":1}]", Rules.BuildSkinDraftsWriteScript("alpha", "[{\"a\":1}]", "c"));
        Assert.Throws<ArgumentException>(() => Rules.BuildSkinDraftsWriteScript("alpha", "{\"a\":1}", "c"));
        Assert.Throws<ArgumentException>(() => Rules.BuildMapPageReadScript("", "c"));
    }

    [Fact]
    public void Map_page_text_is_kept_only_from_a_working_signed_in_read()
    {
        Assert.Equal("0:[flight]", Rules.ParseMapPageRead("{\"ok\":true,\"signedOut\":false,\"text\":\"0:[flight]\"}"));
        Assert.Null(Rules.ParseMapPageRead("{\"ok\":true,\"signedOut\":true,\"text\":\"0:[flight]\"}"));
        Assert.Null(Rules.ParseMapPageRead("{\"ok\":false,\"text\":\"0:[flight]\"}"));
        Assert.Null(Rules.ParseMapPageRead("{\"ok\":true,\"text\":null}"));
        Assert.Null(Rules.ParseMapPageRead("[true]"));
        Assert.Null(Rules.ParseMapPageRead("{"));
    }

    [Fact]
    public void Extras_buy_script_accepts_only_known_pages_actions_and_safe_offer_ids()
    {
        var script = ExtrasWebRules.BuildBuyScript("alpha", "growth", "buyGrowth", "offer_1-a", "c1");
        Assert.Contains("const path = \"/p/alpha/growth\";", script);
        Assert.Contains("JSON.stringify([\"alpha\", \"offer_1-a\"])", script);
        Assert.Contains("\"buyGrowth\"", script);

        Assert.Throws<ArgumentException>(() => ExtrasWebRules.BuildBuyScript("Alpha", "growth", "buyGrowth", "o", "c"));
        Assert.Throws<ArgumentException>(() => ExtrasWebRules.BuildBuyScript("alpha", "skin", "buyGrowth", "o", "c"));
        Assert.Throws<ArgumentException>(() => ExtrasWebRules.BuildBuyScript("alpha", "growth", "deleteAccount", "o", "c"));
        Assert.Throws<ArgumentException>(() => ExtrasWebRules.BuildBuyScript("alpha", "growth", "buyGrowth", "o\"]);x", "c"));

        Assert.False(ExtrasWebRules.IsValidOfferId(" o1"));
        Assert.False(ExtrasWebRules.IsValidOfferId(new string('a', 65)));
        Assert.True(ExtrasWebRules.IsValidOfferId(new string('a', 64)));
    }

    [Theory]
    [InlineData(null, "unknown", null)]
    [InlineData("[]", "unknown", null)]
    [InlineData("{\"networkError\":true,\"stage\":\"buy\"}", "not-sent", null)]
    [InlineData("{\"stage\":\"auth\"}", "auth", null)]
    [InlineData("{\"stage\":\"unavailable\"}", "not-sent", null)]
    [InlineData("{\"stage\":\"sent-no-answer\"}", "unknown", null)]
    [InlineData("{\"stage\":\"other\"}", "unknown", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":403}", "auth", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":404}", "not-sent", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":500,\"line\":\"{\\\"ok\\\":true}\"}", "unknown", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":200}", "unknown", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":200,\"line\":\"{\\\"ok\\\":true}\"}", "ok", null)]
    [InlineData("{\"stage\":\"buy\",\"status\":200,\"line\":\"{\\\"ok\\\":false,\\\"error\\\":\\\"Not enough points\\\"}\"}", "rejected", "Not enough points")]
    [InlineData("{\"stage\":\"buy\",\"status\":200,\"line\":\"{\\\"ok\\\":tru\"}", "unknown", null)]
    public void Extras_buy_answer_maps_to_its_outcome(string? json, string outcome, string? reason)
        => Assert.Equal((outcome, reason), ExtrasWebRules.ParseBuy(json));

}
