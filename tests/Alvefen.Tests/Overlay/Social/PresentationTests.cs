using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;
using Xunit;

namespace Alvefen.Tests.Overlay.Social;

[Collection(OverlayStaticState.Name)]
public sealed class PresentationTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);

    private static QuestDto Quest(string id, string unit = "minutes", double? target = 60, double progress = 30,
        string periodKey = "2026-05-14", bool completed = false, bool claimed = false, IReadOnlyList<QuestRewardDto>? rewards = null) =>
        new(id, " Hunt   " + id, "", "daily", "playtime", new QuestGoalDto("playtime", target, unit), 0, 0, rewards ?? [],
            progress, periodKey, completed ? Now : null, claimed ? Now : null);

    [Theory]
    [InlineData("overlay_timeout", QuestPresentation.ViewState.Offline)]
    [InlineData("http_401", QuestPresentation.ViewState.LoginRequired)]
    [InlineData("license_suspended", QuestPresentation.ViewState.NoAccess)]
    [InlineData("provider_forbidden", QuestPresentation.ViewState.ScopeMissing)]
    [InlineData("provider_rate_limited", QuestPresentation.ViewState.RateLimited)]
    [InlineData("http_500", QuestPresentation.ViewState.Error)]
    public void QuestState_MapsAnErrorCodeToTheRegionState(string code, QuestPresentation.ViewState expected)
    {
        var state = QuestPresentation.StateOf(null, new ApiError(code, ""));

        Assert.Equal(expected, state);
        Assert.Equal(expected is QuestPresentation.ViewState.Offline or QuestPresentation.ViewState.RateLimited or QuestPresentation.ViewState.Error,
            QuestPresentation.CanRetry(state));
    }

    [Fact]
    public void QuestState_TellsLoadingUnconfiguredEmptyAndReady()
    {
        Assert.Equal(QuestPresentation.ViewState.Loading, QuestPresentation.StateOf(null, null));
        Assert.Equal(QuestPresentation.ViewState.NotConfigured, QuestPresentation.StateOf(new QuestsResponseDto(false, [Quest("a")]), null));
        Assert.Equal(QuestPresentation.ViewState.Empty, QuestPresentation.StateOf(new QuestsResponseDto(true, []), null));
        Assert.Equal(("Quest_Empty", "Quest_EmptyBody"), QuestPresentation.StateTextKeys(QuestPresentation.ViewState.Empty));
        Assert.Equal(("Quest_Error", "Quest_ErrorBody"), QuestPresentation.StateTextKeys(QuestPresentation.ViewState.Error));
    }

    [Fact]
    public void QuestProgress_IsCappedAtTheTargetAndRestartsWithANewPeriod()
    {
        Assert.Equal(Loc.Number(60) + " / " + Loc.Number(60) + " " + Loc.T("Quest_Unit_Minutes"), QuestPresentation.ProgressText(Quest("a", progress: 95), Now));
        Assert.Equal(Loc.Number(12.5, 1) + " / " + Loc.Number(60), QuestPresentation.ProgressText(Quest("a", unit: "laps", progress: 12.5), Now));
        Assert.Equal(Loc.T("Quest_NoProgress"), QuestPresentation.ProgressText(Quest("a", periodKey: "2026-05-10"), Now));
        Assert.Equal(Loc.F("Quest_ProgressNeutral", Loc.Number(30)), QuestPresentation.ProgressText(Quest("a", target: null), Now));
        Assert.Equal(Loc.T("Quest_GrowthNotReached"), QuestPresentation.ProgressText(Quest("g", unit: "growth", target: 1, progress: 0.5), Now));
        Assert.Equal(Loc.T("Quest_GrowthReached"), QuestPresentation.ProgressText(Quest("g", unit: "growth", target: 1, progress: 0.5, completed: true), Now));
    }

    [Fact]
    public void QuestOrder_PutsOpenThenCompletedThenClaimedKeepingApiOrder()
    {
        var quests = new[]
        {
            Quest("claimed", claimed: true), Quest("done1", completed: true), Quest("open1"),
            Quest("stale-claim", claimed: true, periodKey: "2026-05-01"), Quest("done2", completed: true),
        };

        Assert.Equal(["open1", "stale-claim", "done1", "done2", "claimed"], QuestPresentation.Ordered(quests, Now).Select(q => q.Id));
        Assert.Equal($"{Loc.Plural("Quest_Count", 5)} · {Loc.F("Quest_DoneCount", 3)}", QuestPresentation.GroupSummary(quests, Now));
        Assert.Equal(Loc.Plural("Quest_Count", 1), QuestPresentation.GroupSummary([Quest("open1")], Now));
    }

    [Fact]
    public void QuestText_CollapsesNamesAndBuildsGoalsAndRewardChips()
    {
        var quest = Quest("rex", rewards: [new("coins", 200, null), new("coins", null, null), new("case", null, 3), new("case", null, 1), new("skin_token", null, null), new(" ", null, null)])
            with { Xp = 50, Description = "  Kill   two \r\n\n  rexes  " };

        Assert.Equal("Hunt rex", QuestPresentation.Name(quest));
        Assert.Equal(Loc.T("Quest_Unnamed"), QuestPresentation.Name(quest with { Name = " " }));
        Assert.Equal("Kill two\nrexes", QuestPresentation.Description(quest));
        Assert.Equal("Kill two · rexes", QuestPresentation.CompactDescription(quest));
        Assert.Equal(
            [Loc.F("Quest_Reward_Xp", Loc.Number(50)), Loc.F("Quest_Reward_Coins", Loc.Number(200)), Loc.T("Quest_Reward_CoinsUnknown"),
             Loc.F("Quest_Reward_Cases", 3), Loc.T("Quest_Reward_Case"), "skin token"],
            QuestPresentation.RewardChips(quest));
        Assert.Equal(Loc.F("Quest_Goal_Playtime", Loc.Number(60)), QuestPresentation.GoalText(quest));
        Assert.Null(QuestPresentation.GoalText(quest with { Goal = new QuestGoalDto("reach_growth", 1, "growth", GrowthPct: 0) }));
        Assert.Null(QuestPresentation.GoalText(quest with { Goal = new QuestGoalDto("collect", 5, "items") }));
        Assert.Equal(Loc.T("Quest_Period_Other"), QuestPresentation.PeriodTitle(" "));
        Assert.Equal("SEASONAL", QuestPresentation.PeriodTitle("seasonal"));
        Assert.Equal([1, 2, 2, 3], new[] { 559.9, 560, 899, 900 }.Select(QuestPresentation.Columns));
    }

    private static PlayerGroupMemberDto Member(string name, int joinedMinutes, bool leader = false, bool me = false, bool online = false,
        bool voice = false, bool groupVoice = true, string? peer = null) =>
        new("ref-" + name, name, leader, me, online, voice, groupVoice, Now.AddMinutes(joinedMinutes), peer);

    private static PlayerGroupStateDto State(PlayerGroupDto? group, bool invitesEnabled = true, bool voice = true) =>
        new(1, group!, [], new PlayerGroupServerRulesDto(invitesEnabled, voice, 4, false));

    private static PlayerGroupDto Group(bool leader, bool canInvite, params PlayerGroupMemberDto[] members) =>
        new("g1", "", "", leader, false, canInvite, 4, members, [], Now);

    [Fact]
    public void GroupPermissions_ComeOnlyFromTheServerFlags()
    {
        var leader = GroupsPresentation.PermissionsOf(State(Group(true, true, Member("A", 0, leader: true, me: true), Member("B", 1))));
        var full = GroupsPresentation.PermissionsOf(State(Group(true, true, Member("A", 0), Member("B", 1), Member("C", 2), Member("D", 3))));
        var member = GroupsPresentation.PermissionsOf(State(Group(false, false, Member("A", 0, leader: true), Member("B", 1, me: true)), voice: false));
        var alone = GroupsPresentation.PermissionsOf(State(null, invitesEnabled: false));

        Assert.Equal(new GroupsPresentation.Permissions(true, true, true, true, true, true, true, true, false, false), leader);
        Assert.False(full.CanSearch);
        Assert.Equal(new GroupsPresentation.Permissions(true, false, false, false, false, false, true, false, false, true), member);
        Assert.Equal(new GroupsPresentation.Permissions(false, false, false, false, false, false, false, false, true, false), alone);
        Assert.True(GroupsPresentation.PermissionsOf(State(null)).CanSearch);
        Assert.False(GroupsPresentation.PermissionsOf(null).InvitesDisabled);
    }

    [Fact]
    public void GroupMembers_OrderLeaderOnlineThenOldestAndPassLeadershipToTheOldest()
    {
        var group = Group(true, true,
            Member("zed", 5), Member("Me", 0, me: true, leader: true), Member("bob", 3, online: true), Member("amy", 5), Member("Cy", 1));

        Assert.Equal(["Me", "bob", "Cy", "amy", "zed"], GroupsPresentation.OrderedMembers(group.Members).Select(m => m.Name));
        Assert.Equal("Cy", GroupsPresentation.NextLeader(group)!.Name);
        var fresh = group with { Members = [Member("Cy", 1) with { PlayerRef = "ref-new" }] };
        Assert.Equal("ref-new", GroupsPresentation.FreshRef(fresh, Member("Cy", 1)));
        Assert.Equal("ref-zed", GroupsPresentation.FreshRef(fresh, Member("zed", 5)));
        Assert.Equal(GroupsPresentation.DefaultName("Me"), GroupsPresentation.DisplayName(group));
        Assert.Equal(Loc.T("Ov_Groups_Title"), GroupsPresentation.DefaultName(" "));
        Assert.Equal(["R", "?"], new[] { "  _rex", "!!" }.Select(GroupsPresentation.Monogram));
    }

    [Fact]
    public void GroupInvites_CountDownAndDropTheExpired()
    {
        var soon = new PlayerGroupInviteDto("i2", "", "Ann", 2, 4, Now.AddSeconds(30));
        var state = State(null) with { Invites = [new PlayerGroupInviteDto("i1", "Pack", "Bo", 1, 4, Now.AddMinutes(5)), soon, soon with { InviteId = "i0", ExpiresAt = Now }] };

        Assert.Equal(["i2", "i1"], GroupsPresentation.OpenInvites(state, Now).Select(i => i.InviteId));
        Assert.Equal(Loc.T("Ov_Groups_Expired"), GroupsPresentation.Countdown(Now, Now));
        Assert.Equal(Loc.F("Ov_Groups_ExpiresIn", Loc.F("Ov_Groups_Seconds", 1)), GroupsPresentation.Countdown(Now.AddMilliseconds(10), Now));
        Assert.Equal(Loc.F("Ov_Groups_ExpiresIn", Loc.F("Ov_Groups_Minutes", 2)), GroupsPresentation.Countdown(Now.AddSeconds(61), Now));
        Assert.Equal(GroupsPresentation.DefaultName("Ann"), GroupsPresentation.InviteGroupName(soon));
        Assert.Empty(GroupsPresentation.OpenInvites(null, Now));
    }

    [Fact]
    public void GroupVoice_ShowsOwnStateFromTheClientAndPeersFromTheSnapshot()
    {
        var voice = new VoiceSnapshot(VoiceConnectionState.Connected, false, true, 0,
            [new VoicePeerView("p1", "B", 1, true, true, false) { Speaking = "prox" }, new VoicePeerView("p2", "C", 1, true, true, true)], null, null)
            { TalkChannel = "group" };
        var me = Member("A", 0, me: true);

        Assert.Equal(GroupsPresentation.MemberVoice.None, GroupsPresentation.VoiceOf(me, voice, groupVoiceAvailable: false));
        Assert.Equal(GroupsPresentation.MemberVoice.Off, GroupsPresentation.VoiceOf(me with { GroupVoiceEnabled = false }, voice, true));
        Assert.Equal(GroupsPresentation.MemberVoice.SpeakingGroup, GroupsPresentation.VoiceOf(me, voice, true));
        Assert.Equal(GroupsPresentation.MemberVoice.Muted, GroupsPresentation.VoiceOf(me, voice with { Muted = true }, true));
        Assert.Equal(GroupsPresentation.MemberVoice.None, GroupsPresentation.VoiceOf(me, voice with { State = VoiceConnectionState.Reconnecting }, true));
        Assert.Equal(GroupsPresentation.MemberVoice.SpeakingNear, GroupsPresentation.VoiceOf(Member("B", 1, voice: true, peer: "p1"), voice, true));
        Assert.Equal(GroupsPresentation.MemberVoice.Muted, GroupsPresentation.VoiceOf(Member("C", 1, voice: true, peer: "p2"), voice, true));
        Assert.Equal(GroupsPresentation.MemberVoice.Connected, GroupsPresentation.VoiceOf(Member("D", 1, voice: true, peer: "p9"), voice, true));
        Assert.Equal(GroupsPresentation.MemberVoice.None, GroupsPresentation.VoiceOf(Member("B", 1, voice: false, peer: "p1"), voice, true));
        Assert.Equal(Loc.T("Ov_Groups_Speaking"), GroupsPresentation.VoiceText(GroupsPresentation.MemberVoice.SpeakingNear));
    }

    [Fact]
    public void GroupErrors_NameTheLimitAndAskForAReloadWhenTheViewIsWrong()
    {
        Assert.Equal(Loc.F("Ov_Groups_Error_NameInvalid", 32), GroupsPresentation.ErrorText("group_name_invalid"));
        Assert.Equal(Loc.T("Ov_Groups_FeatureOff"), GroupsPresentation.ErrorText("license_not_usable"));
        Assert.Equal(Loc.T("Ov_Groups_Error_Generic"), GroupsPresentation.ErrorText(null));
        Assert.True(GroupsPresentation.IsFeatureOff("feature_not_entitled"));
        Assert.True(GroupsPresentation.NeedsReload("player_ref_invalid"));
        Assert.False(GroupsPresentation.NeedsReload("invite_cooldown"));
        Assert.True(GroupsPresentation.NameFits(" " + new string('x', 32) + " "));
        Assert.False(GroupsPresentation.DescriptionFits(new string('x', 141)));
        Assert.Equal([false, true, true, false], new[] { " ab ", "abc", new string('q', 48), new string('q', 49) }.Select(GroupsPresentation.SearchAllowed));
    }

    [Fact]
    public void GroupSignature_ChangesOnlyWithWhatIsRendered()
    {
        var state = State(Group(true, true, Member("A", 0, leader: true, me: true), Member("B", 1, voice: true, peer: "p1")));
        var same = state with { Group = state.Group with { CreatedAt = Now.AddDays(-1) } };
        var voiceOff = state with { Group = state.Group with { Members = [state.Group.Members[0], state.Group.Members[1] with { VoiceConnected = false }] } };

        Assert.Equal(GroupsPresentation.Signature(state), GroupsPresentation.Signature(same));
        Assert.NotEqual(GroupsPresentation.Signature(state), GroupsPresentation.Signature(voiceOff));
        Assert.NotEqual(GroupsPresentation.Signature(state), GroupsPresentation.Signature(State(null)));
        Assert.Equal("none", GroupsPresentation.Signature(null));
    }
}
