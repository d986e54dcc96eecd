using System;
using System.Collections.Generic;

namespace Alvefen.Contracts
{
    /// <summary>A single shop listing projected for the linked user's hub marketplace.</summary>
    /// <param name="ShopDinoId">The shop client's DinoId.</param>
    /// <param name="Species">Decoded species name.</param>
    /// <param name="Gender">Decoded gender.</param>
    /// <param name="Growth">Decoded growth value, null when not decodable.</param>
    /// <param name="IsPrimeElder">Whether the dino is a prime elder.</param>
    /// <param name="MutationCount">Number of mutation markings.</param>
    /// <param name="MutationNames">Mutation names.</param>
    /// <param name="Price">Asking price in shop coin.</param>
    /// <param name="PlayerSold">True when a player (not NPC) offers the dino.</param>
    public sealed record HubListingDto(
        string ShopDinoId,
        string Species,
        string Gender,
        double? Growth,
        bool? IsPrimeElder,
        int MutationCount,
        IReadOnlyList<string> MutationNames,
        double? Price,
        bool? PlayerSold);

    /// <summary>The linked user's hub marketplace view.</summary>
    /// <param name="ProviderConfigured">True when shop credentials are configured.</param>
    /// <param name="Available">True when the resolved shop client is live for this user.</param>
    /// <param name="UnavailableMessage">Why the hub is unavailable, when Available is false.</param>
    /// <param name="Listings">Visible listings for the user.</param>
    public sealed record HubMarketplaceDto(
        bool ProviderConfigured,
        bool Available,
        string UnavailableMessage,
        IReadOnlyList<HubListingDto> Listings);

    /// <summary>A hub-initiated buy request.</summary>
    /// <param name="GuildId">Discord guild scope of the link.</param>
    /// <param name="DiscordUserId">Linked Discord user id.</param>
    /// <param name="InteractionId">Caller trace id.</param>
    /// <param name="ShopDinoId">Listing to purchase.</param>
    public sealed record HubBuyRequest(
        ulong GuildId,
        string DiscordUserId,
        string InteractionId,
        string ShopDinoId);

    /// <summary>The authenticated user's own Discord link state.</summary>
    /// <param name="Linked">Whether the user has an active link.</param>
    /// <param name="DiscordName">Linked Discord username.</param>
    /// <param name="LinkedAt">When linked (null when not linked).</param>
    public sealed record MeDiscordStatusDto(
        bool Linked,
        string DiscordName,
        DateTimeOffset? LinkedAt);

    /// <summary>A freshly minted self-service link code.</summary>
    /// <param name="Code">The link code.</param>
    /// <param name="ExpiresAt">Expiry of the code window.</param>
    public sealed record MeDiscordLinkCodeDto(
        string Code,
        DateTimeOffset ExpiresAt);

    /// <summary>Row contract for the public marketplace post ledger.</summary>
    /// <param name="ShopDinoId">Listing's identity.</param>
    /// <param name="ChannelId">Public channel the post lives in.</param>
    /// <param name="MessageId">The Discord message id.</param>
    /// <param name="State">Post state.</param>
    /// <param name="SnapshotHash">Hash of the last-edited projection.</param>
    /// <param name="ClosedAt">When the post was closed (null while open).</param>
    public sealed record MarketplacePostDto(
        string ShopDinoId,
        ulong ChannelId,
        ulong MessageId,
        string State,
        string SnapshotHash,
        DateTimeOffset? ClosedAt);
}
