/*
 * Immutable records holding garage admin data: message recipients, a dino stat edit, permission
 * flags with mutation names, and stored dinos with stats and trait lists.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record MessageRecipient(
    string SteamId,
    string Name,
    bool Online);

public sealed record GarageDinoEdit(
    double? GrowthPercent,
    double? Health,
    double? Hunger,
    double? Thirst)
{
    /// <summary>
    /// True only when all four fields are null; a zero value still counts as set.
    /// </summary>
    public bool IsEmpty => GrowthPercent is null && Health is null && Hunger is null && Thirst is null;
}

public sealed record GarageAdminState(
    bool CanEdit,
    bool CanAdminGarage,
    IReadOnlyList<string> Mutations,
    IReadOnlyList<GarageAdminDino> Dinos);

/// <summary>
/// Any stat may be null; hunger and thirst carry their maxima alongside.
/// </summary>
public sealed record GarageAdminDino(
    string Id,
    string Species,
    string SteamId,
    string Gender,
    double? Growth,
    double? Health,
    double? Hunger,
    double? MaxHunger,
    double? Thirst,
    double? MaxThirst,
    DateTimeOffset? ParkedAt,
    IReadOnlyList<string> Active,
    IReadOnlyList<string> Parent,
    IReadOnlyList<string> ElderA,
    IReadOnlyList<string> ElderB,
    bool IsPrimeElder);
