namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>The verdict of the admin gate (and of the AldaDex mirror probes).</summary>
public enum AdminGateOutcome
{
    Allowed,
    NotMember,
    NoCapability,
    LoginRequired,
    NoAldaDexServer,
    Unavailable,
    PlatformOwner,
}
