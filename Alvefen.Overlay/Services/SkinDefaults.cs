/*
 * Supplies built-in skin defaults per species: a seven-zone colour palette for each species, a
 * pattern count for each species, and teeth, mouth and claw colours shared by every palette.
 * PaletteFor is the only way to read the private palettes. It trims the species name, looks it up
 * ignoring case, and returns a new dictionary that combines that species' zones with the shared
 * zones. Every lookup table uses case-insensitive ordinal keys, so "tyrannosaurus" and
 * "TYRANNOSAURUS" resolve alike. A name can have a pattern count and still have no palette:
 * Baryonyx and Oviraptor are like this, and PaletteFor returns null for them.
 */
namespace Alvefen.Overlay.Services;

public static class SkinDefaults
{
    /// <summary>
    /// PaletteFor merges these zone colours into every palette it returns. Because they are written
    /// last, they override a species entry with the same key in any letter case. No species palette
    /// carries any of these three keys, so in practice they are added, and a palette grows from
    /// seven zones to ten.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SharedZones =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["teethColor"] = "#E8E2D0",
            ["mouthColor"] = "#7A3B3B",
            ["clawsColor"] = "#3A3A3A"
        };

    /// <summary>
    /// Number of patterns per species, ranging from 3 to 6. The indexer throws KeyNotFoundException
    /// for a name that is not listed, so a caller reading a name it did not take from this table
    /// should use TryGetValue.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> PatternCount =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Allosaurus"] = 3, ["Austroraptor"] = 4, ["Baryonyx"] = 5, ["Beipiaosaurus"] = 3,
            ["Carnotaurus"] = 4, ["Ceratosaurus"] = 3, ["Deinosuchus"] = 3, ["Diabloceratops"] = 3,
            ["Dilophosaurus"] = 3, ["Dryosaurus"] = 3, ["Gallimimus"] = 3, ["Herrerasaurus"] = 5,
            ["Hypsilophodon"] = 3, ["Kentrosaurus"] = 3, ["Maiasaura"] = 3, ["Omniraptor"] = 6,
            ["Oviraptor"] = 3, ["Pachycephalosaurus"] = 5, ["Pteranodon"] = 3, ["Stegosaurus"] = 4,
            ["Tenontosaurus"] = 3, ["Triceratops"] = 6, ["Troodon"] = 3, ["Tyrannosaurus"] = 5
        };

    /// <summary>
    /// Base palettes, one per species, each mapping the same seven zone keys to a #RRGGBB string.
    /// The inner dictionaries are case-insensitive as well, and the copy in PaletteFor uses the
    /// same comparer, so keys match the same way after copying. Being private, this table is
    /// reached only through PaletteFor, which hands out copies with the shared zones applied.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Species =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Allosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#F1C588", ["markingsColor"] = "#55514B", ["flankColor"] = "#AA9382", ["underbellyColor"] = "#FFE8C4", ["detailColor"] = "#FFE8C4", ["maleDisplayColor"] = "#B4656E", ["eyesColor"] = "#FFB986" },
            ["Austroraptor"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#D1AF45", ["markingsColor"] = "#2C251C", ["flankColor"] = "#C17126", ["underbellyColor"] = "#4E4E4F", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#354370", ["eyesColor"] = "#688BB9" },
            ["Beipiaosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#A7A697", ["markingsColor"] = "#70707E", ["flankColor"] = "#51515A", ["underbellyColor"] = "#352A2A", ["detailColor"] = "#363636", ["maleDisplayColor"] = "#F2BE55", ["eyesColor"] = "#FFAD90" },
            ["Carnotaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#A77F65", ["markingsColor"] = "#453B33", ["flankColor"] = "#825A50", ["underbellyColor"] = "#AD9788", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#B05338", ["eyesColor"] = "#FFFFFF" },
            ["Ceratosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#E7B289", ["markingsColor"] = "#775640", ["flankColor"] = "#C38F6C", ["underbellyColor"] = "#FFD5AA", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#FF8600", ["eyesColor"] = "#BAD9FF" },
            ["Deinosuchus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#6C5C41", ["markingsColor"] = "#212121", ["flankColor"] = "#3F3F3F", ["underbellyColor"] = "#A09374", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#59342C", ["eyesColor"] = "#FFA100" },
            ["Diabloceratops"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#AD9155", ["markingsColor"] = "#635645", ["flankColor"] = "#8B7953", ["underbellyColor"] = "#C5A78E", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#AD7C42", ["eyesColor"] = "#E16C00" },
            ["Dilophosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#C08F78", ["markingsColor"] = "#684B4B", ["flankColor"] = "#A16C60", ["underbellyColor"] = "#9D8D7C", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#E78D60", ["eyesColor"] = "#FFC16A" },
            ["Dryosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#6C6C2F", ["markingsColor"] = "#242C24", ["flankColor"] = "#434830", ["underbellyColor"] = "#A08265", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#3C526C", ["eyesColor"] = "#FFB986" },
            ["Gallimimus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#D7AC6C", ["markingsColor"] = "#69534F", ["flankColor"] = "#AA8160", ["underbellyColor"] = "#E2C69F", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#557A6A", ["eyesColor"] = "#E8FFC5" },
            ["Herrerasaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#AFC35F", ["markingsColor"] = "#4B5849", ["flankColor"] = "#727F4D", ["underbellyColor"] = "#AAA382", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#945556", ["eyesColor"] = "#FFA100" },
            ["Hypsilophodon"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#D1AF45", ["markingsColor"] = "#2C251C", ["flankColor"] = "#C17126", ["underbellyColor"] = "#4E4E4F", ["detailColor"] = "#D1C9AC", ["maleDisplayColor"] = "#354370", ["eyesColor"] = "#595959" },
            ["Kentrosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#B5955D", ["markingsColor"] = "#2E2A23", ["flankColor"] = "#5D534A", ["underbellyColor"] = "#BBAC97", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#C75C2E", ["eyesColor"] = "#FFEEAA" },
            ["Maiasaura"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#EBB571", ["markingsColor"] = "#5F4B44", ["flankColor"] = "#CA946A", ["underbellyColor"] = "#FECF97", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#AD8364", ["eyesColor"] = "#FFB986" },
            ["Omniraptor"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#896A4A", ["markingsColor"] = "#38312D", ["flankColor"] = "#6C4E41", ["underbellyColor"] = "#AA987F", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#956E3C", ["eyesColor"] = "#FFA100" },
            ["Pachycephalosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#6C645E", ["markingsColor"] = "#2A2A2C", ["flankColor"] = "#454A4D", ["underbellyColor"] = "#807C71", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#7C4538", ["eyesColor"] = "#FFFFFF" },
            ["Pteranodon"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#E1AF5E", ["markingsColor"] = "#35302C", ["flankColor"] = "#6C5F42", ["underbellyColor"] = "#BCB09E", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#AAA288", ["eyesColor"] = "#FFCFB2" },
            ["Stegosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#AA8562", ["markingsColor"] = "#303030", ["flankColor"] = "#595935", ["underbellyColor"] = "#7C6D5B", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#89523F", ["eyesColor"] = "#E16C00" },
            ["Tenontosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#6C5541", ["markingsColor"] = "#382F2F", ["flankColor"] = "#4D3C34", ["underbellyColor"] = "#897358", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#272326", ["eyesColor"] = "#FFAA59" },
            ["Triceratops"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#AB8053", ["markingsColor"] = "#423E38", ["flankColor"] = "#69584C", ["underbellyColor"] = "#BFA87E", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#D86B35", ["eyesColor"] = "#FFFFFF" },
            ["Troodon"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#957B5C", ["markingsColor"] = "#2F2525", ["flankColor"] = "#6C604F", ["underbellyColor"] = "#C4A989", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#3E87BC", ["eyesColor"] = "#FFFFFF" },
            ["Tyrannosaurus"] = new(StringComparer.OrdinalIgnoreCase) { ["bodyColor"] = "#897559", ["markingsColor"] = "#352F2A", ["flankColor"] = "#594A35", ["underbellyColor"] = "#D3B48B", ["detailColor"] = "#000000", ["maleDisplayColor"] = "#6C3729", ["eyesColor"] = "#FFDFCB" }
        };

    /// <summary>
    /// These are constants, so their values are compiled into every referencing assembly, and a
    /// change takes effect only once those callers are rebuilt.
    /// </summary>
    public const int DefaultVariation = 0;
    public const int DefaultPattern = 0;
    public const int DefaultTheme = 0;

    /// <summary>
    /// Returns null for null, empty, whitespace-only or unknown names; otherwise returns a new
    /// ten-key dictionary. Example: " allosaurus " trims to "allosaurus", matches Allosaurus
    /// ignoring case, and yields its seven zones plus teethColor #E8E2D0, mouthColor #7A3B3B and
    /// clawsColor #3A3A3A.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? PaletteFor(string? species)
    {
        // The null-or-whitespace test must come first, because short-circuiting keeps Trim from
        // running on null. Trimming lets padded input still match a species.
        if (string.IsNullOrWhiteSpace(species) || !Species.TryGetValue(species.Trim(), out var palette))
        {
            return null;
        }

        // Copy the species palette so that writing the shared zones never alters the stored table.
        // Each call allocates its own dictionary, so a caller that casts and edits the result
        // affects no other caller.
        var overlay = new Dictionary<string, string>(palette, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, hex) in SharedZones)
        {
            // Indexer assignment adds a missing key or overwrites an existing one, whereas Add
            // would throw on a duplicate.
            overlay[key] = hex;
        }

        return overlay;
    }
}
