/*
 * Request naming guild, Discord user and interaction; Language defaults to null when omitted.
 */
namespace Alvefen.Contracts;

public sealed record ShopDiscordConfirmRequestDto(
    string GuildId,
    string DiscordUserId,
    string InteractionId,
    string? Language = null);
