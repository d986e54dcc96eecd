using Alvefen.Overlay.Services.SkinCodes;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>An Isle Code remembered on this kiosk.</summary>
public sealed record SkinPresetRow(
    string Id,
    string Name,
    string Species,
    SkinPresetSource Source,
    ImportedSkin Skin,
    bool Matches,
    Alvefen.Contracts.SkinPresetDto? AlvefenPreset);
