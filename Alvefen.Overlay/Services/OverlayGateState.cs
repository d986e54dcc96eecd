namespace Alvefen.Overlay.Services;

/// <summary>What the overlay gate lets the player see; see <see cref="OverlayGate"/>.</summary>
public enum OverlayGateState
{
    WaitingForServer,
    Active,
    AuthRequired,
    ApiUnavailable,
    EmptyStateReady,
}
