using System;

namespace Alvefen.Overlay.Services
{
    /// <summary>
    /// Pure retry/classification rules for the overlay's linking flow (pin
    /// exchange, ping, caught-up detection). No HTTP and no UI: every
    /// decision here is unit-tested directly, and the callers own the mechanics.
    /// </summary>
    public static class OverlayLinkRules
    {
        /// <summary>Total pair-exchange attempts before the CONNECTOR asks the player to retry.</summary>
        public const int StartupAttempts = 3;

        /// <summary>Wait before retry <paramref name="attempt"/> (1-based): 2s, then 4s.</summary>
        public static TimeSpan RetryDelay(int attempt) =>
            TimeSpan.FromSeconds(Math.Min(8, 2 * attempt));

        /// <summary>
        /// Transient = should be retried / must not prove disconnection: network
        /// errors, server/provider trouble, and 5xx / 429 / 408. Everything else
        /// from the API is permanent (bad pin, revoked, reset) - those terminate
        /// after local cleanup. The one permanent exception that looks transient
        /// is handled by the callers directly: a 401/403 on an authenticated
        /// request (overlay_http_401) means THIS overlay's token was rejected,
        /// i.e. revoked/illegitimate - it must terminate, even though http_401
        /// shares the http_4xx family.
        /// </summary>
        public static bool IsTransient(string errorCode) =>
            errorCode is "overlay_network" or "overlay_timeout"
                      or "overlay_invalid_response"
                      or "provider_rate_limited" or "provider_timeout" or "provider_unavailable"
                      or "http_408" or "http_429"
            || (errorCode?.StartsWith("http_5", StringComparison.Ordinal) ?? false);

        /// <summary>
        /// Maps one exchange attempt to the loop's next move. A success never
        /// terminates; a transient failure asks the caller to retry (null);
        /// only a permanent API answer terminates.
        /// </summary>
        public static bool? Decide(string? errorCode, bool? connected) =>
            errorCode is null ? connected == true
            : IsTransient(errorCode) ? null
            : false;
    }
}
