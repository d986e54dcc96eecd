/*
 * Settable description of one species' model assets. Defaults are empty strings, a detail scale of
 * 12, a model scale of 1, a zeroed three-element position, and null for the optional fields.
 */
namespace Alvefen.Overlay.Dino3D;

public sealed class DinoModelEntry
{
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public string GlbModel { get; set; } = "";
    public string NormalMap { get; set; } = "";

    public Dictionary<string, string> Patterns { get; set; } = new();

    public string RacMap { get; set; } = "";
    public double DetailScale { get; set; } = 12.0;

    public double GlbScale { get; set; } = 1.0;
    public double[] GlbPosition { get; set; } = new double[3];
    public string? JuvenilePattern { get; set; }
    public Dictionary<string, string>? PatternMasks { get; set; }
    public string? MaskMap { get; set; }
    public string? PreviewClip { get; set; }
}
