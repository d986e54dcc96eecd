namespace Alvefen.Overlay.Map;

/// <summary>Forma de un POI proyectado según su número de puntos.</summary>
public enum ProjectedPoiKind
{
    Point,
    Line,
    Polygon,
}
