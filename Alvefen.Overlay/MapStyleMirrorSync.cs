/*
 * Tracks, per server, the last mirrored map style signature and when it was recorded; ShouldPush
 * blocks a repeat of the same signature for one hour and otherwise records the new one, and Forget
 * clears the entry.
 */
using System.Collections.Concurrent;

namespace Alvefen.Overlay;

/// <summary>Thread-safe "already sent this exact mirrored style" gate per server.</summary>
internal static class MapStyleMirrorSync
{
    public static readonly TimeSpan Resend = TimeSpan.FromHours(1.0);

    private static readonly ConcurrentDictionary<Guid, (string Signature, DateTimeOffset At)> Last = [];

    public static bool ShouldPush(Guid serverId, string signature, DateTimeOffset now)
    {
        if (Last.TryGetValue(serverId, out var previous) && string.Equals(previous.Signature, signature, StringComparison.Ordinal) && now - previous.At < Resend)
        {
            return false;
        }
        Last[serverId] = (signature, now);
        return true;
    }

    public static void Forget(Guid serverId)
    {
        Last.TryRemove(serverId, out var _);
    }
}
