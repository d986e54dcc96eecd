using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// A dino the caller owns that is currently parked in a Garage slot.
/// </summary>
public sealed record GarageSlotDto(
    string Id,
    string Name,
    string Species,
    string Gender,
    double? Growth,
    double? Health,
    double? Hunger,
    double? Thirst,
    double? Stamina,
    bool? IsPrimeElder,
    int MutationCount,
    DateTimeOffset? ParkedAt,
    // Display names of the dino's mutations. Optional, so senders that omit
    // it leave only MutationCount.
    IReadOnlyList<string>? MutationNames = null);

/// <summary>
/// Response body for <c>GET /api/dinos/garage</c>. <c>ProviderConfigured=false</c>
/// means no usable provider is configured for the player. <c>Capacity</c> carries
/// the slot usage and cap, <c>Rules</c> the server's storage limits; both are optional.
/// </summary>
public sealed record GarageResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<GarageSlotDto> Slots,
    GarageCapacityDto? Capacity = null,
    GarageServerRulesDto? Rules = null);

/// <summary>
/// The player's garage slot usage, mirrored onto <see cref="GarageResponseDto"/>.
/// <c>Source</c> describes where <c>Used</c> and <c>Max</c> came from.
/// </summary>
public sealed record GarageCapacityDto(
    int Used,
    int? Max,
    string Source);
