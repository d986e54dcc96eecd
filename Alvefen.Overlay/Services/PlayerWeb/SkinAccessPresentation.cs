namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>Pure view decision for the skin editor area, kept free of UI and
/// WebView so it can be unit-tested.</summary>
public static class SkinAccessPresentation
{
    /// <summary>The website's own state drives the neutral explanations; the
    /// native error codes only refine the editor area and never hide real editing.</summary>
    public static SkinAccessView Decide(SkinPageState page, string? errorCode,
        PlayerWebsiteAuthState website, bool? canSetSkin,
        bool entitlementChecking = false, bool entitlementTransient = false)
    {
        // Entitlement is server-side and can be granted while the overlay is
        // already open: keep checking instead of asserting "no access".
        bool pending = entitlementChecking && canSetSkin != true
            && (website == PlayerWebsiteAuthState.Connected
                || website is PlayerWebsiteAuthState.Expired or PlayerWebsiteAuthState.Error);
        // Checking wins over every later outcome, including the error codes, but only while access
        // is not already granted.
        if (pending) return SkinAccessView.Checking;
        // Only a definite false counts as no access; a null canSetSkin falls through to the error
        // codes and page state.
        if (website == PlayerWebsiteAuthState.Connected && canSetSkin == false)
            // The refresh could not reach the website: say "unavailable"
            // instead of asserting a confident "you have no access".
            return entitlementTransient ? SkinAccessView.TemporarilyUnavailable : SkinAccessView.NoAccess;
        // Reached only when access was not ruled out above, so a token problem cannot mask a known
        // denial.
        if (errorCode == "overlay_not_connected"
            || errorCode == "overlay_token_invalid")
            return SkinAccessView.NotConnected;
        if (errorCode == "skin_live_disabled")
            return SkinAccessView.ServerDisabled;
        // Editor is the fallback, so an unknown or null error code never hides editing.
        return page == SkinPageState.Error ? SkinAccessView.TemporarilyUnavailable : SkinAccessView.Editor;
    }

    /// <summary>
    /// Views without a case, such as Editor, get empty title and body.
    /// </summary>
    public static (string Title, string Body) Texts(SkinAccessView view, string? detail) => view switch
    {
        SkinAccessView.NoAccess => (Loc.T("Skin_NoAccessTitle"), Loc.T("Skin_NoAccessBody")),
        SkinAccessView.ServerDisabled => (Loc.T("Skin_ServerDisabledTitle"),
            string.IsNullOrWhiteSpace(detail) ? Loc.T("Skin_ServerDisabledBody") : detail),
        SkinAccessView.NotConnected => (Loc.T("Skin_NotConnectedTitle"), Loc.T("Skin_NotConnectedBody")),
        SkinAccessView.TemporarilyUnavailable => (Loc.T("Skin_TemporaryTitle"), Loc.T("Skin_TemporaryBody")),
        SkinAccessView.Checking => (Loc.T("Skin_CheckingTitle"), Loc.T("Skin_CheckingBody")),
        _ => ("", ""),
    };

    /// <summary>Normalizes the configured community link.</summary>
    public static string? CommunityUrl(string? configured) => Alvefen.Contracts.CommunityLink.Normalize(configured);
}
