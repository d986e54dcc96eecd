/*
 * Bundles an order state update for one guild user with German and English messages.
 */
namespace Alvefen.Contracts;

public sealed record BotShopOrderNotificationDto(
    string GuildId,
    string DiscordUserId,
    Guid OrderId,
    string State,
    string MessageDe,
    string MessageEn,
    ShopOrderSummaryDto Order,
    ShopSellerDisclosureDto Disclosure);
