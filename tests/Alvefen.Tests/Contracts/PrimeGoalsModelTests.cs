using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class PrimeGoalsModelTests
{
    static readonly IReadOnlyList<string> Labels = ["Nest", "Diet", "Migrate"];

    static OverlayPrimeDto Live(int? total, int? done, params (string Name, bool Done)[] quests) =>
        new(true, true, 3, total, done, quests.Select(q => new OverlayPrimeQuestDto(q.Name, q.Done)).ToList());

    [Theory]
    [InlineData(true, 10, 10.0, true)]
    [InlineData(true, 10, 9.0, false)]
    [InlineData(false, 10, 10.0, false)]
    [InlineData(true, 0, 10.0, false)]
    [InlineData(true, null, 10.0, false)]
    [InlineData(true, 10, null, false)]
    public void IsPrime_needs_an_elder_with_every_required_task_done(bool elder, int? required, double? completed, bool prime) =>
        Assert.Equal(prime, PrimeGoalsModel.IsPrime(elder, required, completed));

    [Fact]
    public void Resolve_shows_only_the_live_model_once_the_game_reports_every_task()
    {
        var goals = PrimeGoalsModel.Resolve(Live(2, 1, ("Nest", true), ("Diet", false)),
            [new PrimeTaskInput(0, "Old", true)], 0, 5, Labels);

        Assert.Equal("live", goals.Source);
        Assert.Equal([new PrimeGoalRow("Nest", true), new PrimeGoalRow("Diet", false)], goals.Rows);
        Assert.Equal((1.0, 2.0), (goals.Completed, goals.Total));
    }

    [Fact]
    public void Resolve_merges_partial_live_quests_into_the_player_rows_and_appends_unknown_ones()
    {
        var goals = PrimeGoalsModel.Resolve(Live(5, null, ("diet", true), ("Swim", false)),
            [new PrimeTaskInput(2, "Migrate", null), new PrimeTaskInput(1, "Diet", false), new PrimeTaskInput(3, " ", true)], 1, 3, Labels);

        Assert.Equal("live", goals.Source);
        Assert.Equal(["Diet", "Migrate", "Swim"], goals.Rows.Select(r => r.Label));
        Assert.Equal([true, null, false], goals.Rows.Select(r => r.Done));
        Assert.Equal((1.0, 5.0), (goals.Completed, goals.Total));
    }

    [Fact]
    public void Resolve_uses_player_rows_with_a_done_flag_and_falls_back_to_catalog_labels_otherwise()
    {
        var players = PrimeGoalsModel.Resolve(null, [new PrimeTaskInput(0, "Nest", true), new PrimeTaskInput(1, "Task 2", false)], 1, null, Labels);
        Assert.Equal("players", players.Source);
        Assert.Equal(["Nest", "Diet"], players.Rows.Select(r => r.Label));
        Assert.Equal(2, players.Total);

        var none = PrimeGoalsModel.Resolve(null, [], null, null, Labels);
        Assert.Equal("none", none.Source);
        Assert.Equal(Labels, none.Rows.Select(r => r.Label));
        Assert.All(none.Rows, r => Assert.Null(r.Done));
        Assert.Equal(3, none.Total);
        Assert.False(none.HasPerGoalState);
    }

    [Fact]
    public void PrimeGoals_flags_a_count_that_disagrees_with_the_row_flags()
    {
        var rows = new[] { new PrimeGoalRow("a", true), new PrimeGoalRow("b", false) };
        Assert.True(new PrimeGoals(rows, 2, 2, "live").CountMismatch);
        Assert.False(new PrimeGoals(rows, 1, 2, "live").CountMismatch);
        Assert.False(new PrimeGoals(rows, 2, 2, "none").CountMismatch);
    }

    [Fact]
    public void TasksOf_maps_the_status_quests_and_tolerates_none()
    {
        Assert.Empty(PrimeGoalsModel.TasksOf(null));
        var status = new PrimeStatusDto(true, true, 1, 2, 2, [new PrimeQuestDto(4, "Nest", true)]);
        Assert.Equal([new PrimeTaskInput(4, "Nest", true)], PrimeGoalsModel.TasksOf(status));
    }
}
