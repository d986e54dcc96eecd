namespace Alvefen.Overlay.Services.Voice;

// One voice peer as the overlay member list renders it.
public sealed record VoicePeerView(
    string PeerId,
    string Name,
    double Volume,
    bool InGroup,
    bool AudioConnected,
    bool LocallyMuted)
{
    /// <summary>
    /// This defaults to true unless an initializer sets it.
    /// </summary>
    public bool Proximity { get; init; } = true;
    public string? Speaking { get; init; }
}
