namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>
/// The player's sign-in as one reading of both credentials (website session and
/// overlay connection); <see cref="PlayerAuthCoordinator.Compute"/> derives it.
/// </summary>
public enum PlayerConnectionState
{
    Checking,
    Connected,
    SignedOut,
    SignInRequired,
    ActionRequired,
    Expired,
    AccountMismatch,
    Error,
}
