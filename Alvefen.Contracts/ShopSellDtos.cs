/*
 * Buyer order request carrying only a guild id and Discord user id, both strings.
 */
namespace Alvefen.Contracts;

public sealed record ShopBuyerOrderRequestDto(
    string GuildId,
    string DiscordUserId);
