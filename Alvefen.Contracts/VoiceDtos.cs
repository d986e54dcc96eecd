/*
 * Describes voice settings with their ICE server URL lists, the peers in a session and a join
 * request.
 */
namespace Alvefen.Contracts;

public sealed record VoiceIceServerDto(IReadOnlyList<string> Urls);

public sealed record VoiceConfigDto(
    bool Enabled,
    int PollMs,
    int HeartbeatMs,
    bool OpenMicAllowed,
    IReadOnlyList<VoiceIceServerDto> IceServers)
{
    public bool NamesHidden { get; init; }

    public bool NearbyHidden { get; init; }
}

public sealed record VoicePeerDto(string PeerId, string Name, double Volume, bool InGroup)
{
    /// <summary>
    /// Defaults to true unless an initializer sets it.
    /// </summary>
    public bool Proximity { get; init; } = true;

    /// <summary>
    /// Defaults to one channel unless set.
    /// </summary>
    public int Channels { get; init; } = 1;
}

/// <summary>
/// Channels stays null when omitted.
/// </summary>
public sealed record VoiceJoinRequestDto(int? Channels = null);
