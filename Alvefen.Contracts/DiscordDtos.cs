/*
 * Immutable records describing a Discord guild's channels, roles, bot permission checks and sync
 * state, plus a sync result wrapping that guild.
 */
namespace Alvefen.Contracts;

public sealed record CustomerDiscordChannelDto(
    string Id,
    string Name,
    string Type,
    string Category,
    bool BotCanView,
    bool BotCanSend,
    bool BotCanEmbed,
    bool BotCanManageMessages);

public sealed record CustomerDiscordRoleInfoDto(
    string Id,
    string Name,
    int Color,
    bool Managed,
    bool IsBotRole,
    bool Mentionable);

/// <summary>
/// BuiltInProfile defaults to false when omitted; ChannelCount and RoleCount are set independently,
/// not derived from the Channels and Roles lists.
/// </summary>
public sealed record CustomerDiscordGuildInfoDto(
    string GuildId,
    string Name,
    string IconUrl,
    bool Synced,
    bool BotInGuild,
    DateTimeOffset? LastSyncAt,
    int ChannelCount,
    int RoleCount,
    IReadOnlyList<CustomerBotPermissionCheckDto> Checks,
    IReadOnlyList<CustomerDiscordChannelDto> Channels,
    IReadOnlyList<CustomerDiscordRoleInfoDto> Roles,
    string BotInviteUrl,
    bool BuiltInProfile = false);

/// <summary>
/// Guild is non-nullable, so each result carries a guild alongside Ok and Message.
/// </summary>
public sealed record CustomerDiscordSyncResultDto(bool Ok, string Message, CustomerDiscordGuildInfoDto Guild);
