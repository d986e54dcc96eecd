using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Xunit;
using Kind = Alvefen.Overlay.Services.GroupNotifications.Kind;

namespace Alvefen.Tests.Overlay.Social;

[Collection(OverlayStaticState.Name)]
public sealed class GroupNotificationTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);

    private static PlayerGroupDto Group(string id, bool leader, string name = " Pack ") =>
        new(id, name, "", leader, false, false, 4, [], [], Now);

    private static PlayerGroupStateDto State(PlayerGroupDto? group, long version = 7, params PlayerGroupInviteDto[] invites) =>
        new(version, group!, invites, new PlayerGroupServerRulesDto(true, true, 4, false));

    [Fact]
    public void Invites_AreAnnouncedOnceWhileOpen_EvenAfterTheOwnAction()
    {
        var fresh = new PlayerGroupInviteDto("i1", "", "Bo", 1, 4, Now.AddMinutes(5));
        var known = fresh with { InviteId = "i2", GroupName = "Known" };
        var expired = fresh with { InviteId = "i3", ExpiresAt = Now };

        var events = GroupNotifications.Diff(null, State(null, 1, fresh, known, expired), new HashSet<string> { "i2" }, ownAction: true, Now);

        var e = Assert.Single(events);
        Assert.Equal((Kind.InviteReceived, "group-invite:i1", "Bo"), (e.Kind, e.Key, e.FromName));
        Assert.Equal(Loc.F("Ov_Groups_DefaultName", "Bo"), e.GroupName);
    }

    [Fact]
    public void GroupChanges_TellLossAndNewLeadership_ButNotTheOwnAction()
    {
        var none = new HashSet<string>();
        var was = State(Group("g1", leader: false));

        var gone = Assert.Single(GroupNotifications.Diff(was, State(null, 8), none, false, Now));
        Assert.Equal((Kind.NoLongerInGroup, "group-gone:g1:8", "Pack"), (gone.Kind, gone.Key, gone.GroupName));
        Assert.Equal(Kind.NoLongerInGroup, Assert.Single(GroupNotifications.Diff(was, State(Group("g2", true)), none, false, Now)).Kind);

        var leader = Assert.Single(GroupNotifications.Diff(was, State(Group("g1", true), 9), none, false, Now));
        Assert.Equal((Kind.BecameLeader, "group-leader:g1:9"), (leader.Kind, leader.Key));

        Assert.Empty(GroupNotifications.Diff(State(Group("g1", true)), State(Group("g1", true)), none, false, Now));
        Assert.Empty(GroupNotifications.Diff(was, State(null), none, ownAction: true, Now));
        Assert.Empty(GroupNotifications.Diff(State(null), State(Group("g1", true)), none, false, Now));
    }
}
