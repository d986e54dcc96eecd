namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>The overlay's view of the player's website sign-in. NotConfigured
/// until the first check; Missing = never signed in, Expired = signed in before
/// but signed out now, Error = the website could not be reached.</summary>
public enum PlayerWebsiteAuthState
{
    NotConfigured,
    Checking,
    Connected,
    Missing,
    Expired,
    Error,
}

/// <summary>Outcome of a live skin apply through the website.</summary>
public enum PlayerSkinApplyOutcome
{
    /// <summary>The command finished in game.</summary>
    Done,
    /// <summary>The website accepted the request; a job id tracks it.</summary>
    Queued,
    AuthMissing,
    AuthExpired,
    AccessDenied,
    Rejected,
    Failed,
    Unavailable,
}

/// <summary>Whether the skin apply button may act, and why not.</summary>
public enum SkinApplyGate
{
    Ready,
    SkinNotReady,
    WebsiteChecking,
    WebsiteMissing,
    WebsiteExpired,
    WebsiteError,
    SignInOnApply,
    AccessDenied,
}

/// <summary>Skin editor availability from the website sign-in and entitlement.</summary>
public enum SkinEditorAccess
{
    Allowed,
    SignInRequired,
    NotEntitled,
}

/// <summary>What the skin editor area shows.</summary>
public enum SkinAccessView
{
    Editor,
    Checking,
    NoAccess,
    NotConnected,
    ServerDisabled,
    TemporarilyUnavailable,
}

/// <summary>Where a row of the skins manager comes from.</summary>
public enum SkinPresetSource
{
    Website,
    Overlay,
}

/// <summary>Where the website keeps the account's skin presets: Cloud (readable
/// and writable through the website), BrowserOnly (the player chose browser
/// storage), NotSignedIn, or Unavailable (the read failed).</summary>
public enum WebsitePresetsAvailability
{
    NotSignedIn,
    Unavailable,
    BrowserOnly,
    Cloud,
}
