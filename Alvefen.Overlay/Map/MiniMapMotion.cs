namespace Alvefen.Overlay.Map;

// Smooths sparse position/yaw samples into an eased glide for the minimap's
// player marker. The widget advances it every frame and feeds it a sample
// whenever telemetry arrives.
public enum MiniMapSampleKind { Ignored, First, Unchanged, Snapped, Interpolating }

/// <summary>
/// Holds an authoritative pose (the last accepted sample) and a displayed pose that eases toward
/// it.
/// </summary>
public sealed class MiniMapMotion
{
    // Duration of the eased glide toward a new sample.
    public const double GlideSeconds = 0.12;

    // A gap between samples beyond this snaps instead of gliding.
    public const double ResumeGapSeconds = 4.0;

    // Assumed cadence until two adjacent publications have been observed.
    public const double DefaultIntervalSeconds = 0.5;

    // Exponential smoothing factor for the observed change interval.
    private const double IntervalSmoothing = 0.3;

    // Thresholds that suppress harmless float jitter.
    private const double PositionEpsilon = 0.001;
    private const double YawEpsilon = 0.01;

    private bool _has;
    private double _fromX, _fromY, _toX, _toY;
    private double _fromYaw, _toYaw;
    private bool _hasYaw;

    /// <summary>
    /// _glideEnd starts at negative infinity, so IsAnimating stays false until a glide begins.
    /// </summary>
    private double _glideStart, _glideEnd = double.NegativeInfinity;
    private double _authX, _authY;
    private double? _authYaw;

    private double? _changeAt;
    private double? _lastSampleAt;

    public bool HasPosition => _has;

    // The settled state the displayed point glides toward.
    public double AuthoritativeX => _authX;
    public double AuthoritativeY => _authY;
    public double? AuthoritativeYaw => _authYaw;

    // The currently rendered pose; equals the authoritative one once settled.
    public double DisplayedX { get; private set; }
    public double DisplayedY { get; private set; }
    public double? DisplayedYaw { get; private set; }

    // Smoothed seconds between observed changes.
    public double ChangeIntervalSeconds { get; private set; } = DefaultIntervalSeconds;

    public double LastSampleAt => _lastSampleAt ?? double.NaN;
    public double LastChangeAt => _changeAt ?? double.NaN;

    // True while a glide is in progress.
    public bool IsAnimating(double now) => _has && now < _glideEnd;

    // How far the displayed pose trails the authoritative sample.
    public double DistanceToAuthoritative => _has
        ? Math.Sqrt(Square(_authX - DisplayedX) + Square(_authY - DisplayedY)) : 0;

    public void Reset()
    {
        _has = _hasYaw = false;
        _authYaw = DisplayedYaw = null;
        _lastSampleAt = _changeAt = null;
        ChangeIntervalSeconds = DefaultIntervalSeconds;
        _glideEnd = double.NegativeInfinity;
    }

    // Classifies one telemetry sample and starts a glide or snap when the
    // position or heading actually changed.
    public MiniMapSampleKind AddSample(double x, double y, double? yaw, double now, double snapDistance)
    {
        // A non-finite position or time is dropped without touching state, while a non-finite yaw
        // only drops the heading.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(now))
        {
            return MiniMapSampleKind.Ignored;
        }

        var heading = MiniMapHud.Heading(yaw);
        if (!_has)
        {
            SnapTo(x, y, heading, now);
            return MiniMapSampleKind.First;
        }

        // Every accepted sample moves _lastSampleAt, including unchanged ones, so the gap only
        // measures silence between samples.
        var gap = now - (_lastSampleAt ?? now);
        _lastSampleAt = now;
        var moved = Math.Abs(x - _authX) > PositionEpsilon || Math.Abs(y - _authY) > PositionEpsilon;
        // bearings wrap (351 -> 5 is a 14-degree turn, not 346).
        var rotated = heading.HasValue != _authYaw.HasValue ||
                      (heading is { } h && _authYaw is { } a && Math.Abs(MiniMapHud.Delta(h, a)) > YawEpsilon);
        if (!moved && !rotated)
        {
            return MiniMapSampleKind.Unchanged;
        }

        // Advancing first means a new glide starts from where the marker is drawn now, not from
        // the old target, so it does not jump mid-glide.
        Advance(now);
        var jump = Math.Sqrt(Square(x - DisplayedX) + Square(y - DisplayedY));
        // A zero, negative or non-finite snapDistance turns off distance snapping; a long gap
        // still snaps.
        if (gap > ResumeGapSeconds || (snapDistance > 0 && double.IsFinite(snapDistance) && jump > snapDistance))
        {
            SnapTo(x, y, heading, now);
            return MiniMapSampleKind.Snapped;
        }

        // _changeAt moves only on real changes, and intervals beyond ResumeGapSeconds are ignored.
        // Example: 0.5 with an observed 1.0 becomes 0.5 + 0.5 * 0.3 = 0.65.
        var observed = _changeAt is { } prior ? now - prior : 0;
        if (observed > 0 && observed <= ResumeGapSeconds)
        {
            ChangeIntervalSeconds += (observed - ChangeIntervalSeconds) * IntervalSmoothing;
        }

        _changeAt = now;
        _authX = x;
        _authY = y;
        _authYaw = heading;

        _fromX = DisplayedX;
        _fromY = DisplayedY;
        (_toX, _toY) = (x, y);
        if (heading is not { } toYaw)
        {
            _hasYaw = false;
        }
        else if (_hasYaw && DisplayedYaw is { } fromYaw)
        {
            _fromYaw = fromYaw;
            // The target is unwrapped to the shorter turn: 350 to 10 gives _toYaw 370, and Advance
            // normalizes it back through Heading.
            _toYaw = fromYaw + MiniMapHud.Delta(toYaw, fromYaw);
        }
        else
        {
            _hasYaw = true;
            // With no earlier displayed yaw, the heading appears at once instead of turning in.
            _toYaw = _fromYaw = toYaw;
        }

        _glideStart = now;
        _glideEnd = now + GlideSeconds;
        // At t = 0 the position stays at the start point, but a dropped heading clears
        // DisplayedYaw right away.
        Advance(now);
        return MiniMapSampleKind.Interpolating;
    }

    // called from the widget's timer and on fresh samples; returns true if the
    // displayed pose moved (so the caller knows to repaint).
    public bool Advance(double now)
    {
        if (!_has)
        {
            return false;
        }

        var span = GlideSeconds;
        // After the glide t stays at 1, so the pose rests on the target and later calls return
        // false.
        var t = Math.Clamp((now - _glideStart) / span, 0, 1);
        // Quadratic ease-out: t = 0.5 gives 0.75 of the way.
        var eased = 1 - ((1 - t) * (1 - t));
        var x = _fromX + ((_toX - _fromX) * eased);
        var y = _fromY + ((_toY - _fromY) * eased);
        double? heading = _hasYaw
            ? MiniMapHud.Heading(_fromYaw + ((_toYaw - _fromYaw) * eased))
            : null;

        var changed = Math.Abs(x - DisplayedX) > 1e-9 ||
                      Math.Abs(y - DisplayedY) > 1e-9 ||
                      heading != DisplayedYaw;
        DisplayedX = x;
        DisplayedY = y;
        DisplayedYaw = heading;
        return changed;
    }

    private void SnapTo(double x, double y, double? heading, double now)
    {
        _has = true;
        _fromX = _toX = DisplayedX = x;
        _fromY = _toY = DisplayedY = y;
        _hasYaw = heading.HasValue;
        // The zero is only a placeholder, ignored while _hasYaw is false.
        _fromYaw = _toYaw = heading ?? 0;
        DisplayedYaw = heading;
        _authX = x;
        _authY = y;
        _authYaw = heading;
        _glideStart = now;
        // With from equal to to, Advance keeps returning the snapped pose whatever t is.
        _glideEnd = double.NegativeInfinity;    // settled immediately
        _lastSampleAt = _changeAt = now;
    }

    private static double Square(double v) => v * v;
}
