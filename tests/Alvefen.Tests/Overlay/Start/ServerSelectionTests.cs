using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Tests.Overlay.Api;
using Xunit;

namespace Alvefen.Tests.Overlay.Start;

[Collection(OverlayStaticState.Name)]
public sealed class ServerSelectionTests
{
    private static readonly Guid A = Guid.Parse("00000000-0000-0000-0000-00000000000a");
    private static readonly Guid B = Guid.Parse("00000000-0000-0000-0000-00000000000b");
    private static readonly Guid C = Guid.Parse("00000000-0000-0000-0000-00000000000c");

    private static ServerSummaryDto Server(Guid id, bool usable = true) =>
        new(id, id.ToString()[^1..], usable, usable ? ServerAvailabilityState.Available : ServerAvailabilityState.LicenseExpired);

    private static ServerPresenceDto Presence(Guid id, bool? online) => new(id, online);

    [Fact]
    public void Planner_AutoSelectsOnlyAnUnambiguousServer()
    {
        static (ServerSelectionDecisionKind, Guid?) Decide(ServerSummaryDto[] servers, Guid? preferred, ServerPresenceDto[]? presence = null)
        {
            var d = ServerSelectionPlanner.Decide(servers, preferred, presence);
            return (d.Kind, d.ServerId);
        }

        Assert.Equal((ServerSelectionDecisionKind.NoMembership, null), Decide([], A));
        Assert.Equal((ServerSelectionDecisionKind.AutoSelect, B), Decide([Server(A), Server(B)], B));
        Assert.Equal((ServerSelectionDecisionKind.Unavailable, null), Decide([Server(A, false), Server(B, false)], A));
        Assert.Equal((ServerSelectionDecisionKind.AutoSelect, B), Decide([Server(A, false), Server(B)], A));
        Assert.Equal((ServerSelectionDecisionKind.AutoSelect, C),
            Decide([Server(A), Server(B), Server(C)], null, [Presence(A, false), Presence(B, null), Presence(C, true)]));
        Assert.Equal((ServerSelectionDecisionKind.RequireSelection, null),
            Decide([Server(A), Server(B)], null, [Presence(A, true), Presence(B, true)]));
        Assert.Equal((ServerSelectionDecisionKind.RequireSelection, null), Decide([Server(A), Server(B)], C));

        Assert.Equal([C], ServerSelectionPlanner.UsableAlternatives([Server(A), Server(B, false), Server(C)], A).Select(s => s.ServerId));
    }

    [Fact]
    public void PresenceSwitch_LeavesAnOfflineServerOnlyForTheOneOnlineOther()
    {
        static (PresenceSwitchKind, Guid?, bool) Decide(params ServerPresenceDto[] presence)
        {
            var d = PresenceSwitchDecider.Decide(A, presence);
            return (d.Kind, d.TargetServerId, d.Ambiguous);
        }

        Assert.Equal((PresenceSwitchKind.CurrentServerUnavailable, null, false), Decide(Presence(B, true)));
        Assert.Equal((PresenceSwitchKind.Stay, null, true), Decide(Presence(A, true), Presence(B, true)));
        Assert.Equal((PresenceSwitchKind.Switch, B, false), Decide(Presence(A, false), Presence(B, true), Presence(B, true), Presence(C, null)));
        Assert.Equal((PresenceSwitchKind.Stay, null, true), Decide(Presence(A, null), Presence(B, true), Presence(C, true)));
        Assert.Equal((PresenceSwitchKind.Stay, null, false), Decide(Presence(A, false), Presence(B, false)));
    }

    private sealed record Harness(FakeApi Api, ServerSwitchCoordinator Coordinator, ServerContext Context, List<BootstrapResponseDto> Applied);

    private static Harness Coordinator(Func<HttpRequestMessage, HttpResponseMessage> reply)
    {
        var api = new FakeApi(reply);
        var context = new ServerContext();
        var applied = new List<BootstrapResponseDto>();
        return new Harness(api, new ServerSwitchCoordinator(api.Client(), context, new BrandingContext(), applied.Add), context, applied);
    }

    private static HttpResponseMessage Answer(HttpRequestMessage r, HttpStatusCode select, HttpStatusCode boot) =>
        r.Method == HttpMethod.Post
            ? new HttpResponseMessage(select)
            : FakeApi.Json(boot, ApiClientTests.Bootstrap(B, "Isla B"));

    // The Switched path resets BrandingContext.Logo (a WPF ImageSource), which cannot load on this test host.
    [Fact]
    public async Task Switch_ToTheLoadedServerSendsNothingAndTheBootstrapDrivesTheFeatures()
    {
        var h = Coordinator(r => Answer(r, HttpStatusCode.NoContent, HttpStatusCode.OK));
        try
        {
            var boot = (await h.Api.Client().TryGetBootstrapAsync(CancellationToken.None)).Bootstrap!;
            h.Context.Load(boot);

            Assert.Equal(ServerSwitchResult.AlreadyCurrent, await h.Coordinator.SwitchAsync(B, "presence", CancellationToken.None));

            Assert.Single(h.Api.Requests);
            Assert.Equal(0, h.Coordinator.Generation);
            Assert.True(OverlayFeatureRegistry.Current.Has("garage"));
            Assert.Equal("rev-7", OverlayFeatureRegistry.Current.Revision);
        }
        finally
        {
            OverlayFeatureRegistry.Current.Clear();
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, HttpStatusCode.OK, null, ServerSwitchResult.Rejected, 1)]
    [InlineData(HttpStatusCode.NoContent, HttpStatusCode.Conflict, null, ServerSwitchResult.Failed, 2)]
    [InlineData(HttpStatusCode.NoContent, HttpStatusCode.OK, 5, ServerSwitchResult.Stale, 0)]
    public async Task Switch_StopsWithoutLoadingOnRejectionFailureOrAStaleRequest(
        HttpStatusCode select, HttpStatusCode boot, int? expectedGeneration, ServerSwitchResult expected, int requests)
    {
        var h = Coordinator(r => Answer(r, select, boot));

        Assert.Equal(expected, await h.Coordinator.SwitchAsync(B, "manual", CancellationToken.None, expectedGeneration));

        Assert.Equal(requests, h.Api.Requests.Count);
        Assert.Null(h.Context.Server);
        Assert.Empty(h.Applied);
        Assert.Equal(expected == ServerSwitchResult.Stale ? 0 : 1, h.Coordinator.Generation);
    }

    [Fact]
    public async Task Switch_ASecondSwitchWhileOneRunsIsRefused()
    {
        using var selecting = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var h = Coordinator(r =>
        {
            selecting.Set();
            release.Wait(TimeSpan.FromSeconds(10));
            return new HttpResponseMessage(HttpStatusCode.Forbidden);
        });

        var first = Task.Run(() => h.Coordinator.SwitchAsync(B, "presence", CancellationToken.None));
        Assert.True(selecting.Wait(TimeSpan.FromSeconds(10)));
        var second = await h.Coordinator.SwitchAsync(C, "manual", CancellationToken.None);
        release.Set();

        Assert.Equal(ServerSwitchResult.InProgress, second);
        Assert.Equal(ServerSwitchResult.Rejected, await first);
    }
}
