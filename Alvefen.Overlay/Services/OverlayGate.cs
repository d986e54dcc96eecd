namespace Alvefen.Overlay.Services;

/// <summary>
/// Tracks whether the overlay may show, from the player snapshot and the
/// outcome of each player read.
/// </summary>
public sealed class OverlayGate
{
    public const int UnavailableAfterFailures = 3;

    public OverlayGateState State { get; private set; } = OverlayGateState.WaitingForServer;
    public int ConsecutiveFailures { get; private set; }
    public bool HasChecked { get; private set; }

    /// <summary>Returns whether the visible state changed.</summary>
    public bool Update(CurrentPlayerSnapshot snapshot, PlayerReadOutcome read)
    {
        if (read != PlayerReadOutcome.None) HasChecked = true;

        if (read == PlayerReadOutcome.Ok) ConsecutiveFailures = 0;
        else if (read == PlayerReadOutcome.Transient) ConsecutiveFailures++;

        var previous = State;
        State = Next(previous, snapshot, read, ConsecutiveFailures);
        return State != previous;
    }

    /// <summary>Whether the snapshot names an active dino or an online player.</summary>
    public static bool IsOnServer(CurrentPlayerSnapshot s) =>
        s.HasActiveDino || s.IsOnline == true;

    /// <summary>Whether the snapshot confirms no active dino and an offline player.</summary>
    public static bool IsConfirmedOffline(CurrentPlayerSnapshot s) =>
        s.Presence == DinoPresence.NoActiveDino && s.IsOnline == false;

    internal static OverlayGateState Next(
        OverlayGateState current, CurrentPlayerSnapshot s, PlayerReadOutcome read, int failures)
    {
        if (read == PlayerReadOutcome.Rejected) return OverlayGateState.AuthRequired;

        // Anything that names an active dino or an online player is readable.
        if (IsOnServer(s)) return OverlayGateState.Active;

        if (current == OverlayGateState.WaitingForServer)
            return IsConfirmedOffline(s) ? OverlayGateState.WaitingForServer : OverlayGateState.Active;

        if (failures >= UnavailableAfterFailures) return OverlayGateState.ApiUnavailable;

        if (current == OverlayGateState.AuthRequired && read != PlayerReadOutcome.Ok)
            return OverlayGateState.AuthRequired;

        return OverlayGateState.WaitingForServer;
    }

}
