namespace Alvefen.Overlay.Utils;

/// <summary>
/// Maps ISLE WorldState.Pilot.{X,Y} to the database / mini-map convention.
/// Swap the two components before the axis-origin mirror. Do not use a second Y mirror.
/// Evidence from the Orb Vallis net-mining report (Pilot.X=834, Pilot.Y=-1872)
/// matched the node table only after conventional coordinates (X=-1872, Y=834) were used.
/// </summary>
public static class AldaDexWorldCoords
{
    /// <summary>
    /// Swap ISLE's axes without applying a second Y mirror.
    /// </summary>
    public static (double x, double y) FromCentralOverlay(double aldaDexX, double aldaDexY)
        => (aldaDexY, aldaDexX);
}
