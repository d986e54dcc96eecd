namespace Alvefen.Overlay.Services;

/// <summary>State of one live value; see <see cref="LiveData{T}"/>.</summary>
public enum LiveDataStatus
{
    Loading,
    NotConnected,
    Available,
    Stale,
    Unavailable,
}
