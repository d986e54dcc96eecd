/*
 * Immutable request bodies for player group actions: creating or updating a group, targeting one
 * player by reference, and switching voice on or off.
 */
namespace Alvefen.Contracts;

public sealed record CreatePlayerGroupRequestDto(
    string Name,
    string? Description);

public sealed record UpdatePlayerGroupRequestDto(
    string Name,
    string? Description,
    bool? MembersCanInvite);

public sealed record PlayerGroupTargetRequestDto(
    string PlayerRef);

public sealed record PlayerGroupVoiceRequestDto(
    bool Enabled);
