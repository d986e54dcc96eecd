/*
 * Shared timing values and small rules for admin data requests: when a cached bundle must be
 * reloaded, which error codes count as transient, and how a failed reload keeps earlier data.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminRequestRules
{
    public static readonly TimeSpan SelectionDebounce = TimeSpan.FromMilliseconds(300);

    public static readonly TimeSpan BundleFresh = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan AccessRecheck = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan DefaultRateLimitPause = TimeSpan.FromSeconds(10);

    public static bool NeedsLoad(DateTimeOffset? cachedAt, DateTimeOffset now, bool forceFresh)
        => forceFresh || cachedAt is not { } at || now - at >= BundleFresh;

    /// <summary>
    /// Any code starting with "http_5", such as "http_503", counts as transient; null gives false.
    /// </summary>
    public static bool IsTransient(string code) => code is
        "provider_rate_limited" or "provider_timeout" or "provider_unavailable" or
        "overlay_network" or "overlay_timeout" or "overlay_invalid_response" or
        "http_408" or "http_429" || (code is not null && code.StartsWith("http_5", StringComparison.Ordinal));

    /// <summary>
    /// A failed request keeps the previous value rather than replacing it.
    /// </summary>
    public static T Merge<T>(bool ok, T fresh, T previous) where T : class
        => ok ? fresh : previous;
}
