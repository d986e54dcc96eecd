/*
 * Immutable value record linking a guild to a tenant; Languages defaults to null.
 */
namespace Alvefen.Contracts;

public sealed record DiscordGuildLinkDto(
    Guid Id,
    string GuildId,
    Guid TenantId,
    Guid? ServerId,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string>? Languages = null);
