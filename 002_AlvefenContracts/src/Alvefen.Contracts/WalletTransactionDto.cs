namespace Alvefen.Contracts;

public sealed record WalletTransactionDto(
    double? Amount,
    string? Reason,
    double? BalanceAfter,
    DateTimeOffset? At);
