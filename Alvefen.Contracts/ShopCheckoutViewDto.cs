/*
 * Describes a checkout view: the order, seller disclosure, consent texts in German and English,
 * and whether the order can still be confirmed.
 */
namespace Alvefen.Contracts;

public sealed record ShopConsentTextDto(string Key, string TextDe, string TextEn, bool Required);

public sealed record ShopLegalTextsDto(
    ShopConsentTextDto AcceptTerms,
    ShopConsentTextDto WaiveWithdrawal,
    ShopConsentTextDto AcknowledgeWithdrawalLoss,
    string NoticeDe,
    string NoticeEn);

/// <summary>
/// Order, Disclosure and ExpiresAt are nullable, while Legal texts are always present.
/// </summary>
public sealed record ShopCheckoutViewDto(
    bool Ok,
    string Code,
    string Message,
    ShopOrderSummaryDto? Order,
    ShopSellerDisclosureDto? Disclosure,
    ShopLegalTextsDto Legal,
    bool CanConfirm,
    bool Confirmed,
    DateTimeOffset? ExpiresAt,
    string ShopName,
    string Language);
