using Alvefen.Contracts;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPlayers;

public class PlayerGrowthWorkflowTests
{
    private static readonly PrimeStatusDto NoPrime = new(false, false, 0, 0, 0, []);
    private static readonly VitalsDto Juvenile = new(500, 1000, 50, 100, 20, 100);
    private static readonly VitalsDto Grown = new(1500, 1500, 150, 150, 150, 150);

    private static CharacterDto Character(double growth, VitalsDto vitals, string species = "Stego") =>
        new(species, true, growth, vitals, NoPrime);

    private sealed class Game
    {
        public readonly List<PlayerStatsEdit> Sent = [];
        public readonly List<TimeSpan> Waits = [];
        public readonly Queue<AdminActionResult> Results = new();
        public readonly Queue<CharacterDto?> Reads = new();

        public Task<AdminActionResult> SetStats(PlayerStatsEdit edit)
        {
            Sent.Add(edit);
            return Task.FromResult(Results.Count > 0 ? Results.Dequeue() : AdminActionResult.Succeeded());
        }

        public Task<CharacterDto?> Read(CancellationToken _) => Task.FromResult(Reads.Count > 1 ? Reads.Dequeue() : Reads.Peek());

        public Task Wait(TimeSpan delay, CancellationToken _) { Waits.Add(delay); return Task.CompletedTask; }

        public Task<GrowthOutcome> Grow(CharacterDto before, double target) =>
            PlayerGrowthWorkflow.RunAsync(before, target, SetStats, Read, Wait, CancellationToken.None);
    }

    [Fact]
    public async Task Growth_waits_for_the_new_maxima_then_carries_the_fill_ratios_over_and_verifies()
    {
        var game = new Game();
        game.Reads.Enqueue(Character(0.5, Juvenile));
        game.Reads.Enqueue(Character(0.75, Juvenile));
        game.Reads.Enqueue(Character(0.75, Grown));
        game.Reads.Enqueue(Character(0.75, new VitalsDto(750, 1500, 75, 150, 37.5, 150)));

        var outcome = await game.Grow(Character(0.5, Juvenile), 75);

        Assert.Equal(GrowthOutcomeKind.Success, outcome.Kind);
        Assert.False(outcome.Shrink);
        Assert.Equal([PlayerStatsEdit.GrowthOnly(75), new PlayerStatsEdit(750, 75, 37.5)], game.Sent);
        Assert.Equal(4, game.Waits.Count);
        Assert.All(game.Waits, w => Assert.Equal(PlayerCharacterRules.PollInterval, w));
    }

    [Fact]
    public async Task Growth_stops_early_when_nothing_changes_the_command_is_rejected_or_the_dino_changed()
    {
        var same = new Game();
        var rejected = new Game();
        rejected.Results.Enqueue(AdminActionResult.Failed("offline"));
        var swapped = new Game();
        swapped.Reads.Enqueue(Character(0.75, Grown, "Rex"));

        var nothing = await same.Grow(Character(0.5, Juvenile), 50.04);
        var refused = await rejected.Grow(Character(0.5, Juvenile), 75);
        var changed = await swapped.Grow(Character(0.5, Juvenile), 25);

        Assert.Equal(GrowthOutcomeKind.NothingChanged, nothing.Kind);
        Assert.Empty(same.Sent);
        Assert.Equal((GrowthOutcomeKind.GrowthRejected, "offline"), (refused.Kind, refused.ErrorCode));
        Assert.Equal((GrowthOutcomeKind.PartialSuccess, GrowthPartialReason.DinoChanged, true),
            (changed.Kind, changed.Reason, changed.Shrink));
        Assert.Equal("Rex", changed.After!.Species);
    }

    [Fact]
    public async Task Growth_reports_which_later_step_did_not_land()
    {
        var pending = new Game();
        pending.Reads.Enqueue(Character(0.75, Juvenile));
        var noPlan = new Game();
        noPlan.Reads.Enqueue(Character(0.75, Grown));
        var followUpRefused = new Game();
        followUpRefused.Reads.Enqueue(Character(0.75, Grown));
        foreach (var code in new[] { "ok", "busy", "still busy" })
            followUpRefused.Results.Enqueue(code == "ok" ? AdminActionResult.Succeeded() : AdminActionResult.Failed(code));
        var unstable = new Game();
        unstable.Reads.Enqueue(Character(0.75, Grown with { Hunger = 10 }));

        var maxima = await pending.Grow(Character(0.5, Juvenile), 75);
        var unplanned = await noPlan.Grow(Character(0.5, new VitalsDto(500, 0, 50, 0, 20, 0)), 75);
        var refused = await followUpRefused.Grow(Character(0.5, Juvenile), 75);
        var verify = await unstable.Grow(Character(0.5, Juvenile), 75);

        Assert.Equal(GrowthPartialReason.MaximaPending, maxima.Reason);
        Assert.Equal(PlayerCharacterRules.GrowthPollAttempts, pending.Waits.Count);
        Assert.Equal(GrowthPartialReason.NoPlan, unplanned.Reason);
        Assert.Single(noPlan.Sent);
        Assert.Equal((GrowthPartialReason.FollowUpRejected, "still busy"), (refused.Reason, refused.ErrorCode));
        Assert.Contains(PlayerCharacterRules.FollowUpRetryDelay, followUpRefused.Waits);
        Assert.Equal(3, followUpRefused.Sent.Count);
        Assert.Equal(GrowthPartialReason.VerifyFailed, verify.Reason);
        Assert.Equal(1 + PlayerCharacterRules.VerifyAttempts, unstable.Waits.Count);
    }

    [Fact]
    public async Task Align_stabilizes_only_a_dino_already_at_the_target_size()
    {
        var ready = new Game();
        ready.Reads.Enqueue(Character(0.75, Grown with { Hunger = 75, Thirst = 75 }));
        var adult = new Game();
        adult.Reads.Enqueue(Character(1.0, Grown));

        var aligned = await PlayerGrowthWorkflow.AlignAsync(Character(0.5, Juvenile), 75, ready.SetStats, ready.Read, ready.Wait, CancellationToken.None);
        var stillAdult = await PlayerGrowthWorkflow.AlignAsync(Character(1.0, Grown), 75, adult.SetStats, adult.Read, adult.Wait, CancellationToken.None);

        Assert.Equal(GrowthOutcomeKind.Success, aligned.Kind);
        Assert.Equal([new PlayerStatsEdit(750, 75, 37.5)], ready.Sent);
        Assert.Equal((GrowthOutcomeKind.PartialSuccess, GrowthPartialReason.StillAdult, true), (stillAdult.Kind, stillAdult.Reason, stillAdult.Shrink));
        Assert.Empty(adult.Sent);
    }

    [Fact]
    public async Task Prime_eligibility_is_confirmed_only_once_a_read_shows_it()
    {
        var reads = new Queue<bool?>([null, false, true]);
        Task<CharacterDto?> Read(CancellationToken _)
        {
            var eligible = reads.Count > 1 ? reads.Dequeue() : reads.Peek();
            return Task.FromResult(eligible is { } e ? Character(1, Grown) with { Prime = NoPrime with { Eligible = e } } : null);
        }
        var waits = 0;
        Task Wait(TimeSpan _, CancellationToken __) { waits++; return Task.CompletedTask; }

        var confirmed = await PrimeEligibleWorkflow.RunAsync(true, _ => Task.FromResult(AdminActionResult.Succeeded()), Read, Wait, CancellationToken.None);
        var notYet = await PrimeEligibleWorkflow.RunAsync(false, _ => Task.FromResult(AdminActionResult.Succeeded()), Read, Wait, CancellationToken.None);
        var rejected = await PrimeEligibleWorkflow.RunAsync(true, _ => Task.FromResult(AdminActionResult.Failed("nope")), Read, Wait, CancellationToken.None);

        Assert.Equal(PrimeOutcomeKind.Confirmed, confirmed.Kind);
        Assert.True(confirmed.After!.Prime.Eligible);
        Assert.Equal(PrimeOutcomeKind.NotYetVisible, notYet.Kind);
        Assert.Equal(3 + PlayerCharacterRules.PrimePollAttempts, waits);
        Assert.Equal((PrimeOutcomeKind.Rejected, "nope"), (rejected.Kind, rejected.ErrorCode));
    }
}

public class PlayerCharacterRulesTests
{
    [Theory]
    [InlineData(" ", null, true, null)]
    [InlineData("70,56", null, true, 70.6)]
    [InlineData("1,234.5", null, false, null)]
    [InlineData("abc", null, false, null)]
    [InlineData("Infinity", null, false, null)]
    [InlineData("70.54", 70.5, true, null)]
    [InlineData("70.56", 70.5, true, 70.6)]
    public void Percent_boxes_read_blank_or_the_prefill_as_no_change_and_never_coerce_garbage(
        string text, double? prefill, bool ok, double? percent)
    {
        Assert.Equal(ok, PlayerCharacterRules.TryReadPercentEdit(text, prefill, out var read));
        Assert.Equal(percent, read);
    }

    [Fact]
    public void Raw_values_derive_from_a_percent_only_against_a_known_maximum()
    {
        Assert.Null(PlayerCharacterRules.RawFromPercent(VitalField.Hunger, 50, 0));
        Assert.Equal(2, PlayerCharacterRules.RawFromPercent(VitalField.Thirst, 120, 2));
        Assert.Equal(0, PlayerCharacterRules.RawFromPercent(VitalField.Hunger, 0.1, 2));
        Assert.Equal(1, PlayerCharacterRules.RawFromPercent(VitalField.Health, 0.01, 1000));
        Assert.Equal(0.01, PlayerCharacterRules.RawFromPercent(VitalField.Health, 0.1, 0.5));

        var raw = PlayerCharacterRules.ToRawEdit(new VitalPercentEdit(Health: 50, Thirst: 10),
            new VitalsDto(0, 1000, 0, 2, 0, 0), out var unknown);
        Assert.Equal(new PlayerStatsEdit(500, null, null), raw);
        Assert.Equal([VitalField.Thirst], unknown);
    }

    [Fact]
    public void Vitals_edit_is_checked_against_zero_and_the_known_maxima()
    {
        var current = new VitalsDto(100, 1000, 1, 200, 1, 0);

        var check = PlayerCharacterRules.CheckVitals(new PlayerStatsEdit(Health: 0, Hunger: 250, Thirst: 0), current);
        var fine = PlayerCharacterRules.CheckVitals(new PlayerStatsEdit(Health: 1000, Hunger: 0), current);

        Assert.Equal([new VitalError(VitalField.Health, VitalProblem.AtOrBelowZero), new VitalError(VitalField.Hunger, VitalProblem.AboveMax, 200)],
            check.Errors);
        Assert.True(check.ZeroHungerOrThirst);
        Assert.True(check.MaximaUnknown);
        Assert.True(fine.Ok);
        Assert.False(fine.MaximaUnknown);
        Assert.Equal(VitalProblem.AtOrBelowZero, PlayerCharacterRules.CheckVitalPercent(VitalField.Health, 0));
        Assert.Equal(VitalProblem.Negative, PlayerCharacterRules.CheckVitalPercent(VitalField.Thirst, -0.1));
        Assert.Equal(VitalProblem.AboveMax, PlayerCharacterRules.CheckVitalPercent(VitalField.Hunger, 100.1));
        Assert.Null(PlayerCharacterRules.CheckVitalPercent(VitalField.Hunger, 0));
    }

    [Fact]
    public void Stamina_sends_the_current_raw_back_when_the_percent_is_untouched()
    {
        Assert.Equal(123.456, PlayerCharacterRules.StaminaFromPercent(61.6, 200, 123.456, 200.4));
        Assert.Equal(123.4, PlayerCharacterRules.StaminaFromPercent(61.7, 200, 123.456, 200.4));
        Assert.Equal(200, PlayerCharacterRules.StaminaFromPercent(100, 200, null, null));
        Assert.Equal(0, PlayerCharacterRules.StaminaFromPercent(50, double.NaN, null, null));
    }

    [Fact]
    public void Growth_rules_read_changes_jumps_and_shrinks()
    {
        Assert.False(PlayerCharacterRules.GrowthChanged(0.457, 45.7));
        Assert.True(PlayerCharacterRules.GrowthChanged(double.NaN, 45.7));
        Assert.True(PlayerCharacterRules.NeedsGrowthJumpConfirmation(0.5, 75));
        Assert.False(PlayerCharacterRules.NeedsGrowthJumpConfirmation(0.5, 74.9));
        Assert.False(PlayerCharacterRules.IsShrink(double.NaN, 10));
        Assert.Equal(1, PlayerCharacterRules.GrowthSliderValue(0.001));
    }
}
