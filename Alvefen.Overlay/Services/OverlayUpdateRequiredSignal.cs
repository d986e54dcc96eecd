using System;
using System.Net;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Process-wide rendezvous between the overlay's API calls and its update client
/// for one fact: "the server just refused this build" (426 overlay_update_required).
/// Overlay API calls run through a handler that raises this signal; the same event
/// that discovered it forces the update check instead of waiting for a
/// user-initiated one.
///
/// Raises are rate limited by Cooldown: a mandatory build makes many calls fail
/// nearly simultaneously, and one raise per cooldown window is enough.
/// </summary>
public static class OverlayUpdateRequiredSignal
{
    public const string ErrorCode = "overlay_update_required";

    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(2);

    private static readonly object Lock = new();
    /// <summary>
    /// MinValue lets the very first Raise pass the cooldown check.
    /// </summary>
    private static DateTimeOffset _lastRaised = DateTimeOffset.MinValue;

    /// <summary>Fires on UI-independent (threadpool) callers; subscribers marshal onto the Dispatcher.</summary>
    public static event Action? Raised;

    public static bool IsUpdateRequired(HttpStatusCode status) =>
        status == HttpStatusCode.UpgradeRequired;

    /// <returns>true when the cooldown allowed a fresh raise.</returns>
    public static bool Raise(DateTimeOffset now)
    {
        lock (Lock)
        {
            // Example: accepted at 10:00:00, suppressed at 10:01:59, accepted at 10:02:00. A clock
            // stepping backwards gives a negative gap and is suppressed too.
            if (now - _lastRaised < Cooldown)
                return false;
            _lastRaised = now;
        }
        // Invoked outside the lock so a subscriber that calls back into Raise cannot block other
        // callers.
        Raised?.Invoke();
        return true;
    }

    internal static void ResetForTests()
    {
        lock (Lock)
            _lastRaised = DateTimeOffset.MinValue;
    }
}
