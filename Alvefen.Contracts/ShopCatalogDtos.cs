/*
 * Immutable record shapes for shop payment connection settings, per-server currency display and
 * products; they carry data only, with record value equality.
 */
namespace Alvefen.Contracts;

public sealed record UpdateShopPaymentConnectionRequestDto(
    string Mode,
    string ClientId,
    string ClientSecret,
    string WebhookId);

public sealed record ShopCurrencyDto(
    Guid ServerId,
    string ServerName,
    string DisplayName,
    string Symbol,
    bool Configured);

public sealed record UpdateShopCurrencyRequestDto(
    string DisplayName,
    string Symbol);

/// <summary>
/// The last two parameters are optional, so callers omitting them get BaseAmount null and
/// BonusPercent 0.
/// </summary>
public sealed record ShopProductDto(
    Guid Id,
    Guid ServerId,
    string NameDe,
    string NameEn,
    string DescriptionDe,
    string DescriptionEn,
    string ImageUrl,
    long PriceMinor,
    string CurrencyIso,
    long CreditAmount,
    int SortOrder,
    bool Enabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long? BaseAmount = null,
    int BonusPercent = 0);
