/*
 * Defines club status and role enums plus the immutable records passed around for membership, join
 * requests, rosters, club hierarchies, account-state sync and online-member views. The records are
 * positional, so their values are set only through the constructor and they compare by value.
 * Results of create, join, decision, leave and management calls share a Success, Outcome and
 * Message shape, and sync and management results also carry a revision number. Roster views nest
 * linked-character details under each member, while online views group members by world.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Explicit numbers keep stored or serialised values stable even if members are reordered; Active
/// is 0, the value an unset field gets.
/// </summary>
public enum ClubStatus
{
    Active = 0,
    Suspended = 1,
    Deleted = 2
}

/// <summary>
/// Each role has a fixed number starting at 1, so default(ClubRole), which is 0, names no defined
/// role.
/// </summary>
public enum ClubRole
{
    Owner = 1,
    Admin = 2,
    Member = 3,
    Moderator = 4,
    Creator = 5,
    Tester = 6,
    Developer = 7
}

/// <summary>
/// Pending is 0, so an unset join-request status reads as Pending.
/// </summary>
public enum ClubJoinRequestStatus
{
    Pending = 0,
    Accepted = 1,
    Denied = 2,
    Cancelled = 3
}

/// <summary>
/// Pending is again 0, so a freshly defaulted relationship status is Pending.
/// </summary>
public enum ClubRelationshipStatus
{
    Pending = 0,
    Active = 1,
    Cancelled = 2,
    Ended = 3,
    Denied = 4
}

/// <summary>
/// The joined-character fields are nullable, so a membership can be recorded without any character
/// details.
/// </summary>
public record ClubMembershipDto(
    string ClubName,
    string RoleName,
    bool IsPrimary,
    DateTimeOffset JoinedAt,
    string? JoinedCharacterName,
    string? JoinedCharacterClass,
    int? JoinedCharacterLevel);

public record ClubSearchResultDto(
    string ClubName,
    int MemberCount,
    string? PublicNote);

public record ClubJoinRequestDto(
    string ClubName,
    string CharacterName,
    string CharacterClass,
    int CharacterLevel,
    string? Note,
    ClubJoinRequestStatus Status,
    DateTimeOffset RequestedAt);

/// <summary>
/// Holds the same fields as ClubJoinRequestDto plus the leader's character name.
/// </summary>
public record ClubInboxEntryDto(
    string ClubName,
    string LeaderCharacterName,
    string CharacterName,
    string CharacterClass,
    int CharacterLevel,
    string? Note,
    ClubJoinRequestStatus Status,
    DateTimeOffset RequestedAt);

/// <summary>
/// RevisionAlvefen must be supplied here, unlike ClubManagementResultDto, where it defaults to 0.
/// </summary>
public record ClubMembershipSyncResultDto(
    bool Success,
    string Outcome,
    string Message,
    int RevisionAlvefen);

public record ClubRosterEntryDto(
    Guid UserId,
    string AccountName,
    string RoleName,
    bool IsOnline,
    bool IsPrimary,
    DateTimeOffset JoinedAt,
    string? JoinedCharacterName,
    string? JoinedCharacterClass,
    int? JoinedCharacterLevel);

/// <summary>
/// RelationshipType, Direction and Status are plain strings, not enums, so their valid values are
/// not enforced by this type; ApprovedAt is null when no approval time is set.
/// </summary>
public record ClubHierarchyEntryDto(
    Guid ClubId,
    string ClubName,
    string RelationshipType,
    string Direction,
    Guid RelatedClubId,
    string RelatedClubName,
    string? RelatedLeaderAccountName,
    int RelatedMemberCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ApprovedAt,
    string? RequestedByAccountName,
    string Status);

/// <summary>
/// Parent and child relations are kept in separate lists, both made of hierarchy entries.
/// </summary>
public record ClubDetailsDto(
    string ClubName,
    string? PublicNote,
    string? LeaderAccountName,
    int MemberCount,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ClubHierarchyEntryDto> ParentClubs,
    IReadOnlyList<ClubHierarchyEntryDto> ChildClubs);

public record AlvefenClubCharacterSnapshotDto(
    string CharacterName,
    string CharacterClass,
    int Level,
    string? MapId,
    int? MapX,
    int? MapY,
    int? MapRegionX,
    int? MapRegionY,
    int Strength,
    int Dexterity,
    int Vitality,
    int Energy,
    int Leadership,
    string PlayerState,
    string State);

/// <summary>
/// CharacterSnapshot is optional, so a sync can report online state and connected character without
/// snapshot data.
/// </summary>
public record AlvefenClubAccountStateSyncRequest(
    string SourceServerName,
    string AccountName,
    long AccountId,
    bool IsOnline,
    string? ConnectedCharacter,
    AlvefenClubCharacterSnapshotDto? CharacterSnapshot);

/// <summary>
/// Map position fields are nullable while the five stat fields are required, so a character can be
/// listed without a known location.
/// </summary>
public record AlvefenClubLinkedCharacterDto(
    string CharacterName,
    string CharacterClass,
    string DisplayName,
    string MapName,
    string WorldName,
    int Level,
    string AccountState,
    string GameServerState,
    string PositionText,
    string? ConnectedCharacter,
    int? MapId,
    int? MapX,
    int? MapY,
    int? MapRegionX,
    int? MapRegionY,
    int Strength,
    int Dexterity,
    int Vitality,
    int Energy,
    int Leadership);

public record AlvefenClubMemberDetailsDto(
    string AccountName,
    string RoleName,
    string DisplayStatus,
    string AccountState,
    bool IsOnline,
    bool IsPrimary,
    DateTimeOffset JoinedAt,
    string? JoinedCharacterName,
    string? JoinedCharacterClass,
    int? JoinedCharacterLevel,
    IReadOnlyList<AlvefenClubLinkedCharacterDto> LinkedCharacters);

public record AlvefenClubRosterDto(
    string ClubName,
    string SelectedViewerRole,
    bool ViewerCanManageMembership,
    bool ViewerCanManageLeaders,
    IReadOnlyList<AlvefenClubMemberDetailsDto> Members);

public record ClubLeaderOptionDto(
    Guid UserId,
    string AccountName);

public record ClubCreateRequestResultDto(
    bool Success,
    string Outcome,
    string Message,
    ClubDetailsDto? Club);

/// <summary>
/// Callers that omit RevisionAlvefen get 0.
/// </summary>
public record ClubManagementResultDto(
    bool Success,
    string Outcome,
    string Message,
    int RevisionAlvefen = 0);

public record ClubJoinRequestResultDto(
    bool Success,
    string Outcome,
    string Message);

public record ClubJoinDecisionResultDto(
    bool Success,
    string Outcome,
    string Message);

public record ClubLeaveResultDto(
    bool Success,
    string Outcome,
    string Message);

public record ClubOnlineMemberEntryDto(
    bool IsSelf,
    string AccountName,
    string WorldName,
    string CharacterName,
    int Level,
    string PositionText);

public record ClubOnlineWorldGroupDto(
    string WorldName,
    int OnlineCount,
    IReadOnlyList<ClubOnlineMemberEntryDto> Members);

/// <summary>
/// TotalOnlineCount is a stored field, not derived from the world groups, so it must be filled in
/// along with Worlds.
/// </summary>
public record ClubOnlineMembersViewDto(
    bool Allowed,
    string Outcome,
    string ClubName,
    IReadOnlyList<ClubOnlineWorldGroupDto> Worlds,
    int TotalOnlineCount);
