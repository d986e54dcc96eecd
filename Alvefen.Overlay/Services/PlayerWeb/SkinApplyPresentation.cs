/*
 * Turns skin-apply inputs into UI state. Gate reduces skin readiness, website sign-in state and
 * the entitlement flag to one SkinApplyGate. CanPress, ButtonText and Notice take that gate value
 * and map it to button enablement, the button label and an optional notice. ResultText and
 * AccountStatus separately map an apply result and the sign-in state to localized text, with
 * AccountStatus adding a tone string.
 */
namespace Alvefen.Overlay.Services.PlayerWeb;

public static class SkinApplyPresentation
{
    /// <summary>Apply availability from skin readiness, website sign-in and entitlement.</summary>
    public static SkinApplyGate Gate(bool skinReady, PlayerWebsiteAuthState website, bool? canSetSkin)
    {
        // An unready skin outranks every website state, so sign-in is not consulted until the skin
        // is ready.
        if (!skinReady) return SkinApplyGate.SkinNotReady;
        // Only an explicit false entitlement denies a connected session, so null (unknown) still
        // yields Ready. Missing and Expired both collapse to SignInOnApply, and any unlisted state
        // yields WebsiteChecking.
        return website switch
        {
            PlayerWebsiteAuthState.Connected => canSetSkin == false ? SkinApplyGate.AccessDenied : SkinApplyGate.Ready,
            PlayerWebsiteAuthState.Missing or PlayerWebsiteAuthState.Expired => SkinApplyGate.SignInOnApply,
            PlayerWebsiteAuthState.Error => SkinApplyGate.WebsiteError,
            _ => SkinApplyGate.WebsiteChecking,
        };
    }

    /// <summary>
    /// SignInOnApply and WebsiteError stay pressable alongside Ready, while SkinNotReady,
    /// AccessDenied and WebsiteChecking disable the button.
    /// </summary>
    public static bool CanPress(SkinApplyGate gate) =>
        gate is SkinApplyGate.Ready or SkinApplyGate.WebsiteError or SkinApplyGate.SignInOnApply;

    /// <summary>
    /// SkinNotReady gets the no-dino label only when the page reports no active dino; otherwise it
    /// shows the plain apply label, like the pressable gates.
    /// </summary>
    public static string ButtonText(SkinApplyGate gate, SkinPageState page) => gate switch
    {
        SkinApplyGate.SkinNotReady when page == SkinPageState.NoActiveDino => Loc.T("Skin_ButtonNoDino"),
        SkinApplyGate.WebsiteChecking => Loc.T("Skin_WebsiteChecking"),
        SkinApplyGate.AccessDenied => Loc.T("Skin_ButtonNoAccess"),
        _ => Loc.T("Skin_Apply"),
    };

    /// <summary>Notice shown for the gate, or null when none applies.</summary>
    public static (string Title, string Body, bool OpenAccount)? Notice(SkinApplyGate gate) => gate switch
    {
        SkinApplyGate.WebsiteMissing => (Loc.T("Skin_WebsiteRequired"), Loc.T("Skin_WebsiteRequiredBody"), true),
        SkinApplyGate.WebsiteExpired => (Loc.T("Skin_WebsiteExpired"), Loc.T("Skin_WebsiteExpiredBody"), true),
        SkinApplyGate.WebsiteError => (Loc.T("Skin_TemporaryTitle"), "", false),
        SkinApplyGate.SignInOnApply => (Loc.T("Skin_SignInOnApply"), "", false),
        SkinApplyGate.WebsiteChecking => (Loc.T("Skin_WebsiteChecking"), "", false),
        SkinApplyGate.AccessDenied => (Loc.T("Skin_AccessDenied"), Loc.T("Skin_AccessDeniedBody"), false),
        _ => null,
    };

    /// <summary>
    /// Failed and Rejected show the server's error text unless it is blank or exactly
    /// "server-mismatch". Those cases, and any outcome not listed, reach the generic failure text
    /// at the end.
    /// </summary>
    public static string ResultText(PlayerSkinApplyResult result)
    {
        switch (result.Outcome)
        {
            case PlayerSkinApplyOutcome.Done:
                return Loc.T("Skin_ApplySuccess");
            case PlayerSkinApplyOutcome.Queued:
                return Loc.T("Skin_ApplyQueued");
            case PlayerSkinApplyOutcome.AuthMissing:
                return Loc.T("Skin_WebsiteRequired");
            case PlayerSkinApplyOutcome.AuthExpired:
                return Loc.T("Skin_WebsiteExpired");
            case PlayerSkinApplyOutcome.AccessDenied:
                return Loc.T("Skin_AccessDenied");
            case PlayerSkinApplyOutcome.Failed:
            case PlayerSkinApplyOutcome.Rejected:
                if (!string.IsNullOrWhiteSpace(result.Error) && result.Error != "server-mismatch")
                    return Loc.F("Skin_ApplyRejected", result.Error);
                break;
            case PlayerSkinApplyOutcome.Unavailable:
                return Loc.T("Skin_ApplyUnavailable");
        }
        return Loc.T("Skin_ApplyFailed");
    }

    /// <summary>Account status label and tone for the website sign-in state.</summary>
    public static (string Label, string Tone) AccountStatus(PlayerWebsiteAuthState state) => state switch
    {
        PlayerWebsiteAuthState.Connected => (Loc.T("Account_WebsiteConnected"), "success"),
        PlayerWebsiteAuthState.Expired => (Loc.T("Account_WebsiteExpired"), "warning"),
        PlayerWebsiteAuthState.Missing => (Loc.T("Account_WebsiteMissing"), "warning"),
        PlayerWebsiteAuthState.Error => (Loc.T("Account_WebsiteError"), "warning"),
        _ => (Loc.T("Account_WebsiteChecking"), "muted"),
    };
}
