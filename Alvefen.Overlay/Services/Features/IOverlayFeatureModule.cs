namespace Alvefen.Overlay.Services.Features;

/// <summary>A unit of overlay work that runs while at least one of its <see cref="FeatureKeys"/> is enabled; see <see cref="FeatureModuleHost"/>.</summary>
public interface IOverlayFeatureModule
{
    string Name { get; }
    IReadOnlyList<string> FeatureKeys { get; }
    void Activate();
    void Deactivate();
}
