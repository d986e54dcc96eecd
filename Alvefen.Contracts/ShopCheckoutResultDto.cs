/*
 * Holds a shop checkout's outcome as an immutable record: status code and message, optional order
 * id, checkout link and expiry, the order summary and seller disclosure, and three trailing
 * defaulted members for duplicate, confirmation flag and confirmation data.
 */
using System;

namespace Alvefen.Contracts;

public sealed record ShopCheckoutResultDto(
    bool Ok,
    string Code,
    string Message,
    Guid? OrderId,
    string? CheckoutUrl,
    DateTimeOffset? ExpiresAt,
    ShopOrderSummaryDto Order,
    ShopSellerDisclosureDto Disclosure,
    bool Duplicate = false,
    bool ConfirmInDiscord = false,
    ShopDiscordConfirmDto? Confirm = null);
