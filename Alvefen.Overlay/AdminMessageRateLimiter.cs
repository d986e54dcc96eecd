using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Overlay;

/// <summary>
/// The admin message-sender's anti-flood. This limits HOW FAST messages go out:
/// at most <see cref="MaxPerWindow"/>s per rolling <see cref="Window"/>, and a minimum
/// <see cref="MinGap"/> between sends. One send at a time.
/// </summary>
public sealed class AdminMessageRateLimiter
{
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    public const int MaxPerWindow = 10;

    private readonly Queue<DateTimeOffset> _sent = new();
    public bool InFlight { get; private set; }

    /// <summary>How long the next push must wait, or <c>null</c> when it may go now.</summary>
    public TimeSpan? WaitBefore(DateTimeOffset now)
    {
        while (_sent.Count > 0 && now - _sent.Peek() >= Window) _sent.Dequeue();
        // A send in progress blocks everything; one second is a retry hint, not a computed wait.
        if (InFlight) return TimeSpan.FromSeconds(1);
        // The gap is checked before the quota. A send 1s ago means waiting 2s.
        if (_sent.Count > 0 && now - _sent.Last() < MinGap) return MinGap - (now - _sent.Last());
        // The pruning above leaves Peek as the oldest send inside the window. If it was 4 min ago,
        // wait 1 min.
        if (_sent.Count >= MaxPerWindow) return Window - (now - _sent.Peek());
        return null;
    }

    /// <summary>Claims the single send slot; the caller must complete with <see cref="End"/>.</summary>
    public bool TryBegin(DateTimeOffset now)
    {
        if (WaitBefore(now) is not null) return false;
        InFlight = true;
        return true;
    }

    /// <summary>Releases the send slot; a successful push counts against the quota.</summary>
    public void End(DateTimeOffset now, bool sent)
    {
        // A failed push frees the slot without using quota.
        InFlight = false;
        if (sent) _sent.Enqueue(now);
    }
}
