namespace Alvefen.Contracts;

/// <summary>
/// Uebersicht der Tenants im Plattform-Owner-Shop: die API liefert ausschliesslich
/// Zaehlerstaende und Status auf Tenant-Ebene.
/// </summary>
public sealed record OwnerShopOverviewDto(
    bool LivePaymentsEnabled,
    bool LiveCreditEnabled,
    IReadOnlyList<OwnerShopTenantDto> Tenants);

/// <summary>
/// One overview row per tenant: only counts and status strings, never individual products, orders
/// or debts.
/// </summary>
public sealed record OwnerShopTenantDto(
    Guid TenantId,
    string TenantName,
    bool SellerProfileComplete,
    string PaymentMode,
    string PaymentStatus,
    int Products,
    int Published,
    ShopOrderCountsDto Orders,
    int OpenDebts);
