using Alvefen.Contracts;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay.Map;

/// <summary>
/// POIs de un mapa listos para pintar: la geometría sale de la calibración (cm del mundo),
/// no de los píxeles de la imagen.
/// </summary>
public sealed record ProjectedPoi(
    string Id,
    string Name,
    string Color,
    ProjectedPoiKind Kind,
    IReadOnlyList<(double x, double y)> WorldPoints);

/// <summary>Proyector puro (testable): un punto capturado se lleva a cm del mundo, a través de la calibración
/// cuando cae en la grilla normalizada, o directamente como coordenada del mapa central en otro caso.</summary>
public static class OverlayPoiProjector
{
    private const string DefaultColor = "#34d399";

    public static IReadOnlyList<ProjectedPoi> Project(OverlayMapDto map)
    {
        // Categories with a blank id are left out. Two ids that differ only in case make
        // ToDictionary throw.
        var categories = map.Categories
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .ToDictionary(c => c.Id, c => c, StringComparer.OrdinalIgnoreCase);

        var result = new List<ProjectedPoi>();
        foreach (var poi in map.Pois)
        {
            var points = new List<(double x, double y)>();
            foreach (var p in poi.Points)
            {
                var world = PointCm(map.Calibration, p.X, p.Y);
                if (world is { } w) points.Add(w);
            }
            // A POI whose points all fail to project is dropped entirely, not emitted empty.
            if (points.Count == 0) continue;

            // The shape follows from the surviving point count: 1 is a point, 2 a line, 3 or more
            // a polygon.
            var kind = points.Count == 1 ? ProjectedPoiKind.Point
                     : points.Count == 2 ? ProjectedPoiKind.Line
                     : ProjectedPoiKind.Polygon;

            var color = poi.Color;
            // Color precedence is the POI's own color, then its category's color, then
            // DefaultColor.
            if (string.IsNullOrWhiteSpace(color) && poi.CategoryId is { } cid && categories.TryGetValue(cid, out var cat))
                color = cat.Color;
            if (string.IsNullOrWhiteSpace(color)) color = DefaultColor;

            result.Add(new ProjectedPoi(poi.Id, poi.Name, color, kind, points));
        }
        return result;
    }

    private static (double x, double y)? PointCm(OverlayCalibrationDto? calibration, double x, double y)
    {
        // En la grilla normalizada (|x|,|y| ≤ 1.5) el punto pasa por la calibración de dos puntos;
        // fuera de ese rango el punto ya es coordenada del mapa central.
        if (Math.Abs(x) <= 1.5 &&
            Math.Abs(y) <= 1.5)
        {
            // A normalized point needs a calibration. Without one, or with a degenerate one, the
            // point is dropped.
            if (calibration is null) return null;
            var a = calibration.A;
            var b = calibration.B;
            // Equal U or V on both calibration points would divide by zero.
            if (b.U == a.U || b.V == a.V) return null;
            // This is linear interpolation between the two anchors. For example, with U 0→1 mapped
            // to WorldX 0→1000, x=0.5 gives 500.
            var wx = a.WorldX + (x - a.U) / (b.U - a.U) * (b.WorldX - a.WorldX);
            var wy = a.WorldY + (y - a.V) / (b.V - a.V) * (b.WorldY - a.WorldY);
            return AldaDexWorldCoords.FromCentralOverlay(wx, wy);
        }
        return AldaDexWorldCoords.FromCentralOverlay(x, y);
    }
}
