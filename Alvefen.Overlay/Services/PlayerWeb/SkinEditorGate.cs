namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>
/// Skin editor availability. Missing/expired website sign-in requires
/// sign-in; a connected session whose entitlement is refused is not entitled;
/// anything else, including an unknown entitlement, is allowed.
/// </summary>
public static class SkinEditorGate
{
    /// <summary>
    /// Only Missing and Expired block the editor. Error, checking, and a null entitlement all allow
    /// editing.
    /// </summary>
    public static SkinEditorAccess Decide(PlayerWebsiteAuthState website, bool? canSetSkin) => website switch
    {
        PlayerWebsiteAuthState.Missing or PlayerWebsiteAuthState.Expired => SkinEditorAccess.SignInRequired,
        PlayerWebsiteAuthState.Connected when canSetSkin == false => SkinEditorAccess.NotEntitled,
        _ => SkinEditorAccess.Allowed,
    };
}
