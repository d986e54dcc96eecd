namespace Alvefen.Contracts;

/// <summary>
/// A server's player-group settings: the configured group size cap (null = platform maximum)
/// within <see cref="MinMembers"/>..<see cref="PlatformMaxMembers"/>, invites, group voice.
/// </summary>
public sealed record CustomerServerGroupSettingsDto(
    int? MaxMembers,
    int MinMembers,
    int PlatformMaxMembers,
    bool InvitesEnabled,
    bool GroupVoiceEnabled,
    bool SameSpeciesVoiceOnly,
    bool VoiceLicensed,
    DateTimeOffset? ChangedAt);
