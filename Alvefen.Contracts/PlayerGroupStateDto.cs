/*
 * Bundles a group, its invites and the server rules with a Version number.
 */
namespace Alvefen.Contracts;

public sealed record PlayerGroupStateDto(
    long Version,
    PlayerGroupDto Group,
    IReadOnlyList<PlayerGroupInviteDto> Invites,
    PlayerGroupServerRulesDto Rules);
