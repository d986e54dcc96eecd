using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Dino3D;

/// <summary>The colours of a dino's ten skin regions, as hex strings.</summary>
public sealed record SkinPalette(
    string Body,
    string Markings,
    string Flank,
    string Underbelly,
    string Detail,
    string Display,
    string Eyes,
    string Teeth,
    string Mouth,
    string Claws)
{
    private const string Neutral = "#808080";

    /// <summary>The neutral palette: grey regions, the shared defaults for teeth, mouth and claws.</summary>
    public static SkinPalette Default { get; } = new(
        Neutral, Neutral, Neutral, Neutral, Neutral, Neutral, Neutral,
        SkinDefaults.SharedZones["teethColor"],
        SkinDefaults.SharedZones["mouthColor"],
        SkinDefaults.SharedZones["clawsColor"]);

    /// <summary>A palette from region colours keyed by region id (bodyColor, markingsColor, …);
    /// a region without a colour keeps the default.</summary>
    public static SkinPalette FromRegionDictionary(IReadOnlyDictionary<string, string>? regions)
    {
        string Of(string id, string fallback)
        {
            if (regions is null) return fallback;
            if (regions.TryGetValue(id, out var hex) && !string.IsNullOrWhiteSpace(hex)) return hex;
            var match = regions.FirstOrDefault(r => string.Equals(r.Key, id, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(match.Value) ? fallback : match.Value;
        }

        var d = Default;
        return new SkinPalette(
            Of("bodyColor", d.Body),
            Of("markingsColor", d.Markings),
            Of("flankColor", d.Flank),
            Of("underbellyColor", d.Underbelly),
            Of("detailColor", d.Detail),
            Of("maleDisplayColor", d.Display),
            Of("eyesColor", d.Eyes),
            Of("teethColor", d.Teeth),
            Of("mouthColor", d.Mouth),
            Of("clawsColor", d.Claws));
    }
}
