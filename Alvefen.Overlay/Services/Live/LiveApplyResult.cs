namespace Alvefen.Overlay.Services.Live;

/// <summary>What applying one live snapshot did. Position, vitals, and presence updates are separately observable.</summary>
public readonly record struct LiveApplyResult(
    bool Accepted,
    bool PositionChanged,
    bool VitalsChanged,
    bool PresenceChanged,
    string? Rejection = null)
{
    /// <summary>Rejection reasons — shared here so no caller re-derives the vocabulary.</summary>
    public const string NotConnected = "not_connected";
    public const string NoSnapshot = "no_snapshot";
    public const string OldSequence = "old_seq";
    public const string BadVersion = "bad_version";
    public const string UnknownType = "unknown_type";

    /// <summary>
    /// A rejection reports every change flag as false, so callers never see a partial update
    /// alongside a reason.
    /// </summary>
    public static LiveApplyResult Rejected(string reason) => new(false, false, false, false, reason);
}
