/*
 * Defines the immutable records of a voice session's messages: a join response with peer id, poll
 * and heartbeat intervals, ICE servers and peers; heartbeat and poll responses with peers and
 * hearing state; and signal messages between two peer ids.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Alvefen.Contracts;

public sealed record VoiceJoinResponseDto(
    string PeerId,
    int PollMs,
    int HeartbeatMs,
    IReadOnlyList<VoiceIceServerDto> IceServers,
    IReadOnlyList<VoicePeerDto> Peers,
    string HearingState)
{
    /// <summary>
    /// These flags sit outside the positional parameters, so they stay false unless set in an
    /// object initializer.
    /// </summary>
    public bool NamesHidden { get; init; }
    public bool NearbyHidden { get; init; }
}
public sealed record VoicePeerRequestDto(string PeerId);
public sealed record VoiceHeartbeatResponseDto(
    IReadOnlyList<VoicePeerDto> Peers,
    string HearingState)
{
    public bool NamesHidden { get; init; }
    public bool NearbyHidden { get; init; }
}
/// <summary>
/// Payload is kept as a raw JsonElement, so any JSON shape passes through without a fixed type.
/// </summary>
public sealed record VoiceSignalRequestDto(string From, string To, string Type, JsonElement Payload);
public sealed record VoiceSignalMessageDto(long Seq, string From, string To, string Type, JsonElement Payload);
public sealed record VoicePollResponseDto(long Next, IReadOnlyList<VoiceSignalMessageDto> Messages, IReadOnlyList<VoicePeerDto> Peers, string HearingState, string? GroupInviteFrom = null);
