using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;
using Xunit;
using W = Alvefen.Overlay.Services.PlayerWeb.PlayerWebsiteAuthState;

namespace Alvefen.Tests.Overlay.Skins;

public class SkinAccessTests
{
    [Theory]
    [InlineData(false, W.Connected, true, SkinApplyGate.SkinNotReady, false)]
    [InlineData(true, W.Connected, null, SkinApplyGate.Ready, true)]
    [InlineData(true, W.Connected, false, SkinApplyGate.AccessDenied, false)]
    [InlineData(true, W.Missing, null, SkinApplyGate.SignInOnApply, true)]
    [InlineData(true, W.Error, false, SkinApplyGate.WebsiteError, true)]
    [InlineData(true, W.Checking, true, SkinApplyGate.WebsiteChecking, false)]
    public void Apply_gate_follows_skin_readiness_sign_in_and_entitlement(bool ready, W website, bool? canSetSkin, SkinApplyGate gate, bool press)
    {
        Assert.Equal(gate, SkinApplyPresentation.Gate(ready, website, canSetSkin));
        Assert.Equal(press, SkinApplyPresentation.CanPress(gate));
    }

    [Fact]
    public void Apply_button_and_notice_texts_follow_the_gate()
    {
        Assert.Equal(Loc.T("Skin_ButtonNoDino"), SkinApplyPresentation.ButtonText(SkinApplyGate.SkinNotReady, SkinPageState.NoActiveDino));
        Assert.Equal(Loc.T("Skin_WebsiteChecking"), SkinApplyPresentation.ButtonText(SkinApplyGate.WebsiteChecking, SkinPageState.Ready));
        Assert.Equal(Loc.T("Skin_ButtonNoAccess"), SkinApplyPresentation.ButtonText(SkinApplyGate.AccessDenied, SkinPageState.Ready));

        Assert.Null(SkinApplyPresentation.Notice(SkinApplyGate.Ready));
        Assert.Equal((Loc.T("Skin_WebsiteExpired"), Loc.T("Skin_WebsiteExpiredBody"), true), SkinApplyPresentation.Notice(SkinApplyGate.WebsiteExpired));
        Assert.Equal((Loc.T("Skin_AccessDenied"), Loc.T("Skin_AccessDeniedBody"), false), SkinApplyPresentation.Notice(SkinApplyGate.AccessDenied));
        Assert.Equal((Loc.T("Skin_SignInOnApply"), "", false), SkinApplyPresentation.Notice(SkinApplyGate.SignInOnApply));

        Assert.Equal((Loc.T("Account_WebsiteConnected"), "success"), SkinApplyPresentation.AccountStatus(W.Connected));
        Assert.Equal((Loc.T("Account_WebsiteChecking"), "muted"), SkinApplyPresentation.AccountStatus(W.NotConfigured));
    }

    [Theory]
    [InlineData(PlayerSkinApplyOutcome.Done, null, "Skin_ApplySuccess")]
    [InlineData(PlayerSkinApplyOutcome.Queued, null, "Skin_ApplyQueued")]
    [InlineData(PlayerSkinApplyOutcome.AuthMissing, null, "Skin_WebsiteRequired")]
    [InlineData(PlayerSkinApplyOutcome.AuthExpired, null, "Skin_WebsiteExpired")]
    [InlineData(PlayerSkinApplyOutcome.AccessDenied, "x", "Skin_AccessDenied")]
    [InlineData(PlayerSkinApplyOutcome.Unavailable, null, "Skin_ApplyUnavailable")]
    [InlineData(PlayerSkinApplyOutcome.Rejected, "server-mismatch", "Skin_ApplyFailed")]
    [InlineData(PlayerSkinApplyOutcome.Failed, " ", "Skin_ApplyFailed")]
    public void Apply_result_text_names_the_outcome(PlayerSkinApplyOutcome outcome, string? error, string key)
        => Assert.Equal(Loc.T(key), SkinApplyPresentation.ResultText(new PlayerSkinApplyResult(outcome, null, error)));

    [Fact]
    public void Rejected_apply_shows_the_servers_reason()
    {
        Assert.Equal(Loc.F("Skin_ApplyRejected", "bad color"),
            SkinApplyPresentation.ResultText(new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Rejected, null, "bad color")));
        Assert.Equal(Loc.F("Skin_ApplyRejected", "dino died"),
            SkinApplyPresentation.ResultText(new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Failed, "c1", "dino died")));
    }

    [Theory]
    [InlineData(W.Missing, true, SkinEditorAccess.SignInRequired)]
    [InlineData(W.Connected, false, SkinEditorAccess.NotEntitled)]
    [InlineData(W.Connected, null, SkinEditorAccess.Allowed)]
    [InlineData(W.Error, false, SkinEditorAccess.Allowed)]
    public void Editor_gate_asks_for_sign_in_or_entitlement(W website, bool? canSetSkin, SkinEditorAccess access)
        => Assert.Equal(access, SkinEditorGate.Decide(website, canSetSkin));

    [Theory]
    [InlineData(SkinPageState.Ready, null, W.Connected, false, true, false, SkinAccessView.Checking)]
    [InlineData(SkinPageState.Ready, null, W.Error, null, true, false, SkinAccessView.Checking)]
    [InlineData(SkinPageState.Ready, null, W.Missing, null, true, false, SkinAccessView.Editor)]
    [InlineData(SkinPageState.Ready, null, W.Connected, true, true, false, SkinAccessView.Editor)]
    [InlineData(SkinPageState.Ready, null, W.Connected, false, false, false, SkinAccessView.NoAccess)]
    [InlineData(SkinPageState.Ready, null, W.Connected, false, false, true, SkinAccessView.TemporarilyUnavailable)]
    [InlineData(SkinPageState.Error, "overlay_token_invalid", W.Connected, null, false, false, SkinAccessView.NotConnected)]
    [InlineData(SkinPageState.AccessDenied, "skin_live_disabled", W.Connected, true, false, false, SkinAccessView.ServerDisabled)]
    [InlineData(SkinPageState.Error, "boom", W.Connected, true, false, false, SkinAccessView.TemporarilyUnavailable)]
    [InlineData(SkinPageState.NoActiveDino, null, W.Connected, true, false, false, SkinAccessView.Editor)]
    public void Editor_area_view_follows_website_state_then_error_codes(SkinPageState page, string? code, W website,
        bool? canSetSkin, bool checking, bool transient, SkinAccessView view)
        => Assert.Equal(view, SkinAccessPresentation.Decide(page, code, website, canSetSkin, checking, transient));

    [Fact]
    public void Editor_area_texts_prefer_the_servers_detail_when_disabled()
    {
        Assert.Equal((Loc.T("Skin_ServerDisabledTitle"), "Closed for event"), SkinAccessPresentation.Texts(SkinAccessView.ServerDisabled, "Closed for event"));
        Assert.Equal((Loc.T("Skin_ServerDisabledTitle"), Loc.T("Skin_ServerDisabledBody")), SkinAccessPresentation.Texts(SkinAccessView.ServerDisabled, " "));
        Assert.Equal(("", ""), SkinAccessPresentation.Texts(SkinAccessView.Editor, "x"));
    }
}
