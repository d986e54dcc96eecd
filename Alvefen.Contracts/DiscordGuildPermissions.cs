namespace Alvefen.Contracts;

/// <summary>
/// The bot's own permissions in one guild.
/// </summary>
public sealed record DiscordBotGuildPermissions(
    bool Administrator = false,
    bool ViewChannels = false,
    bool SendMessages = false,
    bool EmbedLinks = false,
    bool AttachFiles = false,
    bool ReadMessageHistory = false,
    bool ManageMessages = false,
    bool ManageChannels = false,
    bool ManageRoles = false,
    bool MentionEveryone = false,
    bool? ManageNicknames = null);
