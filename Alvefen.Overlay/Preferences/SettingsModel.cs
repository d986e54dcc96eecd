/*
 * Plain setting values: PerformanceValues, which compares by value as a record, and WidgetDraft,
 * mutable widget state that Clone copies field by field.
 */
namespace Alvefen.Overlay.Preferences;

public sealed record PerformanceValues(
    string RenderMode,
    int Dino3DFps,
    string Animations,
    bool EconomyRefresh);

public sealed class WidgetDraft
{
    public bool Visible { get; set; }
    public double Opacity { get; set; } = 1.0;
    public double Scale { get; set; } = 1.0;

    public WidgetDraft Clone() => new()
    {
        Visible = Visible,
        Opacity = Opacity,
        Scale = Scale
    };
}
