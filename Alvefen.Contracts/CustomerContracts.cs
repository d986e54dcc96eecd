/*
 * Immutable records carry a customer's setup state: onboarding progress with optional per-server
 * statuses, and a Discord hub's bot access, permissions, roles, missing channels and links.
 * Discord IDs are strings serialized through JsonLosslessSnowflakeConverter.
 */
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Servers defaults to null, so callers can build this record without a server list.
/// </summary>
public sealed record CustomerOnboardingDto(
    bool LicenseUsable,
    int? ServerLimit,
    int ActiveServers,
    bool CanCreateServer,
    int ServersWithVerifiedKey,
    int LinkedDiscordGuilds,
    bool BrandingCustomized,
    bool CanManageServers,
    bool CanManageDiscord,
    bool CanEditBranding,
    IReadOnlyList<CustomerServerStatusDto>? Servers = null);

/// <summary>
/// The property: target places the converter on the generated Id property, which is where
/// System.Text.Json looks for it.
/// </summary>
public sealed record CustomerDiscordRoleDto(
    [property: JsonConverter(typeof(JsonLosslessSnowflakeConverter))] string Id,
    string Name);

/// <summary>
/// Parameters after BotInviteUrl have defaults and may be omitted; BotCanManageNicknames stays null
/// unless set, which is distinct from false.
/// </summary>
public sealed record CustomerDiscordHubDto(
    [property: JsonConverter(typeof(JsonLosslessSnowflakeConverter))] string GuildId,
    bool BotReachable,
    bool BotInGuild,
    bool BuiltIn,
    bool HubActive,
    bool BotCanManageChannels,
    IReadOnlyList<string> MissingChannels,
    IReadOnlyList<CustomerDiscordRoleDto> Roles,
    IReadOnlyList<string> StaffRoleIds,
    string PlayerPanelUrl,
    string BotInviteUrl,
    Guid? ServerId = null,
    bool ServerRequired = false,
    string? HubIssueCode = null,
    string? HubIssueMessage = null,
    bool SyncNicknames = false,
    bool? BotCanManageNicknames = null);
