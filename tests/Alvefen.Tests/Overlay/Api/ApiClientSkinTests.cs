using System.Net;
using System.Text;
using System.Text.Json;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Api;

public class ApiClientSkinTests
{
    static readonly CancellationToken None = CancellationToken.None;

    sealed class Store : ISessionStore
    {
        public string? CurrentToken { get; set; } = "tok-1";
        public void Load() { }
        public void Save(string token, DateTimeOffset expiresAt) => CurrentToken = token;
        public void Clear() => CurrentToken = null;
    }

    sealed record Seen(HttpMethod Method, string Path, string? Auth, string? Body, HttpRequestMessage Request);

    sealed class Server(Func<Seen, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Seen> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            var seen = new Seen(request.Method, request.RequestUri!.PathAndQuery, request.Headers.Authorization?.ToString(), body, request);
            Requests.Add(seen);
            return answer(seen);
        }
    }

    static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    static (AlvefenApiClient Client, Server Server, Store Store) Api(Func<Seen, HttpResponseMessage> answer)
    {
        var server = new Server(answer);
        var store = new Store();
        return (new AlvefenApiClient(new HttpClient(server) { BaseAddress = new Uri("http://api.test/") }, store), server, store);
    }

    [Fact]
    public async Task Skin_shop_is_read_with_the_session_token_and_overlay_headers()
    {
        var (api, server, _) = Api(_ => Json(HttpStatusCode.OK,
            "{\"providerConfigured\":true,\"skins\":[{\"shopSkinId\":\"s1\",\"name\":\"Moss\",\"species\":\"Stegosaurus\",\"allSpecies\":false,\"price\":500,\"selectablePatterns\":3}]}"));

        var result = await api.GetSkinShopAsync(None);

        Assert.True(result.Ok);
        var skin = Assert.Single(result.Value!.Skins);
        Assert.Equal(("s1", "Moss", (double?)500, (int?)3), (skin.ShopSkinId, skin.Name, skin.Price, skin.SelectablePatterns));
        var seen = Assert.Single(server.Requests);
        Assert.Equal((HttpMethod.Get, "/api/v1/me/skin/shop", "Bearer tok-1"), (seen.Method, seen.Path, seen.Auth));
        Assert.Equal(AlvefenApiClient.InstanceId, Assert.Single(seen.Request.Headers.GetValues("X-Alvefen-Overlay-Instance")));
        Assert.True(seen.Request.Headers.Contains(AlvefenApiClient.OverlayVersionHeader));
    }

    [Fact]
    public async Task Buying_apply_and_selling_owned_skins_send_their_ids()
    {
        var (api, server, store) = Api(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        store.CurrentToken = null;

        Assert.True((await api.BuySkinAsync("s1", None)).Ok);
        Assert.True((await api.ApplyOwnedSkinAsync("p 1/x", None)).Ok);
        Assert.True((await api.SellOwnedSkinAsync("p 1/x", None)).Ok);

        Assert.Equal([(HttpMethod.Post, "/api/v1/me/skin/buy"), (HttpMethod.Post, "/api/v1/me/skin/p%201%2Fx/apply"), (HttpMethod.Delete, "/api/v1/me/skin/p%201%2Fx")],
            server.Requests.Select(r => (r.Method, r.Path)));
        Assert.Equal("s1", JsonDocument.Parse(server.Requests[0].Body!).RootElement.GetProperty("shopSkinId").GetString());
        Assert.Null(server.Requests[1].Body);
        Assert.All(server.Requests, r => Assert.Null(r.Auth));
    }

    [Fact]
    public async Task Server_errors_carry_the_servers_code_or_the_status_and_a_bounded_retry()
    {
        var answers = new Queue<HttpResponseMessage>([
            Json(HttpStatusCode.Conflict, "{\"error\":\"insufficient_points\",\"message\":\"Need 20 more\"}"),
            new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>proxy</html>", Encoding.UTF8, "text/html") },
            Json(HttpStatusCode.TooManyRequests, "{\"error\":\"rate_limited\",\"message\":\"\",\"retryAfterSeconds\":999999}"),
        ]);
        var limited = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(29.2));
        answers.Enqueue(limited);
        var (api, _, _) = Api(_ => answers.Dequeue());

        Assert.Equal(new ApiError("insufficient_points", "Need 20 more"), (await api.BuySkinAsync("s1", None)).Error);
        Assert.Equal(new ApiError("http_502", ""), (await api.GetOwnedSkinsAsync(None)).Error);
        Assert.Equal(new ApiError("rate_limited", "", ApiErrorParser.MaxRetryAfterSeconds), (await api.GetSkinPalettesAsync(None)).Error);
        Assert.Equal(new ApiError("http_429", "", 30), (await api.ApplyLiveSkinAsync(new Dictionary<string, string>(), 0, 0, 0, None)).Error);
    }

    [Fact]
    public async Task Transport_failures_become_network_timeout_or_invalid_response_errors()
    {
        var (failing, _, _) = Api(_ => throw new HttpRequestException("refused"));
        Assert.Equal(new ApiError("overlay_network", Loc.T("Ov_Error_Network")), (await failing.GetOverlaySkinAsync(None)).Error);
        Assert.Equal("overlay_network", (await failing.BuySkinAsync("s1", None)).Error!.Code);
        Assert.Equal("overlay_network", (await failing.ApplyLiveSkinAsync(new Dictionary<string, string>(), 0, 0, 0, None)).Error!.Code);

        var (slow, _, _) = Api(_ => throw new TaskCanceledException("timeout"));
        Assert.Equal(new ApiError("overlay_timeout", Loc.T("Ov_Error_Timeout")), (await slow.GetSkinShopAsync(None)).Error);
        Assert.Equal("overlay_timeout", (await slow.SellOwnedSkinAsync("p", None)).Error!.Code);
        Assert.Equal("overlay_timeout", (await slow.ApplyLiveSkinAsync(new Dictionary<string, string>(), 0, 0, 0, None)).Error!.Code);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.GetSkinShopAsync(cancelled.Token));

        var (garbled, _, _) = Api(_ => Json(HttpStatusCode.OK, "{\"skins\": [oops"));
        Assert.Equal(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")), (await garbled.GetSkinShopAsync(None)).Error);
        Assert.Equal("overlay_invalid_response", (await garbled.PrepareSkinApplyAsync(new Dictionary<string, string>(), 1, 2, 3, None)).Error!.Code);
    }

    [Fact]
    public async Task Saved_presets_are_listed_created_and_deleted()
    {
        var id = Guid.NewGuid();
        var preset = $"{{\"id\":\"{id}\",\"name\":\"Moss\",\"species\":\"Stegosaurus\",\"colors\":{{\"bodyColor\":\"#112233\"}},\"applySupported\":true,\"updatedAt\":\"2026-01-01T00:00:00Z\",\"pattern\":2}}";
        var (api, server, _) = Api(seen => seen.Method == HttpMethod.Get
            ? Json(HttpStatusCode.OK, "{\"presets\":[" + preset + "]}")
            : seen.Method == HttpMethod.Post ? Json(HttpStatusCode.Created, preset) : new HttpResponseMessage(HttpStatusCode.NoContent));

        var list = await api.GetSkinPresetsAsync(None);
        Assert.Equal((id, "#112233", (int?)2), (list.Single().Id, list.Single().Colors["bodyColor"], list.Single().Pattern));

        var created = await api.CreateSkinPresetAsync("Moss", "Stegosaurus", new Dictionary<string, string> { ["bodyColor"] = "#112233" },
            None, variation: 1, pattern: 2);
        Assert.Equal(id, created!.Id);
        var body = JsonDocument.Parse(server.Requests[1].Body!).RootElement;
        Assert.Equal(("Moss", "#112233", 1, 2, JsonValueKind.Null),
            (body.GetProperty("name").GetString(), body.GetProperty("colors").GetProperty("bodyColor").GetString(),
             body.GetProperty("variation").GetInt32(), body.GetProperty("pattern").GetInt32(), body.GetProperty("theme").ValueKind));

        Assert.True(await api.DeleteSkinPresetAsync(id, None));
        Assert.Equal((HttpMethod.Delete, $"/api/v1/skin/presets/{id}"), (server.Requests[2].Method, server.Requests[2].Path));

        var (down, _, _) = Api(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        Assert.Empty(await down.GetSkinPresetsAsync(None));
        Assert.Null(await down.CreateSkinPresetAsync("x", "y", new Dictionary<string, string>(), None));
        Assert.False(await down.DeleteSkinPresetAsync(id, None));
    }

    [Fact]
    public async Task Live_skin_is_read_prepared_and_applied()
    {
        var (api, server, _) = Api(seen => seen.Path switch
        {
            "/api/v1/me/overlay/skin" => Json(HttpStatusCode.OK,
                "{\"skinLiveEnabled\":true,\"allowed\":true,\"hasDino\":true,\"species\":\"Stegosaurus\",\"female\":false,\"patternCount\":4,\"current\":{\"colors\":{\"bodyColor\":\"#112233\"},\"variation\":1,\"pattern\":2,\"theme\":0},\"lockedRegions\":[\"eyesColor\"]}"),
            "/api/v1/me/overlay/skin/prepare" => Json(HttpStatusCode.OK, "{\"websiteSlug\":\"alpha\",\"serverId\":\"cabcdefghij12\",\"payload\":{\"colors\":{\"body\":\"#112233\"}}}"),
            "/api/v1/me/overlay/skin/apply" => Json(HttpStatusCode.OK, seen.Body!.Contains("\"theme\":3") ? "null" : "{\"sent\":false,\"readbackMatched\":null,\"transport\":\"web\",\"jobId\":null}"),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });

        var skin = (await api.GetOverlaySkinAsync(None)).Value!;
        Assert.Equal(("Stegosaurus", (bool?)false, 4, (int?)2, "#112233", "eyesColor"),
            (skin.Species, skin.Female, skin.PatternCount, skin.Current!.Pattern, skin.Current.Colors!["bodyColor"], skin.LockedRegions!.Single()));

        var prepared = (await api.PrepareSkinApplyAsync(new Dictionary<string, string> { ["bodyColor"] = "#112233" }, 1, null, 3, None)).Value!;
        Assert.Equal(("alpha", "cabcdefghij12", "{\"colors\":{\"body\":\"#112233\"}}"), (prepared.WebsiteSlug, prepared.ServerId, prepared.Payload.GetRawText()));
        var sent = JsonDocument.Parse(server.Requests[1].Body!).RootElement;
        Assert.Equal((1, JsonValueKind.Null, 3), (sent.GetProperty("variation").GetInt32(), sent.GetProperty("pattern").ValueKind, sent.GetProperty("theme").GetInt32()));

        var refused = await api.ApplyLiveSkinAsync(new Dictionary<string, string> { ["bodyColor"] = "#112233" }, 1, 2, 0, None);
        Assert.Equal((true, false), (refused.Ok, refused.Value!.Sent));
        var noBody = await api.ApplyLiveSkinAsync(new Dictionary<string, string>(), 1, 2, 3, None);
        Assert.Equal((true, "ws-liveskin"), (noBody.Value!.Sent, noBody.Value.Transport));
        Assert.Equal("/api/v1/me/overlay/skin/apply", server.Requests[^1].Path);
    }
}
