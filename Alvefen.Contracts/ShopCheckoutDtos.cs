namespace Alvefen.Contracts;

/// <summary>
/// Bestaetigung des Checkouts zum Warenkorb. Der Kaeufer muss die Bedingungen akzeptieren,
/// vor Erbringung auf das Widerrufsrecht verzichten UND Kenntnis nehmen, dass es bei
/// vollstaendiger Vertragserfuellung erlischt.
/// </summary>
public sealed record ShopCheckoutConfirmRequestDto(
    bool AcceptTerms,
    bool WaiveWithdrawal,
    bool AcknowledgeWithdrawalLoss,
    string Language);

/// <summary>
/// Result of confirming the checkout. ApproveUrl and Order are both nullable, so clients must
/// handle either being absent, unlike Disclosure in the return result.
/// </summary>
public sealed record ShopCheckoutConfirmResultDto(
    bool Ok,
    string Code,
    string Message,
    string? ApproveUrl,
    ShopOrderSummaryDto? Order);

/// <summary>
/// Rueckkehr nach der Zahlungsgenehmigung. Die Bestellung kann fehlen; die Offenlegung des
/// Verkaeufers wird immer geliefert.
/// </summary>
public sealed record ShopCheckoutReturnResultDto(
    bool Ok,
    string Code,
    string Message,
    ShopOrderSummaryDto? Order,
    ShopSellerDisclosureDto Disclosure);
