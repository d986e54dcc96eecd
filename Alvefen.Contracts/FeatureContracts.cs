using System.Collections.Generic;

namespace Alvefen.Contracts;

// ===================== Dino Shop =====================

/// <summary>A dino currently held in the in-game shop.</summary>
public sealed record ShopDinoDto(
    string ShopDinoId,
    string Species,
    string Gender,
    double? Growth,
    bool? IsPrimeElder,
    int MutationCount,
    double? Price,
    bool? PlayerSold,
    IReadOnlyList<string>? MutationNames = null);

/// <summary>Response for listing shop dinos, with whether a shop provider is configured.</summary>
public sealed record DinoShopResponseDto(
    bool ProviderConfigured,
    IReadOnlyList<ShopDinoDto> Dinos);

/// <summary>Player request to buy a shop dino.</summary>
public sealed record BuyDinoRequestDto(string ShopDinoId);

// ===================== Skin Creator — ApplyBuiltSkin =====================

/// <summary>
/// Request to apply a built skin: the named color regions for a species and optional gender.
/// </summary>
public sealed record ApplyBuiltSkinRequestDto(
    string Name,
    string Species,
    string? Gender,
    IReadOnlyDictionary<string, string> Colors);

// ===================== Dino Care Guide =====================

/// <summary>One dinosaur's feeding profile.</summary>
public sealed record DietEntryDto(
    string Species,
    string DietType,
    IReadOnlyList<string> PreferredFoods,
    IReadOnlyList<string> AvoidedFoods);

// ===================== Teleport =====================

/// <summary>One teleport destination, optionally restricted by the player's health/growth.
/// The read-only external shape adds LocationId, Coordinate44 (kept as a string, no information
/// loss), the region fingerprint and the spawn point.</summary>
public sealed record TeleportLocationDto(
    string Id,
    string Name,
    double? Cost = null,
    double? MinHealthPct = null,
    double? MaxGrowthPct = null,
    string? LocationId = null,
    string? Coordinate44 = null,
    string? RegionFingerprint = null,
    AlvefenPoint? Spawn = null);
