/*
 * Record contracts carry a Discord shop catalog publish request to a bot worker, the result it
 * reports back, and a request to remove a posted message.
 */
namespace Alvefen.Contracts;

/// <summary>Discord-hosted catalog publish (bot worker).</summary>
public sealed record BotShopPublishRequestDto(
    string GuildId,
    string ChannelId,
    string? MessageId,
    Guid ServerId,
    string ShopName,
    string AccentColor,
    string? LogoUrl,
    ShopCurrencyLabelDto Currency,
    IReadOnlyList<ShopCatalogItemDto> Products,
    ShopSellerDisclosureDto Disclosure,
    IReadOnlyList<string> Languages,
    bool TestMode,
    string ContentHash);

public sealed record BotShopPublishResultDto(
    bool Ok,
    string Outcome,
    string? ChannelId,
    string? MessageId,
    string? MissingPermission = null);

/// <summary>
/// Unlike publish, where MessageId may be null, unpublish requires a message id.
/// </summary>
public sealed record BotShopUnpublishRequestDto(string GuildId, string ChannelId, string MessageId);
