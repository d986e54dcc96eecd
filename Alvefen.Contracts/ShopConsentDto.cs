/*
 * Immutable record holding three nullable consent timestamps and a language string.
 */
namespace Alvefen.Contracts;

public sealed record ShopConsentDto(
    DateTimeOffset? TermsAcceptedAt,
    DateTimeOffset? WithdrawalWaiverAt,
    DateTimeOffset? WithdrawalLossAckAt,
    string Language);
