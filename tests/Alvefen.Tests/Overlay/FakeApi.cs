using System.Net;
using System.Text;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay;

/// <summary>Every test class that reads or sets static overlay state (Loc.Language, the data roots) runs in this one collection.</summary>
[CollectionDefinition(Name)]
public sealed class OverlayStaticState
{
    public const string Name = "Overlay static state";
}

/// <summary>The API as the client sees it: records each request and answers with the test's reply.</summary>
internal sealed class FakeApi(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public sealed record Seen(HttpMethod Method, string PathAndQuery, string? Body, string? Auth);

    public List<Seen> Requests { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Requests.Add(new Seen(request.Method, request.RequestUri!.PathAndQuery, body, request.Headers.Authorization?.ToString()));
        return reply(request);
    }

    public AlvefenApiClient Client(string? token = "tok-1") =>
        new(new HttpClient(this) { BaseAddress = new Uri("http://api.test") }, new Session(token));

    /// <summary>The session store as the client reads it: only the current token.</summary>
    private sealed class Session(string? token) : ISessionStore
    {
        public string? CurrentToken => token;
        public void Load() { }
        public void Save(string token, DateTimeOffset expiresAt) { }
        public void Clear() { }
    }
}
