using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Full collection sync for <see cref="AlvefenInternalRoutes.MarketplaceSync"/>.</summary>
public sealed record MarketplaceSyncDto(
    bool Available,
    string UnavailableMessage,
    IReadOnlyList<HubListingDto> Listings,
    IReadOnlyList<MarketplacePostDto> Posts,
    IReadOnlyList<string> SoldShopDinoIds,
    int RetentionHours,
    DiscordEmbedContent ListingTemplate,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Code = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Message = null);

/// <summary>Body for <see cref="AlvefenInternalRoutes.MarketplacePostRegistered"/>.</summary>
public sealed record MarketplacePostRegisterRequest(
    ulong GuildId,
    string ShopDinoId,
    ulong ChannelId,
    ulong MessageId,
    string SnapshotHash);

/// <summary>Result for <see cref="AlvefenInternalRoutes.MarketplacePostRegistered"/>.</summary>
public sealed record MarketplacePostRegisterResult(
    bool Accepted,
    ulong? ExistingChannelId,
    ulong? ExistingMessageId);

/// <summary>Body for <see cref="AlvefenInternalRoutes.MarketplacePostStateUpdated"/>.</summary>
public sealed record MarketplacePostStateRequest(
    ulong GuildId,
    string ShopDinoId,
    string State,
    string SnapshotHash,
    ulong? ChannelId,
    ulong? MessageId);
