namespace Alvefen.Contracts;

/// <summary>
/// A single ledger row scoped to the caller (e.g. <c>StarterBonus</c>): its kind and signed delta,
/// or amount, reason and the balance after it.
/// </summary>
public sealed record WalletTransactionDto(
    double? Amount,
    string? Reason,
    double? BalanceAfter,
    DateTimeOffset? At,
    string? Kind = null,
    long? Delta = null);
