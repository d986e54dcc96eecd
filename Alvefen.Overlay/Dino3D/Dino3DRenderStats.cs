/*
 * Immutable snapshot of renderer counters, flags, frame rate and cached model count.
 */
namespace Alvefen.Overlay.Dino3D;

public sealed record Dino3DRenderStats(
    long RenderedFrames,
    bool Running,
    bool Looping,
    bool HasModel,
    int Fps,
    int CachedModels);
