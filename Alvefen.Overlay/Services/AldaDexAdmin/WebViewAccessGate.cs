namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.Threading;

/// <summary>
/// Scheduler of the side WebView that serialises navigations against same-origin
/// admin fetches. Fetches run at most MaxConcurrentFetches at once; a navigation
/// runs exclusively, only once every in-flight fetch has drained.
/// </summary>
public sealed class WebViewAccessGate {
    /// <summary>Max parallel page fetches.</summary>
    public const int MaxConcurrentFetches = 2;

    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private readonly SemaphoreSlim _fetchSlots = new(MaxConcurrentFetches, MaxConcurrentFetches);

    /// <summary>Fetches currently in flight. Diagnostics only.</summary>
    public int ActiveFetches => MaxConcurrentFetches - _fetchSlots.CurrentCount;

    /// <summary>A navigation holds the exclusive slot with every fetch slot drained.</summary>
    public bool NavigationInProgress =>
        _exclusive.CurrentCount == 0 && ActiveFetches == MaxConcurrentFetches;

    /// <summary>
    /// Starts a navigation. Waits until no navigation is pending and every in-flight
    /// fetch has drained, then runs exclusively.
    /// </summary>
    public async Task<IDisposable> EnterNavigationAsync(CancellationToken ct = default) {
        // The exclusive slot is taken first, so no new fetch can start while this navigation
        // drains the fetch slots.
        await _exclusive.WaitAsync(ct);
        var acquired = 0;
        try {
            while (acquired < MaxConcurrentFetches) {
                await _fetchSlots.WaitAsync(ct);
                acquired++;
            }
        } catch {
            // On failure or cancellation, only the fetch slots taken so far are returned, then the
            // exclusive slot, so both counts go back to their starting values.
            if (acquired > 0) _fetchSlots.Release(acquired);
            _exclusive.Release();
            throw;
        }

        return new Releaser(() => {
            _fetchSlots.Release(MaxConcurrentFetches);
            _exclusive.Release();
        });
    }

    /// <summary>
    /// Starts a fetch. Waits for a free fetch slot, but only between navigations:
    /// a pending navigation blocks new fetches until it has run.
    /// </summary>
    public async Task<IDisposable> EnterFetchAsync(CancellationToken ct = default) {
        // The exclusive slot is held only while waiting for a fetch slot, so fetches can still run
        // in parallel with each other.
        await _exclusive.WaitAsync(ct);
        try {
            await _fetchSlots.WaitAsync(ct);
        } finally {
            _exclusive.Release();
        }
        return new Releaser(() => _fetchSlots.Release());
    }

    private sealed class Releaser : IDisposable {
        private Action? _release;

        public Releaser(Action release) => _release = release;

        /// <summary>
        /// Exchange makes Dispose run the release at most once, so a second Dispose never
        /// over-releases a semaphore.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
