/*
 * Pay-link outcome with status code, message, optional URL and expiry, and the order summary.
 */
using System;

namespace Alvefen.Contracts;

public sealed record ShopPayLinkResultDto(
    bool Ok,
    string Code,
    string Message,
    string? PayUrl,
    DateTimeOffset? ExpiresAt,
    ShopOrderSummaryDto Order);
