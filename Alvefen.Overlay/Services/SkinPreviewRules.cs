using System;
using System.Collections.Generic;
using System.Linq;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Pure resolution rules shared by the skin editor — no windows, WebView2 or HTTP, so they
/// run headless. Everything here is derived from loaded data.
/// </summary>
public static class SkinPreviewRules
{
    /// <summary>
    /// Why the preview has no palette for a skin (or that it has one for all species), so an
    /// empty dye step can be reported with an actionable message.
    /// </summary>
    public enum Miss
    {
        None,
        NoData,
        NoPalette,
        SpeciesMismatch,
        AllSpecies,
    }

    /// <summary>
    /// The palette a skin's region buttons may draw, plus why there is none. A skin or record
    /// marked for all species is used as is; otherwise the record's species must match the
    /// skin's and it must carry one colour row per region.
    /// </summary>
    public static (SkinPaletteDto? Palette, Miss Miss) PaletteFor(ShopSkinDto skin, SkinPalettesResponseDto? palettes)
    {
        if (palettes is null)
            return (null, Miss.NoData);
        var record = palettes.Shop.FirstOrDefault(p => string.Equals(p.ShopSkinId, skin.ShopSkinId, StringComparison.Ordinal));
        if (record is null)
            return (null, Miss.NoPalette);
        // The cosmetic itself asserts "all species", or its own record does: no specific row is
        // required.
        if (skin.AllSpecies == true || record.AllSpecies)
            return (record, Miss.AllSpecies);
        if (string.IsNullOrWhiteSpace(skin.Species) || !string.Equals(skin.Species.Trim(), record.Species?.Trim(), StringComparison.OrdinalIgnoreCase))
            return (null, Miss.SpeciesMismatch);
        // A malformed row (wrong colour count) cannot be drawn either — same actionable miss
        // as no row at all, not an arbitrary per-region crash.
        if (record.Colors.Count != 10)
            return (null, Miss.NoPalette);
        return (record, Miss.None);
    }

    /// <summary>
    /// How many patterns the dye panel offers: how many the game itself has (pattern DataList
    /// length, or one pattern per species with no DataList), capped by the fan-out the preview
    /// model really carries.
    /// </summary>
    public static int GamePatterns(int? patternMax, int speciesPatternCount) =>
        Math.Min(speciesPatternCount > 0 ? speciesPatternCount : 1, patternMax is > 0 ? patternMax.Value : int.MaxValue);

    /// <summary>The fan-out a preview may carry: the game's count, never more than the model has.</summary>
    public static int PreviewPatterns(int gamePatterns, int modelPatternTextures) =>
        Math.Max(1, Math.Min(gamePatterns, Math.Max(1, modelPatternTextures)));

    /// <summary>
    /// The equipped look's colours across the editable regions plus its pattern (a negative
    /// pattern yields no number). Null when the member has no dinosaur, no current look, no
    /// species, or the look lacks a colour for any region.
    /// </summary>
    public static (string Species, IReadOnlyDictionary<string, string> Colors, int? Pattern)? CurrentLook(OverlaySkinDto? skin)
    {
        if (skin is not { HasDino: true, Current: { } current } || string.IsNullOrWhiteSpace(skin.Species))
            return null;
        if (SkinEditorModel.Regions.Any(r => !current.Colors.ContainsKey(r.Id)))
            return null;
        return (skin.Species.Trim(), current.Colors, current.Pattern is >= 0 ? current.Pattern : null);
    }

    /// <summary>A remembered pattern may belong to a skin with fewer patterns.</summary>
    public static int ClampPattern(int requested, int previewPatterns) => Math.Clamp(requested, 0, Math.Max(0, previewPatterns - 1));
}
