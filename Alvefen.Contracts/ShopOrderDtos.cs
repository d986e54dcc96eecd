/*
 * Declares immutable records that carry shop order data: an order's detail with its timeline and
 * consent, action requests and results, debt entries and resolution requests, and currency labels.
 * They hold values only, with no behavior.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record CustomerShopOrderDetailDto(
    CustomerShopOrderDto Order,
    IReadOnlyList<ShopOrderTimelineEntryDto> Timeline,
    ShopConsentDto Consent);

public sealed record ShopOrderActionRequestDto(bool Confirm, string? Note);

public sealed record ShopOrderActionResultDto(
    bool Ok,
    string Code,
    string Message,
    CustomerShopOrderDto? Order);

/// <summary>
/// IdentifiersMasked defaults to false when a caller omits it.
/// </summary>
public sealed record ShopDebtDto(
    Guid Id,
    Guid OrderId,
    string SteamId64,
    string? DiscordUserId,
    long CreditAmount,
    string? Reason,
    string State,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    string? Note,
    bool IdentifiersMasked = false);

public sealed record ResolveShopDebtRequestDto(string Resolution, string? Note);

public sealed record ShopCurrencyLabelDto(string DisplayName, string Symbol);
