/*
 * Record carrying an order status result: success flag, code, optional message and order summary.
 */
namespace Alvefen.Contracts;

public sealed record ShopOrderStatusDto(bool Ok, string Code, string? Message, ShopOrderSummaryDto? Order);
