namespace Alvefen.Contracts;

/// <summary>Answer of GET /api/v1/me/voice/group and of every group action
/// (create, invite, kick, leave, accept, decline): the player's voice group as
/// it stands after the call.</summary>
public sealed record VoiceGroupStatusDto(
    bool InGroup,
    bool IAmOwner,
    IReadOnlyList<VoiceGroupMemberDto> Members,
    IReadOnlyList<VoiceGroupCandidateDto> Candidates,
    VoiceGroupInviteDto? PendingInvite = null);

/// <summary>One member of the player's voice group.</summary>
public sealed record VoiceGroupMemberDto(string PeerId, string Name, bool IsMe, bool IsOwner);

/// <summary>A nearby peer the player may invite; Invited = an invite is open.</summary>
public sealed record VoiceGroupCandidateDto(string PeerId, string Name, bool Invited);

/// <summary>An open invite to another player's voice group.</summary>
public sealed record VoiceGroupInviteDto(string FromName);

/// <summary>Body of the voice group invite and kick: the peer meant.</summary>
public sealed record VoiceGroupTargetDto(string PeerId);
