namespace Alvefen.Overlay.Services;

/// <summary>Outcome of <see cref="ServerSwitchCoordinator.SwitchAsync"/>.</summary>
public enum ServerSwitchResult
{
    Switched,
    AlreadyCurrent,
    InProgress,
    Stale,
    Rejected,
    Failed,
}
