/*
 * Immutable records for a shop overview, its order counts and a product snapshot; the overview
 * nests the order-count record.
 */
namespace Alvefen.Contracts;

/// <summary>
/// PaymentMethod is the only optional parameter and becomes "paypal-rest" when omitted.
/// </summary>
public sealed record CustomerShopOverviewDto(
    bool CanManage,
    bool SellerProfileComplete,
    IReadOnlyList<string> MissingSellerFields,
    bool PaymentConfigured,
    string PaymentMode,
    string PaymentStatus,
    bool LivePaymentsEnabled,
    bool LiveCreditEnabled,
    IReadOnlyList<ShopCurrencyDto> Currencies,
    int ProductCount,
    int PublishedCount,
    ShopOrderCountsDto Orders,
    int OpenDebts,
    ShopSellerDisclosureDto Disclosure,
    string PaymentMethod = "paypal-rest");

/// <summary>
/// Record equality compares ByState by reference, not by its entries.
/// </summary>
public sealed record ShopOrderCountsDto(int Total, IReadOnlyDictionary<string, int> ByState);

/// <summary>
/// RecipientName is the only optional parameter and is null when omitted.
/// </summary>
public sealed record ShopProductSnapshotDto(
    Guid ProductId,
    string NameDe,
    string NameEn,
    long PriceMinor,
    string CurrencyIso,
    long CreditAmount,
    string CurrencyName,
    string CurrencySymbol,
    string SellerLegalName,
    Guid ServerId,
    string ServerName,
    string? RecipientName = null);
