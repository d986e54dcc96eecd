/*
 * Rate-limits pushes of extras mirror updates per server: ShouldPush returns false only when the
 * same signature was recorded for that server less than 30 minutes ago, and otherwise records it
 * with the time and returns true.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Alvefen.Contracts;

namespace Alvefen.Overlay;

internal static class ExtrasMirrorSync
{
    public static readonly TimeSpan Resend = TimeSpan.FromMinutes(30.0);

    private static readonly ConcurrentDictionary<Guid, (string Signature, DateTimeOffset At)> Last = [];

    public static string Signature(ExtrasMirrorUpdateDto update)
    {
        // Any change in a serialized field yields a different signature.
        return JsonSerializer.Serialize(update);
    }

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
