namespace Alvefen.Overlay.Services;

/// <summary>What started an update check; see <see cref="OverlayUpdatePolicy"/>.</summary>
public enum UpdateCheckTrigger
{
    Automatic,
    Manual,
    MandatoryOnly,
    ServerRequired,
}
