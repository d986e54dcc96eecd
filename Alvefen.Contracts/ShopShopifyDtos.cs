using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// One sellable product. Localised names, descriptions and display strings are separate fields for German and English copy.
/// </summary>
public sealed record ShopCatalogItemDto(
    [property: JsonPropertyName("productId")] Guid ProductId,
    [property: JsonPropertyName("nameDe")] string NameDe,
    [property: JsonPropertyName("nameEn")] string NameEn,
    [property: JsonPropertyName("descriptionDe")] string DescriptionDe,
    [property: JsonPropertyName("descriptionEn")] string DescriptionEn,
    [property: JsonPropertyName("imageUrl")] string ImageUrl,
    [property: JsonPropertyName("priceMinor")] long PriceMinor,
    [property: JsonPropertyName("currencyIso")] string CurrencyIso,
    [property: JsonPropertyName("priceDisplayDe")] string PriceDisplayDe,
    [property: JsonPropertyName("priceDisplayEn")] string PriceDisplayEn,
    [property: JsonPropertyName("creditAmount")] long CreditAmount,
    [property: JsonPropertyName("creditDisplayDe")] string CreditDisplayDe,
    [property: JsonPropertyName("creditDisplayEn")] string CreditDisplayEn,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Catalogue payload for the shop. When <see cref="Available"/> is false, <see cref="Code"/> / <see cref="Message"/> tell why.
/// </summary>
/// <param name="Disclosure">Seller disclosure.</param>
/// <param name="Languages">Languages available for this guild.</param>
/// <param name="PaymentMode">Order creation path.</param>
/// <param name="TestMode">True when the shop is in test mode.</param>
public sealed record ShopCatalogDto(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("guildId")] string GuildId,
    [property: JsonPropertyName("serverId")] Guid? ServerId,
    [property: JsonPropertyName("serverName")] string ServerName,
    [property: JsonPropertyName("shopName")] string ShopName,
    [property: JsonPropertyName("accentColor")] string AccentColor,
    [property: JsonPropertyName("currency")] ShopCurrencyLabelDto? Currency,
    [property: JsonPropertyName("products")] IReadOnlyList<ShopCatalogItemDto> Products,
    [property: JsonPropertyName("disclosure")] ShopSellerDisclosureDto? Disclosure,
    [property: JsonPropertyName("languages")] IReadOnlyList<string>? Languages,
    [property: JsonPropertyName("paymentMode")] string? PaymentMode,
    [property: JsonPropertyName("testMode")] bool TestMode);

/// <summary>
/// Checkout request for one product on behalf of a guild member.
/// </summary>
/// <param name="Language">Buyer language. Optional.</param>
public sealed record ShopCheckoutRequestDto(
    [property: JsonPropertyName("guildId")] string GuildId,
    [property: JsonPropertyName("discordUserId")] string DiscordUserId,
    [property: JsonPropertyName("productId")] Guid ProductId,
    [property: JsonPropertyName("interactionId")] string InteractionId,
    [property: JsonPropertyName("language")] string? Language = null);
