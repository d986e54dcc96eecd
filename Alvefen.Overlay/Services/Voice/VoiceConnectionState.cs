namespace Alvefen.Overlay.Services.Voice;

/// <summary>Connection state of the voice engine as the overlay shows it.</summary>
public enum VoiceConnectionState
{
    Disabled,
    Connecting,
    Connected,
    Reconnecting,
    Error,
    Unavailable,
}
