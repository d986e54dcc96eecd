using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Message handler for overlay<->API clients. A 426 answer is the server telling THIS
/// binary it may not talk at all anymore (see OverlayUpdateRequiredSignal): the handler
/// logs it and raises the signal so the update check runs right here instead of waiting
/// for the next scheduled one. The handler never rewrites the response: callers keep
/// their normal "update_required" path.
/// </summary>
public sealed class OverlayUpdateRequiredHandler : DelegatingHandler
{
    /// <summary>
    /// The inner handler does the actual sending; this one only observes responses.
    /// </summary>
    public OverlayUpdateRequiredHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The response is returned unchanged; raising happens before the caller sees it.
        var response = await base.SendAsync(request, cancellationToken);
        if (OverlayUpdateRequiredSignal.IsUpdateRequired(response.StatusCode))
        {
            // Logged on every 426, even when Raise is inside its cooldown and invokes nothing.
            OverlayRuntimeLog.PlayerAuth("api refused this overlay build: 426 overlay_update_required");
            // Raise runs subscribers synchronously on this thread, so a slow subscriber delays
            // this response.
            OverlayUpdateRequiredSignal.Raise(DateTimeOffset.UtcNow);
        }
        return response;
    }
}
