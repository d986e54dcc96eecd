/*
 * Immutable bundle of minimap layer data: an optional freshwater image, a trail flag with X/Z
 * point segments, and points of interest.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Alvefen.Overlay;

public sealed record MiniMapLayers(
    ImageSource? FreshwaterImage,
    bool ShowTrail,
    IReadOnlyList<IReadOnlyList<(double X, double Z)>> TrailSegments,
    IReadOnlyList<MiniMapPoi> Pois
)
{
    /// <summary>
    /// Shared default with no image, the trail hidden and empty arrays, so its lists are non-null.
    /// </summary>
    public static readonly MiniMapLayers Empty = new(
        FreshwaterImage: null,
        ShowTrail: false,
        TrailSegments: System.Array.Empty<IReadOnlyList<(double, double)>>(),
        Pois: System.Array.Empty<MiniMapPoi>()
    );
}
