namespace Alvefen.Overlay.Services.Features;

using System.Net.Http;

// Reads the entitlement revision header off every response and reports it to
// the registry. Observation adopts nothing.
public sealed class EntitlementRevisionHandler : DelegatingHandler
{
    public const string HeaderName = "X-Alvefen-Entitlements";

    private readonly OverlayFeatureRegistry _registry;

    public EntitlementRevisionHandler(OverlayFeatureRegistry registry) : base(new HttpClientHandler()) => _registry = registry;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.Headers.TryGetValues(HeaderName, out var values))
            _registry.Observe(values.FirstOrDefault());
        return response;
    }
}
