using System.IO;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Dino3D;

/// <summary>
/// The species the dino viewer can show: one <see cref="DinoModelEntry"/> per species whose
/// bundled artwork <see cref="DinosaurAssetService"/> resolves (the source
/// <see cref="Dino3DViewerControl"/> loads from). No entry means the caller falls back to the
/// flat picture with colour swatches.
/// </summary>
public static class DinoAssetRegistry
{
    private static readonly DinosaurAssetService Assets = new();
    private static readonly Dictionary<string, DinoModelEntry?> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    public static DinoModelEntry? Find(string species)
    {
        if (string.IsNullOrWhiteSpace(species)) return null;
        lock (Gate)
        {
            if (Entries.TryGetValue(species, out var known)) return known;
            var entry = Assets.Resolve(species) is null
                ? null
                : new DinoModelEntry { Name = species, Folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Dinos") };
            Entries[species] = entry;
            return entry;
        }
    }

    /// <summary>How many pattern textures the entry carries (the preview's pattern fan-out).</summary>
    public static int PatternCount(DinoModelEntry entry) => entry.Patterns.Count;
}
