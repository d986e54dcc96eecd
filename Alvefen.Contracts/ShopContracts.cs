/*
 * Immutable records carrying a shop's seller profile update, its payment connection state and a
 * PayPal email update request; they hold data only, with no behavior.
 */
namespace Alvefen.Contracts;

public sealed record UpdateShopSellerProfileRequestDto(
    string LegalName,
    string DisplayName,
    string ContactEmail,
    string SupportContact,
    string ImprintUrl,
    string TermsUrl,
    string PrivacyUrl,
    string WithdrawalPolicyDe,
    string WithdrawalPolicyEn,
    string VatNote,
    string Address);


/// <summary>
/// Exposes only whether a client secret exists, never the secret itself; Method defaults to
/// paypal-rest and PayPalEmail to null when omitted.
/// </summary>
public sealed record ShopPaymentConnectionDto(
    bool Configured,
    string Provider,
    string Mode,
    string ClientId,
    bool HasClientSecret,
    string WebhookId,
    string WebhookUrl,
    IReadOnlyList<string> WebhookEvents,
    string PayeeMerchantId,
    string Status,
    DateTimeOffset? LastVerifiedAt,
    string LastError,
    bool LivePaymentsEnabled,
    bool LiveCreditEnabled,
    string Method = "paypal-rest",
    string? PayPalEmail = null);

public sealed record UpdateShopPayPalEmailRequestDto(
    string Mode,
    string PayPalEmail,
    string SellerName);
