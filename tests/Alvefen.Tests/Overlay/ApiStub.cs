using System.Net;
using System.Text;
using Alvefen.Overlay.Services;

namespace Alvefen.Tests.Overlay;

/// <summary>The overlay's API client over a handler that answers each "METHOD /path" with canned JSON.</summary>
sealed class ApiStub : HttpMessageHandler
{
    readonly Dictionary<string, (HttpStatusCode Status, string Json)> _routes = new();
    public List<(string Route, string? Body, string? Auth)> Requests { get; } = new();

    public ApiStub On(string route, string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        _routes[route] = (status, json);
        return this;
    }

    public AlvefenApiClient Client() =>
        new(new HttpClient(this) { BaseAddress = new Uri("http://overlay.test") }, new Session());

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var route = request.Method.Method + " " + request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((route, body, request.Headers.Authorization?.ToString()));
        var (status, json) = _routes.TryGetValue(route, out var answer) ? answer : (HttpStatusCode.NotFound, "");
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    sealed class Session : ISessionStore
    {
        public string? CurrentToken => "token-1";
        public void Load() { }
        public void Save(string token, DateTimeOffset expiresAt) { }
        public void Clear() { }
    }
}
