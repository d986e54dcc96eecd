/*
 * Gates garage limits mirror pushes per server: ShouldPush returns true and records the signature
 * and time unless the same JSON signature was recorded under 4.5 minutes ago, and Forget drops the
 * entry so the next push goes through.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

internal static class GarageLimitsMirrorSync
{
    public static readonly TimeSpan Resend = TimeSpan.FromMinutes(4.5);

    private static readonly ConcurrentDictionary<Guid, (string Signature, DateTimeOffset At)> Last = [];

    public static string Signature(GarageLimitsMirrorUpdateDto update)
    {
        return JsonSerializer.Serialize(update);
    }

    public static bool ShouldPush(Guid serverId, string signature, DateTimeOffset now)
    {
        if (Last.TryGetValue(serverId, out var previous) && string.Equals(previous.Signature, signature, StringComparison.Ordinal) && now - previous.At < Resend)
        {
            return false;
        }
        // Each allowed push restarts the 4.5-minute window from now.
        Last[serverId] = (signature, now);
        return true;
    }

    public static void Forget(Guid serverId)
    {
        Last.TryRemove(serverId, out var _);
    }
}
