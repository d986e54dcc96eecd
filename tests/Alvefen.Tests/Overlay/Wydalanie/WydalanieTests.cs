using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Modules.Wydalanie;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Wydalanie;

[Collection("Loc")]
public class WydalanieTests
{
    static readonly DateTimeOffset T0 = new(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);
    DateTimeOffset _now = T0;

    WydalanieCardState Card() => new(() => _now);

    static WydalanieOverlayDto Dto(string? mode = "idle", int? seconds = null, string modState = "ok",
        bool online = true, bool allowStop = true, bool showErrors = true) =>
        new(true, allowStop, true, showErrors, modState, online, 40, mode, seconds);

    [Fact]
    public async Task The_hotkeys_arm_with_the_servers_card_and_a_poop_press_is_sent_and_shown()
    {
        var api = new ApiStub()
            .On("GET /api/v1/me/overlay/me", """
                {"hasData":true,"steamId":"7656","wydalanie":{"allowPoop":true,"allowStop":true,"showStatus":true,
                 "showErrors":false,"modState":"ok","playerOnline":true,"stomachPercent":130,"mode":"idle","secondsLeft":null}}
                """)
            .On("POST /api/v1/me/mods/wydalanie/actions", """{"code":"started"}""");
        var client = api.Client();
        var player = new CurrentPlayerState(() => _now);
        var card = Card();
        var registered = new List<bool>();
        using var arming = new WydalanieHotkeyArming(player, card, registered.Add);

        player.ApplyOverlayMe((await client.GetOverlayMeAsync(CancellationToken.None)).Value, connected: true);
        Assert.True(arming.Armed);
        Assert.Equal([true], registered);

        var decision = card.DecideHotkey("poop", player.Wydalanie, player.WydalanieReceivedAt);
        Assert.Equal(WydalanieHotkeyStep.Send, decision.Step);
        Assert.True(card.TryBegin());
        Assert.Equal(Loc.T("Wyd_Sending"), card.Build(player.Wydalanie, player.WydalanieReceivedAt)!.StatusText);

        var outcome = card.Complete(await client.SendWydalanieActionAsync("poop", CancellationToken.None));
        Assert.Equal("started", outcome);
        Assert.Equal(("POST /api/v1/me/mods/wydalanie/actions", """{"action":"poop"}""", "Bearer token-1"), api.Requests[^1]);

        var model = card.Build(player.Wydalanie, player.WydalanieReceivedAt)!;
        Assert.Equal((100.0, Loc.T("Wyd_Result_Started"), WydalanieTone.Success), (model.StomachPercent, model.StatusText, model.Tone));
        Assert.False(model.PoopEnabled);                       // the send gap holds the next press back
        Assert.Equal(WydalanieHotkeyStep.Ignore, card.DecideHotkey("poop", player.Wydalanie, player.WydalanieReceivedAt).Step);

        player.ApplyOverlayMe(null, connected: false);
        Assert.False(arming.Armed);
        Assert.Equal([true, false], registered);
    }

    [Fact]
    public async Task A_missing_feature_hides_the_card_until_the_server_offers_it_again()
    {
        var client = new ApiStub().Client();                   // every route answers 404
        var card = Card();
        var dto = Dto();
        Assert.True(card.TryBegin());
        Assert.Equal("disabled", card.Complete(await client.SendWydalanieActionAsync("stop", CancellationToken.None)));

        Assert.Null(card.Build(dto, T0));
        Assert.False(card.Offered(dto, T0));
        _now = T0.AddSeconds(1);
        Assert.True(card.Offered(dto, _now));
        Assert.NotNull(card.Build(dto, _now));
        Assert.NotNull(card.Build(dto, T0));                   // shown again for good
    }

    [Theory]
    [InlineData("http_429", "overlay_rate_limited", "Wyd_Result_RateLimited")]
    [InlineData("wydalanie_invalid_action", "invalid_command", "Wyd_Result_InvalidCommand")]
    [InlineData("overlay_network", "overlay_failed", "Wyd_Result_Failed")]
    public void Failed_sends_become_a_warning_outcome(string error, string outcome, string key)
    {
        var card = Card();
        card.TryBegin();
        Assert.Equal(outcome, card.Complete(ApiResult<WydalanieActionResultDto>.Failure(new ApiError(error, ""))));

        Assert.Equal((Loc.T(key), WydalanieTone.Warning), (card.Build(Dto(), T0)!.StatusText, card.Build(Dto(), T0)!.Tone));
        Assert.Equal(Loc.T("Wyd_Result_NotPossible"), card.Build(Dto(showErrors: false), T0)!.StatusText);
    }

    [Fact]
    public void An_ok_reply_without_a_code_counts_as_failed()
    {
        var card = Card();
        Assert.Equal("overlay_failed", card.Complete(ApiResult<WydalanieActionResultDto>.Success(new WydalanieActionResultDto(""))));
    }

    [Fact]
    public void A_result_shows_for_eight_seconds_then_the_mod_and_player_state_speak()
    {
        var card = Card();
        card.TryBegin();
        card.Complete(ApiResult<WydalanieActionResultDto>.Success(new("already_running")));
        Assert.Equal(Loc.T("Wyd_Result_AlreadyRunning"), card.Build(Dto(modState: "agent_offline"), T0)!.StatusText);

        _now = T0.AddSeconds(9);
        Assert.Equal((Loc.T("Wyd_Result_ModUnreachable"), WydalanieTone.Warning),
            (card.Build(Dto(modState: "agent_offline"), T0)!.StatusText, card.Build(Dto(modState: "agent_offline"), T0)!.Tone));
        Assert.Equal(Loc.T("Wyd_Result_PlayerOffline"), card.Build(Dto(online: false), T0)!.StatusText);
        Assert.Equal(Loc.T("Wyd_Status_Running"), card.Build(Dto("excreting"), T0)!.StatusText);
        Assert.Equal(Loc.T("Wyd_Status_Locked"), card.Build(Dto("locked"), T0)!.StatusText);
        Assert.Equal((string?)null, card.Build(Dto(), T0)!.StatusText);
    }

    [Fact]
    public void The_countdown_runs_locally_from_the_sample_and_restarts_when_the_server_changes_it()
    {
        var card = Card();
        var model = card.Build(Dto("excreting", 30), T0)!;
        Assert.Equal((30, Loc.F("Wyd_Countdown_Excreting", 30), (string?)null), (model.CountdownSeconds, model.CountdownText, model.StatusText));
        Assert.True(model.StopEnabled);

        _now = T0.AddSeconds(5.5);
        Assert.Equal(25, card.Build(Dto("excreting", 30), T0.AddSeconds(5))!.CountdownSeconds);   // same value: same anchor
        Assert.Equal(20, card.Build(Dto("excreting", 20), T0.AddSeconds(5))!.CountdownSeconds);   // new value: new anchor

        var locked = card.Build(Dto("locked", -4), _now)!;
        Assert.Equal((0, Loc.F("Wyd_Countdown_Locked", 0)), (locked.CountdownSeconds, locked.CountdownText));
        Assert.False(locked.StopEnabled);

        _now = T0.AddSeconds(100);
        Assert.Equal(0, card.Build(Dto("excreting", 20), T0.AddSeconds(5))!.CountdownSeconds);
        Assert.Null(card.Build(Dto("excreting"), _now)!.CountdownSeconds);
    }

    [Fact]
    public void DecideHotkey_sends_only_an_allowed_action_of_a_shown_card_while_idle()
    {
        var card = Card();
        Assert.Equal("unknown-action", card.DecideHotkey("jump", Dto(), T0).Reason);
        Assert.Equal("no-card", card.DecideHotkey("poop", null, T0).Reason);
        Assert.Equal("no-card", card.DecideHotkey("poop", Dto(), null).Reason);
        Assert.Equal(new WydalanieHotkeyDecision(WydalanieHotkeyStep.Feedback, "not-allowed", "disabled"),
            card.DecideHotkey("stop", Dto(allowStop: false), T0));
        Assert.Equal(WydalanieHotkeyStep.Send, card.DecideHotkey("stop", Dto("excreting"), T0).Step);

        Assert.True(card.TryBegin());
        Assert.False(card.TryBegin());
        Assert.Equal("busy", card.DecideHotkey("poop", Dto(), T0).Reason);

        card.Reset();
        Assert.Equal("send", card.DecideHotkey("poop", Dto(), T0).Reason);
    }

    [Fact]
    public void Hotkey_feedback_fades_only_on_success_and_hides_errors_unless_the_server_shows_them()
    {
        Assert.Equal((Loc.T("Wyd_Result_Stopped"), true), WydalanieCardState.HotkeyFeedback("stopped", false));
        Assert.Equal((Loc.T("Wyd_Result_Disabled"), false), WydalanieCardState.HotkeyFeedback("disabled", true));
        Assert.Equal((Loc.T("Wyd_Result_NotPossible"), false), WydalanieCardState.HotkeyFeedback("disabled", false));
        Assert.Equal(Loc.T("Wyd_Result_Failed"), WydalanieCardState.HotkeyFeedback("weird", true).Message);
    }

    [Fact]
    public void Arming_follows_the_offered_card_and_stops_listening_once_disposed()
    {
        var player = new CurrentPlayerState(() => _now);
        var calls = new List<bool>();
        var changed = 0;
        var arming = new WydalanieHotkeyArming(player, Card(), calls.Add);
        arming.Changed += (_, _) => changed++;
        Assert.False(arming.Sync());                            // nothing offered, nothing to do

        var me = new OverlayMeDto(true, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null!, Wydalanie: Dto());
        player.ApplyOverlayMe(me, true);
        player.ApplyOverlayMe(me, true);                        // a repeat sample changes nothing
        Assert.Equal([true], calls);
        Assert.Equal(1, changed);

        arming.Dispose();
        player.Reset();
        Assert.Equal([true], calls);
        Assert.True(arming.Sync());
        Assert.Equal([true, false], calls);
    }
}
