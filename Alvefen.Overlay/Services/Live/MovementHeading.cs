namespace Alvefen.Overlay.Services.Live;

/// <summary>
/// The live movement COMPASS DIRECTION ("which way am I walking"), derived CLIENT-SIDE from consecutive REAL player
/// positions. Hysteresis lives here so the renderer just draws the value:
///
/// - A position change under <see cref="MinDistanceCm"/> leaves the heading UNCHANGED (rotation, standing animation, position
///   jitter — never a direction change).
/// - A jump over <see cref="TeleportCm"/> is a teleport: no heading is recorded, the anchor just moves.
/// - The heading is held while the position stops and cleared by <see cref="Reset"/>.
/// </summary>
public sealed class MovementHeading
{
    /// <summary>Position change under this (world cm) is not movement (jitter).</summary>
    public const double MinDistanceCm = 150;

    /// <summary>Above this (world cm) the change is a teleport, not movement — no heading is recorded.</summary>
    public const double TeleportCm = 25000;

    private (double WorldX, double WorldY, double MapX, double MapY)? _anchor;

    /// <summary>The compass direction to draw (degrees clockwise from north), or null when there is no honest movement to show.</summary>
    public double? Degrees { get; private set; }

    /// <summary>Forget the anchor and the heading (a respawn must not keep the old walk's arrow).</summary>
    public void Reset()
    {
        _anchor = null;
        Degrees = null;
    }

    /// <summary>Record one live position; returns the (possibly unchanged) compass direction. <paramref name="worldX"/>/<paramref name="worldY"/>
    /// are the world coordinates (cm) used for the distance gates; <paramref name="mapX"/>/<paramref name="mapY"/> the rendered
    /// MAP plane for the SAME point (Y down), used for the bearing.</summary>
    public double? Add(double worldX, double worldY, double mapX, double mapY)
    {
        // The first position only sets the anchor and cannot produce a direction on its own.
        if (_anchor is not { } a) { _anchor = (worldX, worldY, mapX, mapY); return Degrees; }
        var d = Math.Sqrt((worldX - a.WorldX) * (worldX - a.WorldX) + (worldY - a.WorldY) * (worldY - a.WorldY)); // world cm
        // The anchor is not moved here, so slow drift accumulates until it passes 150 cm from the
        // last accepted point.
        if (d < MinDistanceCm) return Degrees;
        if (d <= TeleportCm)
        {
            // bearing on the MAP plane
            var dx = mapX - a.MapX;
            var dy = mapY - a.MapY;
            // A real world move with no map delta keeps the previous heading, because Atan2(0, 0)
            // would wrongly read as north.
            if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
            {
                // Map Y grows downward, so −dy points north. For example, dx = 10, dy = 0 gives
                // 90° (east), and dy = −10 gives 0°.
                var rad = Math.Atan2(dx, -dy); // north = up on the map (Y down)
                var deg = rad * 180d / Math.PI;
                Degrees = deg < 0 ? deg + 360d : deg;
            }
        }
        // After a teleport the anchor moves, but the old heading stays until real movement
        // replaces it.
        _anchor = (worldX, worldY, mapX, mapY); // distance from the LAST observation, not from when a heading was first shown
        return Degrees;
    }
}
