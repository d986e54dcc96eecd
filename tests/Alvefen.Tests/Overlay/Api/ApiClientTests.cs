using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Api;

[Collection(OverlayStaticState.Name)]
public sealed class ApiClientTests
{
    private static readonly Guid ServerId = Guid.Parse("5f0c6a53-7c4e-4c55-9a34-0d3a3c9b2e11");

    [Fact]
    public async Task ExchangeSession_PostsTheLoginCodeAndReadsTheSession()
    {
        var api = new FakeApi(r => FakeApi.Json(HttpStatusCode.OK,
            """{"sessionToken":"s-9","expiresAt":"2030-01-02T03:04:05+00:00"}"""));

        var session = await api.Client(token: null).ExchangeSessionAsync("code-42", CancellationToken.None);

        Assert.Equal(new SessionExchangeResponseDto("s-9", new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero)), session);
        var seen = Assert.Single(api.Requests);
        Assert.Equal((HttpMethod.Post, "/api/v1/auth/session/exchange"), (seen.Method, seen.PathAndQuery));
        Assert.Contains("\"code\":\"code-42\"", seen.Body);

        var refused = new FakeApi(r => FakeApi.Json(HttpStatusCode.BadRequest, """{"error":"code_invalid","message":""}"""));
        Assert.Null(await refused.Client(null).ExchangeSessionAsync("old", CancellationToken.None));
    }

    [Theory]
    [InlineData("tok-1", "Bearer tok-1")]
    [InlineData(null, null)]
    public async Task Wallet_IsReadWithTheStoredSessionAsBearer(string? token, string? auth)
    {
        var api = new FakeApi(r => FakeApi.Json(HttpStatusCode.OK,
            """{"providerConfigured":true,"balance":1250,"currencyLabel":"Coins"}"""));

        var wallet = await api.Client(token).GetWalletAsync(CancellationToken.None);

        Assert.True(wallet.Ok);
        Assert.Equal((true, 1250L, "Coins"), (wallet.Value!.ProviderConfigured, wallet.Value.Balance!.Value, wallet.Value.CurrencyLabel));
        Assert.Equal(auth, Assert.Single(api.Requests).Auth);
        Assert.Equal("/api/v1/me/wallet", api.Requests[0].PathAndQuery);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "bootstrap", BootstrapFetchStatus.Ok)]
    [InlineData(HttpStatusCode.OK, "null", BootstrapFetchStatus.Failed)]
    [InlineData(HttpStatusCode.Conflict, """{"error":"no_server_selected","message":""}""", BootstrapFetchStatus.NoActiveServer)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", BootstrapFetchStatus.Failed)]
    public async Task Bootstrap_TellsNoActiveServerFromAFailure(HttpStatusCode status, string body, BootstrapFetchStatus expected)
    {
        if (body == "bootstrap") body = Bootstrap(ServerId, "Isla Sur");
        var api = new FakeApi(r => FakeApi.Json(status, body));

        var result = await api.Client().TryGetBootstrapAsync(CancellationToken.None);

        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == BootstrapFetchStatus.Ok, result.Bootstrap is not null);
        if (result.Bootstrap is { } boot)
        {
            Assert.Equal((ServerId, "Isla Sur", "rev-7"), (boot.Server.Id, boot.Server.Name, boot.EntitlementRevision));
            Assert.True(boot.LicenseState.Usable);
            Assert.Equal("garage", Assert.Single(boot.EffectiveFeatures).FeatureKey);
        }
    }

    internal static string Bootstrap(Guid serverId, string name) => $$"""
        {"user":{"id":"{{Guid.NewGuid()}}"},"tenant":{"id":"{{Guid.NewGuid()}}"},
         "server":{"id":"{{serverId}}","name":"{{name}}"},
         "branding":{"name":"Isla","logoUrl":"","accentColor":"#112233","secondaryColor":"#445566"},
         "licenseState":{"usable":true,"isTrial":false,"graceActive":false},
         "effectiveFeatures":[{"featureKey":"garage","mode":1}],
         "entitlementRevision":"rev-7"}
        """;

    [Fact]
    public async Task Garage_ParksAndRestoresAndAnErrorBodyBecomesTheApiError()
    {
        var api = new FakeApi(r => r.RequestUri!.AbsolutePath.EndsWith("/park")
            ? new HttpResponseMessage(HttpStatusCode.OK)
            : FakeApi.Json(HttpStatusCode.TooManyRequests, """
                {"error":"garage_cooldown","message":"Bitte warten","retryAfterSeconds":90,
                 "garage":{"kind":"cooldown","cooldownType":"swap"}}
                """));
        var client = api.Client();

        Assert.True((await client.ParkGarageAsync(CancellationToken.None)).Ok);
        var restore = await client.RestoreGarageAsync("dino 7/b", CancellationToken.None);

        Assert.Equal(["/api/v1/me/garage/park", "/api/v1/me/garage/dino%207%2Fb/restore"], api.Requests.Select(s => s.PathAndQuery));
        Assert.All(api.Requests, s => Assert.Equal(HttpMethod.Post, s.Method));
        var error = restore.Error!;
        Assert.Equal(("garage_cooldown", "Bitte warten", 90), (error.Code, error.Message, error.RetryAfterSeconds!.Value));
        Assert.Equal(("cooldown", "swap"), (error.Garage!.Kind, error.Garage.CooldownType));
    }

    [Fact]
    public async Task Quests_AreReadIntoTheQuestRegionState()
    {
        var api = new FakeApi(r => FakeApi.Json(HttpStatusCode.OK, """
            {"providerConfigured":true,"quests":[{"id":"q1","name":"Grow up","description":"","period":"daily",
             "kind":"reach_growth","goal":{"kind":"reach_growth","target":1,"unit":"growth","growthPct":75},
             "xp":50,"bpXp":0,"rewards":[{"kind":"coins","amount":200}],"progress":0.4,"periodKey":"2026-05-14"}]}
            """));

        var quests = await api.Client().GetQuestsAsync(CancellationToken.None);

        Assert.Equal("/api/v1/me/quests", api.Requests[0].PathAndQuery);
        Assert.Equal(QuestPresentation.ViewState.Ready, QuestPresentation.StateOf(quests.Value, quests.Error));
        var quest = Assert.Single(quests.Value!.Quests);
        Assert.Equal((75d, 200L), (quest.Goal.GrowthPct!.Value, quest.Rewards[0].Amount!.Value));
    }

    [Theory]
    [InlineData("network", "overlay_network", "Ov_Error_Network")]
    [InlineData("timeout", "overlay_timeout", "Ov_Error_Timeout")]
    [InlineData("{", "overlay_invalid_response", "Ov_Error_InvalidResponse")]
    public async Task Read_TurnsTransportFailuresIntoOverlayErrors(string failure, string code, string textKey)
    {
        var api = new FakeApi(r => failure switch
        {
            "network" => throw new HttpRequestException("refused"),
            "timeout" => throw new TaskCanceledException("client timeout"),
            _ => FakeApi.Json(HttpStatusCode.OK, failure),
        });

        var result = await api.Client().GetSupportTicketsAsync(CancellationToken.None);

        Assert.Equal(new ApiError(code, Loc.T(textKey)), result.Error);
    }

    [Fact]
    public async Task ConnectOverlay_ReportsATimeoutAsAFailure()
    {
        var api = new FakeApi(r => throw new TaskCanceledException("client timeout"));

        var result = await api.Client().ConnectOverlayAsync("token", "cookie=1", CancellationToken.None);

        Assert.Equal(new ApiError("overlay_timeout", Loc.T("Ov_Error_Timeout")), result.Error);
    }

    [Fact]
    public async Task Read_RethrowsWhenTheCallerCancelled()
    {
        using var cts = new CancellationTokenSource();
        var api = new FakeApi(r => { cts.Cancel(); throw new TaskCanceledException(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.Client().GetGarageAsync(cts.Token));
    }

    [Fact]
    public async Task Groups_SendTheTargetAndNeedAStateBack()
    {
        const string state = """
            {"version":3,"group":{"groupId":"g1","name":"Pack","description":"","iAmLeader":true,"membersCanInvite":false,
             "iCanInvite":true,"maxMembers":4,"members":[],"pendingInvites":[],"createdAt":"2026-05-01T10:00:00Z"},
             "invites":[],"rules":{"invitesEnabled":true,"groupVoiceAvailable":false,"maxMembers":4,"sameSpeciesVoiceOnly":false}}
            """;
        var replies = new Queue<HttpResponseMessage>([
            FakeApi.Json(HttpStatusCode.OK, state),
            FakeApi.Json(HttpStatusCode.OK, "null"),
            FakeApi.Json(HttpStatusCode.Conflict, """{"error":"group_full","message":"Die Gruppe ist voll."}"""),
        ]);
        var api = new FakeApi(r => replies.Dequeue());
        var client = api.Client();

        var invited = await client.InviteToGroupAsync("p-1", CancellationToken.None);
        var empty = await client.LeaveGroupAsync(CancellationToken.None);
        var full = await client.AcceptGroupInviteAsync("inv 1", CancellationToken.None);

        Assert.Equal((3L, "Pack"), (invited.Value!.Version, invited.Value.Group.Name));
        Assert.Equal("""{"playerRef":"p-1"}""", api.Requests[0].Body);
        Assert.Equal("overlay_invalid_response", empty.Error!.Code);
        Assert.Equal("/api/v1/me/groups/invites/inv%201/accept", api.Requests[2].PathAndQuery);
        Assert.Equal(("group_full", "Die Gruppe ist voll."), (full.Error!.Code, full.Error.Message));
        Assert.True(GroupsPresentation.NeedsReload(full.Error.Code));
    }

    [Fact]
    public async Task Support_CreatesAndRepliesToTickets()
    {
        var api = new FakeApi(r => FakeApi.Json(HttpStatusCode.OK, """{"ok":true,"ticketId":"T/1"}"""));
        var client = api.Client();

        var created = await client.CreateSupportTicketAsync(new PlayerTicketCreateRequest("bug", "Stuck", "Under the map"), CancellationToken.None);
        await client.ReplySupportTicketAsync(created.Value!.TicketId!, "still stuck", CancellationToken.None);

        Assert.Equal(new PlayerTicketActionResultDto(true, "T/1"), created.Value);
        Assert.Equal("/api/v1/me/support/tickets", api.Requests[0].PathAndQuery);
        Assert.Contains("\"subject\":\"Stuck\"", api.Requests[0].Body);
        Assert.Equal("/api/v1/me/support/tickets/T%2F1/reply", api.Requests[1].PathAndQuery);
        Assert.Equal("""{"body":"still stuck"}""", api.Requests[1].Body);
    }

    [Fact]
    public async Task AdminRead_HoldsBackTheSamePathClassAfterA429()
    {
        var api = new FakeApi(r =>
        {
            if (!r.RequestUri!.AbsolutePath.Contains("/players/"))
                return FakeApi.Json(HttpStatusCode.OK, """{"serverName":"Isla"}""");
            var busy = FakeApi.Json(HttpStatusCode.TooManyRequests, """{"error":"provider_rate_limited","message":"slow down"}""");
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMinutes(5));
            return busy;
        });
        var client = api.Client();

        var first = await client.GetAdminGarageAsync("76561198000000001", CancellationToken.None);
        var second = await client.GetAdminGarageAsync("76561198000000002", CancellationToken.None);
        var other = await client.GetAdminServerAsync(CancellationToken.None);

        Assert.Equal(("provider_rate_limited", "slow down", 300), (first.Error!.Code, first.Error.Message, first.Error.RetryAfterSeconds!.Value));
        Assert.Equal(new ApiError("provider_rate_limited", Loc.T("Ov_Error_AdminRateLimited")), second.Error);
        Assert.True(other.Ok);
        Assert.Equal(["/api/v1/admin/overlay/players/76561198000000001/garage", "/api/v1/admin/overlay/server"],
            api.Requests.Select(s => s.PathAndQuery));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "me", SessionCheckKind.Valid)]
    [InlineData(HttpStatusCode.OK, "null", SessionCheckKind.Transient)]
    [InlineData(HttpStatusCode.Unauthorized, "", SessionCheckKind.Rejected)]
    [InlineData(HttpStatusCode.InternalServerError, "", SessionCheckKind.Transient)]
    [InlineData((HttpStatusCode)0, "throw", SessionCheckKind.Transient)]
    public async Task CheckSession_RevokesOnlyOnADefiniteRejection(HttpStatusCode status, string body, SessionCheckKind expected)
    {
        var api = new FakeApi(r => body == "throw"
            ? throw new HttpRequestException("no route")
            : FakeApi.Json(status, body == "me"
                ? $$"""{"userId":"{{Guid.Empty}}","steamId64":"76561198000000001","displayName":"Rex","discordLinked":false}"""
                : body));

        var check = await api.Client().CheckSessionAsync(CancellationToken.None);

        Assert.Equal(expected, check.Kind);
        Assert.Equal(body == "me" ? "Rex" : null, check.Me?.DisplayName);
        Assert.Equal("/api/v1/me", api.Requests[0].PathAndQuery);
    }

    [Theory]
    [InlineData("""{"error":"garage_full","message":"Garage voll (15/15)"}""", null, "garage_full", "Garage voll (15/15)", null)]
    [InlineData("<html>Bad gateway</html>", null, "http_502", "", null)]
    [InlineData("""{"error":"","message":"x"}""", 120, "http_502", "", 120)]
    [InlineData("""{"error":"garage_cooldown","message":"","retryAfterSeconds":999999}""", 5, "garage_cooldown", "", ApiErrorParser.MaxRetryAfterSeconds)]
    public async Task ErrorParser_ReadsTheServerErrorElseTheStatus(string body, int? retryHeader, string code, string message, int? retryAfter)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent(body) };
        if (retryHeader is { } seconds)
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));

        var error = await ApiErrorParser.ReadAsync(response);

        Assert.Equal((code, message, retryAfter), (error.Code, error.Message, error.RetryAfterSeconds));
    }

    [Fact]
    public void ErrorText_GermanShowsTheServerMessageOtherLanguagesTheCodeText()
    {
        var expired = new ApiError("license_expired", "Lizenz seit 3 Tagen abgelaufen");
        var full = new ApiError("garage_full", "Garage voll (15/15)");
        var cooldown = new ApiError("garage_cooldown", "Noch 2 Minuten");
        var before = Loc.Language;
        try
        {
            Loc.SetLanguage("de");
            Assert.Equal(expired.Message, AlvefenErrorText.Describe(expired));
            Assert.Equal(full.Message, AlvefenErrorText.Describe(full));

            Loc.SetLanguage("en");
            Assert.Equal(Loc.T("Ov_Error_LicenseExpired"), AlvefenErrorText.Describe(expired));
            Assert.Equal(Loc.F("Ov_Error_GarageFullCount", "15", "15"), AlvefenErrorText.Describe(full));
            Assert.Equal(Loc.T("Ov_Error_GarageFull"), AlvefenErrorText.Describe(full with { Message = "" }));
            Assert.Equal(cooldown.Message, AlvefenErrorText.Describe(cooldown));
            Assert.Equal(Loc.T("Ov_Error_GarageCooldown"), AlvefenErrorText.Describe(cooldown with { Message = " " }));
            Assert.Equal(Loc.T("Ov_Error_RequestFailed"), AlvefenErrorText.Describe(new ApiError("something_new", "")));
        }
        finally
        {
            Loc.SetLanguage(before);
        }
    }
}
