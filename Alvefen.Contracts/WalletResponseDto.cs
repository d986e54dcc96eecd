using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Response body for <c>GET /api/wallet</c>. Read-only balance labelled with
/// <see cref="CurrencyLabel"/>. <c>ProviderConfigured=false</c> means no usable
/// provider is configured, so <c>Balance</c> is null.
/// </summary>
public sealed record WalletResponseDto(
    bool ProviderConfigured,
    long? Balance,
    string CurrencyLabel,
    IReadOnlyList<WalletTransactionDto>? Transactions = null);
