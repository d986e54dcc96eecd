using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.Live;

/// <summary>
/// The overlay's live-data foundation — the single place that holds the newest HEALTHY
/// `ServerLiveTelemetrySnapshot` and exposes it with an explicit freshness rule. Live-state readers go through here:
///
/// - the live-position consumer reads <see cref="HasLivePosition"/>;
/// - the live-vitals consumer reads <see cref="HasLiveVitals"/>.
///
/// Freshness is one rule, owned here: the FRAME must be recent (within StaleAfterSeconds of the last healthy frame). A
/// disconnect / a missing snapshot / a stale frame => not live, so consumers fall back instead of showing a blank.
///
/// `Position.X/Y` are world coordinates in centimetres, not normalised to 0..1 and not on the map plane: the marker projects
/// them itself. A null position means the frame carried none — never invent one.
/// </summary>
public sealed class ServerLiveModel
{
    /// <summary>The last accepted frame is older than this => treated as not live. 2 s is a grace window before honestly
    /// reporting live data as gone.</summary>
    public const double StaleAfterSeconds = 2.0;

    private long _lastSeq;
    private bool _connected;

    /// <summary>Presence / spawn. False = the person is not resolved to a character, or offline.</summary>
    public bool Present { get; private set; }
    /// <summary>The live actor location (world centimetres). Null when the frame carried no position — the consumer must then
    /// NOT draw a marker (and cannot drive the heading); never invent one.</summary>
    public LivePositionDto? Position { get; private set; }
    /// <summary>Raw metric, or null when unusable — the consumer resolves it off.</summary>
    public double? Health { get; private set; }
    public double? Stamina { get; private set; }
    public double? Hunger { get; private set; }
    public double? Thirst { get; private set; }
    public double? Growth { get; private set; }
    public string? Species { get; private set; }
    public string? Gender { get; private set; }
    /// <summary>Server time of the newest healthy frame.</summary>
    public DateTimeOffset? LastServerTime { get; private set; }
    /// <summary>At least one healthy snapshot has been applied this connection.</summary>
    public bool HasSnapshot { get; private set; }
    /// <summary>Last accepted frame's local monotonic time (seconds); NaN = none accepted.</summary>
    public double LastFrameAt { get; private set; } = double.NaN;
    /// <summary>The newest locally accepted healthy data time.</summary>
    public double LastDataAt { get; private set; } = double.NaN;

    /// <summary>The single freshness rule: connected, a snapshot applied, and the newest frame within
    /// <see cref="StaleAfterSeconds"/> of <paramref name="now"/>. Everything below derives from this + the field's own rule.</summary>
    public bool IsFresh(double now) =>
        _connected && HasSnapshot && double.IsFinite(LastFrameAt) && now - LastFrameAt <= StaleAfterSeconds;

    /// <summary>Live PLAYER POSITION is trustworthy => a marker may be drawn at it (and the heading driven by it).</summary>
    public bool HasLivePosition(double now) => IsFresh(now) && Present && Position is not null;

    /// <summary>Live VITALS are trustworthy for a fresh singleton. A null metric itself remains null/"--".</summary>
    public bool HasLiveVitals(double now) => IsFresh(now) && Present;

    /// <summary>A new live connection started — reset the seq gate (the server restarts its counter) and the snapshot flag,
    /// so nothing counts as live until the connection's first healthy frame.</summary>
    public void BeginConnection()
    {
        _connected = true;
        _lastSeq = 0;
        HasSnapshot = false;
    }

    /// <summary>The socket dropped — live data stops being in force immediately (the freshness rule would also do this,
    /// but being explicit keeps the reason honest).</summary>
    public void EndConnection()
    {
        _connected = false;
    }

    /// <summary>Why live data is NOT in force right now, as a stable snake_case reason. Null while live (nothing to explain).</summary>
    public string? NotLiveReason(double now)
    {
        if (!_connected) return LiveApplyResult.NotConnected;
        if (!HasSnapshot) return LiveApplyResult.NoSnapshot;
        if (!double.IsFinite(LastFrameAt) || now - LastFrameAt > StaleAfterSeconds) return "stale";
        if (!Present) return "not_spawned";
        if (Position is null) return "no_position";
        return null;
    }

    /// <summary>Applies one server frame. A snapshot replaces the whole state and proves a roster; a delta changes only the
    /// fields it carries (null = unchanged) and needs a snapshot first; a heartbeat only keeps a held roster fresh. Frames
    /// behind the connection's sequence, of another protocol version or of another type are rejected.</summary>
    public LiveApplyResult Apply(LiveFrameDto frame, double now)
    {
        if (!_connected) return LiveApplyResult.Rejected(LiveApplyResult.NotConnected);
        if (frame.V != LiveProtocol.Version) return LiveApplyResult.Rejected(LiveApplyResult.BadVersion);
        var snapshot = frame.Type == LiveProtocol.Snapshot;
        var heartbeat = frame.Type == LiveProtocol.Heartbeat;
        if (!snapshot && !heartbeat && frame.Type != LiveProtocol.Delta) return LiveApplyResult.Rejected(LiveApplyResult.UnknownType);
        if (!snapshot && !HasSnapshot) return LiveApplyResult.Rejected(LiveApplyResult.NoSnapshot);
        // A heartbeat may repeat the newest data frame's sequence; a data frame must move it forward.
        if (heartbeat ? frame.Seq < _lastSeq : frame.Seq <= _lastSeq) return LiveApplyResult.Rejected(LiveApplyResult.OldSequence);
        _lastSeq = frame.Seq;
        LastFrameAt = now;
        if (heartbeat) return new LiveApplyResult(true, false, false, false);

        var d = frame.Data ?? new LivePlayerDataDto();
        var present = snapshot ? d.Present ?? false : d.Present ?? Present;
        var position = snapshot ? d.Position : d.Position ?? Position;
        var health = snapshot ? d.Health : d.Health ?? Health;
        var stamina = snapshot ? d.Stamina : d.Stamina ?? Stamina;
        var hunger = snapshot ? d.Hunger : d.Hunger ?? Hunger;
        var thirst = snapshot ? d.Thirst : d.Thirst ?? Thirst;
        var growth = snapshot ? d.Growth : d.Growth ?? Growth;
        var result = new LiveApplyResult(
            true,
            position != Position,
            health != Health || stamina != Stamina || hunger != Hunger || thirst != Thirst || growth != Growth,
            present != Present);
        Present = present;
        Position = position;
        (Health, Stamina, Hunger, Thirst, Growth) = (health, stamina, hunger, thirst, growth);
        Species = snapshot ? d.Species : d.Species ?? Species;
        Gender = snapshot ? d.Gender : d.Gender ?? Gender;
        if (snapshot) HasSnapshot = true;
        MarkData(frame, now);
        return result;
    }

    /// <summary>Records when healthy data was last accepted and the frame's server time.</summary>
    private void MarkData(LiveFrameDto frame, double now)
    {
        LastDataAt = now;
        LastServerTime = frame.ServerTime;
    }

    /// <summary>The five gauges as percentages, or null when live vitals are not in force. A null gauge = the consumer
    /// resolves that gauge off.</summary>
    public (double? Health, double? Hunger, double? Thirst, double? Stamina, double? Growth)? VitalsPercent(double now)
    {
        if (!HasLiveVitals(now)) return null;
        return (Pct(Health, "health"), Pct(Hunger, "hunger"), Pct(Thirst, "thirst"), Pct(Stamina, "stamina"), Pct(Growth, "growth"));
    }

    internal static double? Pct(double? v, string field) => VitalPercent.Clamp(VitalPercent.OfFraction(v, "live." + field));
}
