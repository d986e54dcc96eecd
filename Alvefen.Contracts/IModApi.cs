/*
 * Immutable records for a player group, its members, and the invites it has sent or received. A
 * group record holds its member list and its pending outgoing invites.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record PlayerGroupMemberDto(
    string PlayerRef,
    string Name,
    bool IsLeader,
    bool IsMe,
    bool Online,
    bool VoiceConnected,
    bool GroupVoiceEnabled,
    DateTimeOffset JoinedAt,
    string? VoicePeerId = null);

public sealed record PlayerGroupOutgoingInviteDto(
    string InviteId,
    string ToName,
    string FromName,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is false unless set in an object
    /// initializer.
    /// </summary>
    public bool FromMe { get; init; }
}

public sealed record PlayerGroupInviteDto(
    string InviteId,
    string GroupName,
    string FromName,
    int MemberCount,
    int MaxMembers,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Also init-only, so it stays null when not set in an initializer.
    /// </summary>
    public string? LeaderName { get; init; }
}

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record PlayerGroupDto(
    string GroupId,
    string Name,
    string Description,
    bool IAmLeader,
    bool MembersCanInvite,
    bool ICanInvite,
    int MaxMembers,
    IReadOnlyList<PlayerGroupMemberDto> Members,
    IReadOnlyList<PlayerGroupOutgoingInviteDto> PendingInvites,
    DateTimeOffset CreatedAt);
