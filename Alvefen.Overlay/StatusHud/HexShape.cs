namespace Alvefen.Overlay.StatusHud;

/// <summary>Size class of a HUD hexagon; <see cref="StatusHudGeometry.Width"/> gives its width.</summary>
public enum HexSize
{
    Primary,
    Secondary,
    Tertiary,
    Side,
    Nutrient,
}

/// <summary>A side of a vertex-up hexagon; the value is the angle of its outward normal in
/// degrees (screen coordinates, y down).</summary>
public enum HexSide
{
    Right = 0,
    DownRight = 60,
    DownLeft = 120,
    Left = 180,
    UpLeft = 240,
    UpRight = 300,
}
