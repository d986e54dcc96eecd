using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Slot garage sur le Hub web : disponibilité des actions Unpack/Swap/Sell
/// et prix de vente minimal éventuel.
/// </summary>
public sealed record HubGarageSlotDto(
    string Id,
    string? Name,
    string Species,
    string? Gender,
    double? Growth,
    double? Health,
    bool? IsPrimeElder,
    int MutationCount,
    IReadOnlyList<string>? MutationNames,
    DateTimeOffset? ParkedAt,
    HubActionAvailability Unpack,
    HubActionAvailability Swap,
    HubActionAvailability? Sell = null,
    long? SellMinPrice = null);

/// <summary>Snapshot du garage pour le Hub web.</summary>
public sealed record HubGarageDto(
    bool ProviderConfigured,
    bool WriteBlocked,
    string? WriteBlockedMessage,
    HubLiveDinoDto? Live,
    HubActionAvailability Pack,
    IReadOnlyList<HubGarageSlotDto> Slots);

/// <summary>
/// Corps du POST action garage.
/// </summary>
public sealed record HubGarageActionRequest(
    ulong GuildId,
    string DiscordUserId,
    string InteractionId,
    string Action,
    string? GarageDinoId,
    long? Price = null);
