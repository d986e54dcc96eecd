using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPanel;

public class AdminAccessTests
{
    private static AldaDexServerAccess Access(bool owner = false, string[]? perms = null, string[]? features = null,
        bool platformOwner = false, string server = "srv1") =>
        AldaDexServerAccess.Create(server, owner, false, features ?? [], perms ?? [], platformOwner);

    private const string Sidebar = """
        {"isOwner":true,"platformOwner":false,"servers":[
          {"id":"other","isOwner":false,"perms":[],"features":[]},
          {"id":"srv1","isOwner":false,"canManageAdmins":true,"perms":["players","bans"],"features":["garage","tickets"]}]}
        """;

    [Fact]
    public void Layout_props_grant_the_wanted_servers_own_entry_and_read_the_platform_owner_flag_per_component()
    {
        var (state, access) = AldaDexAccessParser.Parse(Rsc.Page(("AppSidebar", Sidebar)), "srv1");
        var (_, viaShell) = AldaDexAccessParser.Parse(Rsc.Page(("AppShell", Sidebar)), "srv1");

        Assert.Equal(AldaDexAccessState.Granted, state);
        Assert.Equal(("srv1", false, true, true), (access!.ServerId, access.IsOwner, access.CanManageAdmins, access.PlatformOwner));
        Assert.True(access.Permissions.SetEquals(["players", "bans"]));
        Assert.True(access.Features.SetEquals(["garage", "tickets"]));
        Assert.False(viaShell!.PlatformOwner);
        Assert.Equal((AldaDexAccessState.NotMember, null), AldaDexAccessParser.Parse(Rsc.Page(("AppSidebar", Sidebar)), "srv9"));
        Assert.Equal((AldaDexAccessState.Unknown, null), AldaDexAccessParser.Parse(Rsc.Page(("Other", "{}")), "srv1"));
    }

    [Theory]
    [InlineData("""{"servers":{}}""", "srv1")]
    [InlineData("""{"servers":[{"id":"srv1","isOwner":"true","perms":[],"features":[]}]}""", "srv1")]
    [InlineData("""{"servers":[{"id":"srv1","isOwner":false,"perms":["a",1],"features":[]}]}""", "srv1")]
    [InlineData("""{"servers":[{"id":"srv1","isOwner":false,"perms":[]}]}""", "srv1")]
    [InlineData("""{"servers":[]}""", " ")]
    public void Layout_props_with_a_broken_shape_fail_closed(string json, string serverId)
    {
        Assert.Equal((AldaDexAccessState.Invalid, null), AldaDexAccessParser.ParsePropsJson(json, serverId));
    }

    [Fact]
    public void Requirement_lets_a_server_owner_skip_permissions_but_never_features_or_platform_ownership()
    {
        var page = AdminAccessRequirement.Page("garage", "garage", "");
        var anyOf = new AdminAccessRequirement(AnyPermission: ["tickets", "tickets_manage"]);
        var withOwnFeature = new AdminAccessRequirement(Permission: "players", RequiredFeatures: ["stamina_edit"]);
        var platform = new AdminAccessRequirement(PlatformOwnerOnly: true);

        Assert.True(page.Allows(Access(perms: ["garage"], features: ["garage"])));
        Assert.True(page.Allows(Access(owner: true, features: ["garage"])));
        Assert.False(page.Allows(Access(owner: true, perms: ["garage"])));
        Assert.True(anyOf.Allows(Access(perms: ["tickets_manage"])));
        Assert.False(anyOf.Allows(Access(perms: ["players"])));
        Assert.False(withOwnFeature.Allows(Access(perms: ["players"])));
        Assert.False(platform.Allows(Access(owner: true)));
        Assert.True(platform.Allows(Access(platformOwner: true)));
        Assert.False(page.Allows(null!));
    }

    [Fact]
    public void Access_map_gates_pages_and_capabilities_and_leaves_unmapped_ones_to_the_owner()
    {
        var moderator = Access(perms: ["players", "tickets"], features: ["tickets", "garage", "live_mutations"]);

        Assert.True(AdminAccessMap.Allows(moderator, AdminArea.Players));
        Assert.False(AdminAccessMap.Allows(moderator, AdminArea.Garage));
        Assert.False(AdminAccessMap.Allows(moderator, AdminArea.ServerControl));
        Assert.True(AdminAccessMap.Allows(moderator, AdminCapability.SetLiveMutations));
        Assert.False(AdminAccessMap.Allows(moderator, AdminCapability.SetStamina));
        Assert.False(AdminAccessMap.Allows(moderator, AdminCapability.AddTicketAssignee));
        Assert.False(AdminAccessMap.Allows(moderator, AdminCapability.AdjustBalance));
        Assert.True(AdminAccessMap.For(AdminArea.Maintenance).OwnerOnly);
        Assert.All(Enum.GetValues<AdminCapability>().Where(c => !AdminAccessMap.IsMapped(c)),
            c => Assert.True(AdminAccessMap.For(c).OwnerOnly));
    }

    [Fact]
    public void Gate_decision_maps_the_access_state_and_only_allows_a_member_with_some_page()
    {
        var withPage = Access(perms: ["logs"]);

        var allowed = AdminGateDecision.From("srv1", AldaDexAccessState.Granted, withPage);

        Assert.True(allowed.IsAllowed);
        Assert.True(allowed.OpensWindow);
        Assert.Equal("", allowed.Message);
        Assert.Equal(AdminGateOutcome.NoCapability, AdminGateDecision.From("srv1", AldaDexAccessState.Granted, Access()).Outcome);
        Assert.Equal(AdminGateOutcome.Unavailable, AdminGateDecision.From("srv2", AldaDexAccessState.Granted, withPage).Outcome);
        Assert.Equal(AdminGateOutcome.NoAldaDexServer, AdminGateDecision.From(" ", AldaDexAccessState.Granted, withPage).Outcome);
        Assert.Equal(AdminGateOutcome.NotMember, AdminGateDecision.From("srv1", AldaDexAccessState.NotMember, null).Outcome);
        Assert.Equal(AdminGateOutcome.LoginRequired, AdminGateDecision.From("srv1", AldaDexAccessState.SessionMissing, null).Outcome);
        var revoked = AdminGateDecision.From("srv1", AldaDexAccessState.Revoked, null);
        Assert.Equal(AdminGateOutcome.Unavailable, revoked.Outcome);
        Assert.Equal(Loc.T("Admin_Gate_Unavailable"), revoked.Message);
    }

    [Fact]
    public void Platform_owner_mode_opens_the_window_only_over_a_denial_it_accepts()
    {
        var denied = AdminGateDecision.From("srv1", AldaDexAccessState.NotMember, null);
        var allowed = AdminGateDecision.From("srv1", AldaDexAccessState.Granted, Access(perms: ["logs"]));
        var foreign = new AdminGateDecision(AdminGateOutcome.PlatformOwner, null);

        var owner = AdminGateDecision.WithPlatformOwnerFallback(denied, platformOwnerMode: true);

        Assert.Equal(AdminGateOutcome.PlatformOwner, owner.Outcome);
        Assert.True(owner.OpensWindow);
        Assert.False(owner.IsAllowed);
        Assert.Same(denied, AdminGateDecision.WithPlatformOwnerFallback(denied, platformOwnerMode: false));
        Assert.Same(allowed, AdminGateDecision.WithPlatformOwnerFallback(allowed, platformOwnerMode: true));
        Assert.Same(foreign, AdminGateDecision.WithPlatformOwnerFallback(foreign, platformOwnerMode: true));
        Assert.True(AdminOwnerMode.AreaAllowed(AdminArea.Harbor));
        Assert.False(AdminOwnerMode.AreaAllowed(AdminArea.Players));
        var empty = AdminOwnerMode.EmptyAccess(null);
        Assert.Equal(("", false, 0), (empty.ServerId, empty.IsOwner, empty.Permissions.Count));
    }

    [Fact]
    public void Open_gate_remembers_a_grant_for_its_server_until_the_ttl_runs_out()
    {
        var now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var context = new OverlayAdminAccessDto(Guid.NewGuid(), Guid.NewGuid(), "Isle", "admin", AldaDexServerId: "srv1");
        var gate = new AdminOpenGate(TimeSpan.FromMinutes(1));

        gate.Remember(context, Access(server: "srv2"), now);
        Assert.False(gate.TryGetFresh(now, out _, out _));
        Assert.Null(gate.LastContext);

        gate.Remember(context, Access(), now);
        Assert.True(gate.TryGetFresh(now.AddSeconds(59), out var fresh, out var access));
        Assert.Same(context, fresh);
        Assert.Equal("srv1", access!.ServerId);
        Assert.False(gate.TryGetFresh(now.AddMinutes(1), out _, out _));
        Assert.False(gate.TryGetFresh(now.AddSeconds(-1), out _, out _));

        gate.Deny();
        Assert.False(gate.TryGetFresh(now, out _, out _));
        Assert.Same(context, gate.LastContext);
        gate.Invalidate();
        Assert.Null(gate.LastContext);
        Assert.True(AdminOpenGate.SameAccess(Access(perms: ["a", "b"]), Access(perms: ["b", "a"])));
        Assert.False(AdminOpenGate.SameAccess(Access(), Access(platformOwner: true)));
    }
}
