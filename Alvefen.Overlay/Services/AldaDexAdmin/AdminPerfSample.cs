namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// One admin data-path latency sample: token-cache hit, page fetch, payload parse
/// and kind discovery timings. Steam IDs are deliberately absent.
/// </summary>
public sealed record AdminPerfSample(
    DateTimeOffset At,
    string Route,
    string Kind,
    bool CacheHit,
    long FetchMs,
    long ParseMs,
    long DiscoveryMs,
    long TotalMs) {
    /// <summary>
    /// Booleans are lowercased, so the line reads cacheHit=true instead of cacheHit=True.
    /// </summary>
    public override string ToString() =>
        $"{Route} {Kind} cacheHit={CacheHit.ToString().ToLowerInvariant()} fetch={FetchMs}ms parse={ParseMs}ms discovery={DiscoveryMs}ms total={TotalMs}ms";
}
