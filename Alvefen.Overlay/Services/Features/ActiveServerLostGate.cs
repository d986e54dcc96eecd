namespace Alvefen.Overlay.Services.Features;

// Once-per-streak gate for the ActiveServer-absence reaction: the first
// absence after a confirmed server fires it; repeated absence does not.
// A confirmed server re-opens it for the next streak.
public sealed class ActiveServerLostGate
{
    private readonly object _gate = new();
    /// <summary>
    /// Starts false, so the very first absence fires even if no server was ever confirmed.
    /// </summary>
    private bool _handled;

    // True when this absence is new news — the caller fires the reaction.
    public bool OnNoActiveServer()
    {
        // The lock makes sure that when absences race, exactly one caller gets true.
        lock (_gate)
        {
            if (_handled) return false;
            _handled = true;
            return true;
        }
    }

    // Only a confirmed-server resolution re-opens the gate.
    public void OnServerConfirmed()
    {
        lock (_gate) _handled = false;
    }
}
