namespace Alvefen.Overlay.Services.Live;

/// <summary>State of the live websocket loop, reported by <see cref="ServerLiveClient"/>.</summary>
public enum ServerLiveStatus
{
    Off,
    Connecting,
    Connected,
    NotConfigured,
    Backoff,
    Reconnecting,
    Down,
}
