using System.Net;
using Alvefen.Contracts;
using Alvefen.Overlay.Services.Features;
using Xunit;

namespace Alvefen.Tests.Overlay.Features;

public sealed class FeatureTests
{
    private static readonly DateTimeOffset T0 = new(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);
    private static readonly EffectiveLicenseStateDto Usable = new(true, LicenseStatus.Active, false, false, null);

    private static EffectiveFeatureStateDto Live(string key) => new(key, EffectiveFeatureMode.Live);

    [Fact]
    public void Registry_AnnouncesOnlyRealVisibilityChanges()
    {
        var registry = new OverlayFeatureRegistry();
        var changes = new List<FeatureChange>();
        registry.Changed += changes.Add;

        var first = registry.Apply(Usable, [Live("voice"), Live("map"), new("garage", EffectiveFeatureMode.None), Live("shop"), new("shop", EffectiveFeatureMode.None)], "r1", T0);
        registry.Apply(Usable, [Live("map"), Live("voice")], "r2", T0);
        var unlicensed = registry.Apply(Usable with { Usable = false }, [Live("map"), Live("voice")], "r3", T0);

        Assert.Equal(["map", "voice"], first.Enabled);
        Assert.Empty(first.Disabled);
        Assert.Equal([first, unlicensed], changes);
        Assert.Equal(["map", "voice"], unlicensed.Disabled);
        Assert.False(registry.Has("map"));
        Assert.Equal(("r3", T0), (registry.Revision, registry.ConfirmedAt));
    }

    [Fact]
    public void Registry_DropsEverythingWhenNoConfirmationCameWithinTheGrace()
    {
        var registry = new OverlayFeatureRegistry();
        registry.Apply(Usable, [Live("map")], "r1", T0);

        Assert.False(registry.CheckGrace(T0 + OverlayFeatureRegistry.Grace - TimeSpan.FromSeconds(1)).Any);
        Assert.Equal(["map"], registry.CheckGrace(T0 + OverlayFeatureRegistry.Grace).Disabled);
        Assert.Equal((false, EffectiveFeatureMode.None), (registry.LicenseUsable, registry.Mode("map")));
        Assert.False(registry.CheckGrace(T0 + OverlayFeatureRegistry.Grace * 2).Any);

        Assert.Equal(["map"], registry.Confirm(T0 + OverlayFeatureRegistry.Grace * 2).Enabled);
        Assert.True(registry.Has("map"));
        Assert.Equal(["map"], registry.Clear().Disabled);
        Assert.False(registry.CheckGrace(T0 + OverlayFeatureRegistry.Grace * 9).Any);
        Assert.Null(registry.Revision);
    }

    [Fact]
    public async Task RevisionHeader_ReportsOnlyANewRevision()
    {
        var registry = new OverlayFeatureRegistry();
        registry.Apply(Usable, [], "r1", T0);
        var observed = new List<string>();
        registry.RevisionObserved += observed.Add;
        var revisions = new Queue<string?>(["r1", "r2", " ", null]);
        var api = new FakeApi(r =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            if (revisions.Dequeue() is { } revision)
                response.Headers.TryAddWithoutValidation(EntitlementRevisionHandler.HeaderName, revision);
            return response;
        });
        using var http = new HttpClient(new EntitlementRevisionHandler(registry) { InnerHandler = api });

        for (var i = 0; i < 4; i++)
            await http.GetAsync("http://api.test/api/v1/me/wallet");

        Assert.Equal(["r2"], observed);
    }

    private sealed class Module(string name, List<string> log, params string[] keys) : IOverlayFeatureModule
    {
        public string Name => name;
        public IReadOnlyList<string> FeatureKeys => keys;
        public bool Throws { get; init; }

        public void Activate()
        {
            log.Add("+" + name);
            if (Throws) throw new InvalidOperationException("boom");
        }

        public void Deactivate() => log.Add("-" + name);
    }

    [Fact]
    public void ModuleHost_RunsAModuleWhileAnyOfItsFeaturesIsOn()
    {
        var registry = new OverlayFeatureRegistry();
        var log = new List<string>();
        var errors = new List<string>();
        var host = new FeatureModuleHost(registry,
        [
            new Module("map", log, "map"), new Module("voice", log, "voice", "groups"),
            new Module("bad", log, "shop") { Throws = true },
        ], (name, ex) => errors.Add(name + ":" + ex.Message));

        registry.Apply(Usable, [Live("map"), Live("groups"), Live("shop")], "r1", T0);
        host.Sync();
        host.Sync();
        registry.Apply(Usable, [Live("voice"), Live("shop")], "r2", T0);
        host.Sync();

        Assert.Equal(["+map", "+voice", "+bad", "-map"], log);
        Assert.Equal(["bad:boom"], errors);
        Assert.Equal(["bad", "voice"], host.ActiveModules.Order());

        host.DeactivateAll();
        Assert.Equal(["-voice", "-bad"], log[^2..]);
        Assert.Empty(host.ActiveModules);
    }
}
