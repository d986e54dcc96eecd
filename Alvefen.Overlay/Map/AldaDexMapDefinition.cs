/*
 * Converts between engine world coordinates and normalized map coordinates (0 to 1 per axis) for
 * one fixed map export, using a linear calibration through two anchor points. Each axis is
 * interpolated on its own, so world X only drives U and world Y only drives V. The constructor
 * rejects degenerate anchors. Apply can later swap in a live calibration from a DTO; an unusable
 * one leaves the current anchors in place. Positions, headings and map bounds are all derived from
 * whichever anchor pair is current.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Map;

// Verified gateway-v0.21 map. The two engine anchors and the source layers
// come from AldaDex.
public sealed record MapCalibrationAnchor(double WorldX, double WorldY, double U, double V);

public sealed class AldaDexMapDefinition
{
    public const string MapId = "gateway-v0.21";
    public const string AssetBaseUrl = "https://aldadex.eu/maps/gateway-v0.21/";
    public const int SourcePixelWidth = 7800;
    public const int SourcePixelHeight = 7817;

    public static readonly IReadOnlyList<string> SourceLayers = ["base.webp", "water.webp", "land.webp"];

    /// <summary>
    /// The anchor pair used by Current until Apply replaces it.
    /// </summary>
    public static readonly (MapCalibrationAnchor A, MapCalibrationAnchor B) VerifiedReference = (
        new(534057.925, -267245.9, 0.9320964895641363, 0.3053043426801558),
        new(87931.248, -104086.204, 0.5356221651318197, 0.4496109559223209));

    /// <summary>
    /// One shared instance; Apply changes it in place, so every reader of Current sees live
    /// calibrations.
    /// </summary>
    public static AldaDexMapDefinition Current { get; } = new(
        VerifiedReference.A,
        VerifiedReference.B);

    public AldaDexMapDefinition(MapCalibrationAnchor a, MapCalibrationAnchor b)
    {
        if (!IsUsable(a, b))
        {
            throw new ArgumentException("Degenerate calibration.");
        }

        A = a;
        B = b;
    }

    public MapCalibrationAnchor A { get; private set; }
    public MapCalibrationAnchor B { get; private set; }
    public string CalibrationSource { get; private set; } = "verified-default";
    // Fixed engine-image shape for the current export.
    public static double AspectRatio => (double)SourcePixelHeight / SourcePixelWidth;

    /// <summary>
    /// Returns true only when something visible changed; null or unusable input returns false with
    /// state untouched. Identical anchors still return true the first time, because the source
    /// moves from verified-default to aldadex-live.
    /// </summary>
    public bool Apply(OverlayCalibrationDto? calibration)
    {
        if (calibration is null)
        {
            return false;
        }

        var a = new MapCalibrationAnchor(
            calibration.A.WorldX, calibration.A.WorldY, calibration.A.U, calibration.A.V);
        var b = new MapCalibrationAnchor(
            calibration.B.WorldX, calibration.B.WorldY, calibration.B.U, calibration.B.V);
        if (!IsUsable(a, b))
        {
            return false;
        }

        // Record equality compares all four doubles of each anchor by value.
        var changed = a != A || b != B || CalibrationSource != "aldadex-live";
        A = a;
        B = b;
        CalibrationSource = "aldadex-live";
        return changed;
    }

    private static bool IsUsable(MapCalibrationAnchor a, MapCalibrationAnchor b)
    {
        // Anchors must differ on every component, or the interpolations below divide by zero. The
        // finite check is needed because NaN != NaN would otherwise pass the inequality tests.
        return a.WorldX != b.WorldX && a.WorldY != b.WorldY && a.U != b.U && a.V != b.V
            && new[] { a.WorldX, a.WorldY, a.U, a.V, b.WorldX, b.WorldY, b.U, b.V }
               .All(double.IsFinite);
    }

    /// <summary>
    /// Plain two-point interpolation: rawX equal to A.WorldX gives A.U, and rawX equal to B.WorldX
    /// gives B.U. Points outside the anchors are extrapolated, not clamped.
    /// </summary>
    public (double U, double V) RawWorldToNormalized(double rawX, double rawY) =>
        (A.U + (rawX - A.WorldX) / (B.WorldX - A.WorldX) * (B.U - A.U),
         A.V + (rawY - A.WorldY) / (B.WorldY - A.WorldY) * (B.V - A.V));

    /// <summary>
    /// Exact inverse of RawWorldToNormalized over the same anchors.
    /// </summary>
    public (double RawX, double RawY) NormalizedToRawWorld(double u, double v) =>
        (A.WorldX + (u - A.U) / (B.U - A.U) * (B.WorldX - A.WorldX),
         A.WorldY + (v - A.V) / (B.V - A.V) * (B.WorldY - A.WorldY));

    // Maps a yaw through the calibrated pixel scale of both axes and turns it
    // by 90 degrees, giving a screen heading in [0, 360).
    public double ScreenHeadingFromYaw(double yawDegrees)
    {
        var radians = yawDegrees * Math.PI / 180.0;
        // Scales the unit direction by pixels per world unit on each axis, so unequal axis scales
        // or a reversed axis bend the screen angle.
        var x = Math.Cos(radians) * (B.U - A.U) / (B.WorldX - A.WorldX) * SourcePixelWidth;
        var y = Math.Sin(radians) * (B.V - A.V) / (B.WorldY - A.WorldY) * SourcePixelHeight;
        // C# % keeps the dividend's sign; for example, an Atan2 result of -180 plus 90 gives -90,
        // which the next line lifts to 270.
        var angle = (Math.Atan2(y, x) * 180.0 / Math.PI + 90.0) % 360.0;
        return angle < 0 ? angle + 360.0 : angle;
    }

    public (double X, double Y) ProjectToPercent(double referenceX, double referenceY)
    {
        // Reference X/Y are swapped relative to the native world axes, so feed
        // them into the native world axis explicitly.
        var (u, v) = RawWorldToNormalized(referenceY, referenceX);
        return (u * 100.0, v * 100.0);
    }

    /// <summary>
    /// Projects the image corners back into world space. Min/Max handle an anchor pair that maps an
    /// axis in reverse.
    /// </summary>
    public (double MinX, double MaxX, double MinY, double MaxY) WorldBounds()
    {
        var (x0, y0) = NormalizedToRawWorld(0, 0);
        var (x1, y1) = NormalizedToRawWorld(1, 1);
        return (Math.Min(x0, x1), Math.Max(x0, x1), Math.Min(y0, y1), Math.Max(y0, y1));
    }
}
