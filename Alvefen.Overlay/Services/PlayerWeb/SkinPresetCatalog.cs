/*
 * Builds the skins manager list. Website presets become rows unchanged, and built-in presets are
 * converted to ImportedSkin rows unless a website preset already uses their id. Each row is
 * flagged by whether its species fits the active one, and matching rows are then moved to the
 * front.
 */
using Alvefen.Overlay.Services.SkinCodes;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>
/// Skins manager source: merge the account's website skins with the
/// Overlay's built-in presets and mark whether each row's species is the
/// active dino's. Matching rows are listed first.
/// </summary>
public static class SkinPresetCatalog
{
    public static IReadOnlyList<SkinPresetRow> Merge(
        IReadOnlyList<WebsiteSkinPreset> website,
        IReadOnlyList<Alvefen.Contracts.SkinPresetDto> alvefen,
        string? species)
    {
        // A row with no species, or a call with no active species, counts as a match, so a null
        // species marks every row as matching.
        bool Matches(string? s) => s == null || species == null ||
            string.Equals(s, species, StringComparison.OrdinalIgnoreCase);

        var rows = website.Select(w => new SkinPresetRow(
            w.Id, w.Name, w.Species, SkinPresetSource.Website, w.Skin, Matches(w.Species), null)).ToList();

        // Ids are compared ignoring case, so a website id "AB" hides a built-in preset whose id
        // text is "ab".
        var websiteIds = rows.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in alvefen)
        {
            var id = preset.Id.ToString();
            if (websiteIds.Contains(id)) continue;
            // Colors that fail hex normalization are dropped, and the remaining ones keep their
            // original text rather than the normalized form.
            var colors = (preset.Colors ?? new Dictionary<string, string>())
                .Where(kv => SkinEditorModel.TryNormalizeHex(kv.Value, out _))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            var skin = new ImportedSkin(
                Format: "Alvefen",
                Species: string.IsNullOrWhiteSpace(preset.Species) ? null : preset.Species,
                Female: null,
                Variation: preset.Variation,
                Pattern: preset.Pattern,
                Theme: preset.Theme,
                Colors: colors);
            rows.Add(new SkinPresetRow(id, preset.Name, skin.Species, SkinPresetSource.Overlay, skin,
                Matches(skin.Species), preset));
        }

        // OrderByDescending is stable, so within each group website rows still come before
        // built-in ones, in input order.
        return rows.OrderByDescending(r => r.Matches).ToList();
    }
}
