using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Ergebnis der Besetzungsprüfung: bleiben, wechseln oder aktuelle Realität nicht verfügbar.
/// </summary>
public sealed record PresenceSwitchDecision(
    PresenceSwitchKind Kind,
    Guid? TargetServerId,
    bool Ambiguous);

/// <summary>
/// Leitet aus der P2P-Besetzung ab, ob der Client die Realität wechselt. Reine Logik, unit-testbar.
///
/// Ist die aktuelle Realität online, bleibt der Client. Ist sie offline und genau eine
/// andere Realität online, wird gewechselt; bei mehreren bleibt die aktuelle bestehen.
/// </summary>
public static class PresenceSwitchDecider
{
    /// <summary>
    /// Presence entries with a null IsOnline count as offline here, just as they do in the
    /// selection planner.
    /// </summary>
    public static PresenceSwitchDecision Decide(Guid currentServerId, IReadOnlyList<ServerPresenceDto> presence)
    {
        var current = presence.FirstOrDefault(p => p.ServerId == currentServerId);
        // Without an entry for the current reality, nothing else is weighed, even if others are
        // online.
        if (current is null) return new PresenceSwitchDecision(PresenceSwitchKind.CurrentServerUnavailable, null, false);

        // Distinct makes repeated entries for one reality count once, so they cannot make a single
        // candidate look ambiguous.
        var onlineOthers = presence.Where(p => p.IsOnline == true && p.ServerId != currentServerId)
                                   .Select(p => p.ServerId).Distinct().ToList();

        // Staying while others are online is flagged as ambiguous.
        if (current.IsOnline == true)
            return new PresenceSwitchDecision(PresenceSwitchKind.Stay, null, onlineOthers.Count > 0);

        if (onlineOthers.Count == 1)
            return new PresenceSwitchDecision(PresenceSwitchKind.Switch, onlineOthers[0], false);

        // Ambiguous only when several others are online; with none online it is false.
        return new PresenceSwitchDecision(PresenceSwitchKind.Stay, null, onlineOthers.Count > 1);
    }
}
