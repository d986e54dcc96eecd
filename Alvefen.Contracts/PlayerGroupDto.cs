/*
 * Carries server group rules: invite and voice availability, member cap, and same-species voice.
 */
namespace Alvefen.Contracts;

public sealed record PlayerGroupServerRulesDto(
    bool InvitesEnabled,
    bool GroupVoiceAvailable,
    int MaxMembers,
    bool SameSpeciesVoiceOnly);
