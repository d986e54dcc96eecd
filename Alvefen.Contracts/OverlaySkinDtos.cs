namespace Alvefen.Contracts;

using System;
using System.Collections.Generic;

/// <summary>One observed change of the local player's session state.</summary>
public sealed record OverlayMeTransitionDto(
    DateTimeOffset At,
    int Status,
    bool? HasData,
    bool? Online,
    string Fingerprint,
    long CallsSincePrevious,
    double SecondsSincePrevious
);

/// <summary>
/// Skin/color state of the local player's dino. Unknown values are null.
/// </summary>
public sealed record OverlaySkinDto(
    bool? SkinLiveEnabled,
    bool? Allowed,
    string? Reason,
    bool? HasDino,
    string? Species,
    bool? Female,
    bool? SpeciesLocked,
    OverlaySkinCurrentDto? Current = null,
    int PatternCount = 0,
    IReadOnlyList<string>? LockedRegions = null
);

/// <summary>
/// The owned dino's current cosmetics: color slots + variation/pattern/theme.
/// </summary>
public sealed record OverlaySkinCurrentDto(
    // Color slot tag -> current color tag.
    IReadOnlyDictionary<string, string>? Colors,
    int? Variation,
    int? Pattern,
    int? Theme
);

/// <summary>
/// Per-skin palette: the skin's colors per region plus its species'
/// cosmetic maxima (<see cref="PatternMax"/> / <see cref="VariationMax"/>).
/// </summary>
public sealed record SkinPaletteDto(
    string? ShopSkinId,
    string? Species,
    bool AllSpecies,
    // Color slot tag -> color tag.
    IReadOnlyDictionary<string, string>? Colors,
    int? PatternMax,
    int? VariationMax
);
