using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class WydalanieContractsTests
{
    [Theory]
    [InlineData("76561198000000001", true)]
    [InlineData("76561188000000001", false)]
    [InlineData("7656119800000000", false)]
    [InlineData("765611980000000012", false)]
    [InlineData("7656119800000000a", false)]
    [InlineData(null, false)]
    public void IsSteamId64_wants_17_digits_starting_7656119(string? value, bool valid) =>
        Assert.Equal(valid, WydalanieProtocol.IsSteamId64(value));

    [Theory]
    [InlineData("poop", true)]
    [InlineData("stop", true)]
    [InlineData("Poop", false)]
    [InlineData("restart", false)]
    public void The_mod_acts_only_on_poop_and_stop(string action, bool known) =>
        Assert.Equal(known, WydalanieActions.IsKnown(action));

    [Fact]
    public void The_agent_gives_up_before_the_api_and_a_command_expires_before_the_agent_stops_waiting()
    {
        Assert.True(WydalanieProtocol.AgentWaitSeconds < WydalanieProtocol.ApiWaitSeconds);
        Assert.True(WydalanieProtocol.CommandMaxAgeSeconds < WydalanieProtocol.AgentWaitSeconds);
        Assert.All(new[] { WydalanieProtocol.Policy, WydalanieProtocol.Command, WydalanieProtocol.Result, WydalanieProtocol.Status },
            t => Assert.StartsWith("mod." + WydalanieProtocol.ModKey + ".", t));
    }

    [Fact]
    public void AutoPatch_reasons_are_the_fixed_words_or_an_anchor_family_with_a_known_step()
    {
        Assert.True(WydalanieAutoPatchStates.IsKnown(WydalanieAutoPatchStates.Active));
        var failure = WydalanieAutoPatchStates.Failure(WydalanieAutoPatchStates.AnchorOrder, "tick_status");
        Assert.Equal("anchor_order:tick_status", failure);
        Assert.True(WydalanieAutoPatchStates.IsKnown(failure));
        Assert.Equal("tick_status", WydalanieAutoPatchStates.StepOf(failure));
        Assert.Null(WydalanieAutoPatchStates.StepOf(WydalanieAutoPatchStates.PatchedPendingRestart));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("ACTIVE")]
    [InlineData("anchor_missing")]
    [InlineData("anchor_missing:")]
    [InlineData("anchor_missing:bogus")]
    [InlineData("active:tick")]
    [InlineData(":tick")]
    public void AutoPatch_reasons_fail_closed_on_anything_unknown(string? value)
    {
        Assert.False(WydalanieAutoPatchStates.IsKnown(value));
        Assert.Null(WydalanieAutoPatchStates.StepOf(value));
    }
}
