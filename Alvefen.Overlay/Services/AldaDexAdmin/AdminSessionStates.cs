namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Whether the admin page session is signed in to AldaDex.</summary>
public enum AdminAuthenticationState
{
    Unknown,
    Authenticated,
    NotAuthenticated,
}

/// <summary>Whether the server the admin page landed on is the one the overlay expects.</summary>
public enum AdminServerContextState
{
    Unknown,
    Matched,
    Mismatch,
}
