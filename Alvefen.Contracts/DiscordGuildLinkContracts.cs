/*
 * Request record carrying a guild identifier and a nullable server identifier for a guild link
 * save.
 */
namespace Alvefen.Contracts;

public sealed record SaveDiscordGuildLinkRequest(
    string GuildId,
    Guid? ServerId);
