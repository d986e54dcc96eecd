using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class QuestProgressTests
{
    static readonly DateTimeOffset Now = new(2024, 5, 2, 5, 0, 0, TimeSpan.Zero);

    static QuestDto Quest(string period = "daily", string periodKey = "2024-05-02", double progress = 3, double? target = 10,
        DateTimeOffset? completed = null, DateTimeOffset? claimed = null) =>
        new("q", "Quest", "", period, "kill", new QuestGoalDto("kill", target, "x"), 10, 0, [], progress, periodKey, completed, claimed);

    [Theory]
    [InlineData("daily", "2024-05-02")]
    [InlineData("monthly", "2024-05")]
    [InlineData("weekly", "2024-W18")]
    [InlineData("yearly", null)]
    public void PeriodKeyFor_builds_the_bucket_key(string period, string? key) =>
        Assert.Equal(key, QuestProgressModel.PeriodKeyFor(period, Now.UtcDateTime));

    [Fact]
    public void PeriodKeyFor_weekly_uses_the_iso_week_year()
    {
        Assert.Equal("2020-W53", QuestProgressModel.PeriodKeyFor("weekly", new DateTime(2021, 1, 1)));
    }

    [Fact]
    public void IsCurrent_tolerates_the_widest_time_zone_offsets_but_not_an_older_bucket()
    {
        Assert.True(QuestProgressModel.IsCurrent("daily", "2024-05-02", Now));
        Assert.True(QuestProgressModel.IsCurrent("daily", "2024-05-01", Now));
        Assert.True(QuestProgressModel.IsCurrent("daily", "2024-05-03", Now.AddHours(12)));
        Assert.False(QuestProgressModel.IsCurrent("daily", "2024-04-30", Now));
        Assert.False(QuestProgressModel.IsCurrent("daily", " ", Now));
        Assert.True(QuestProgressModel.IsCurrent("event", "anything", Now));
    }

    [Fact]
    public void State_reads_claimed_and_completed_only_within_the_current_bucket()
    {
        Assert.Equal(QuestState.Open, QuestProgressModel.State(Quest(), Now));
        Assert.Equal(QuestState.Completed, QuestProgressModel.State(Quest(completed: Now), Now));
        Assert.Equal(QuestState.Claimed, QuestProgressModel.State(Quest(completed: Now, claimed: Now), Now));
        Assert.Equal(QuestState.Open, QuestProgressModel.State(Quest(periodKey: "2024-04-20", completed: Now, claimed: Now), Now));
    }

    [Fact]
    public void CurrentProgress_restarts_a_rolled_over_bucket_and_never_goes_below_zero()
    {
        Assert.Equal(3, QuestProgressModel.CurrentProgress(Quest(), Now));
        Assert.Equal(0, QuestProgressModel.CurrentProgress(Quest(progress: -2), Now));
        Assert.Null(QuestProgressModel.CurrentProgress(Quest(periodKey: "2024-04-20"), Now));
    }

    [Fact]
    public void Fraction_is_progress_over_target_clamped_and_full_once_done()
    {
        Assert.Equal(0.3, QuestProgressModel.Fraction(Quest(), Now));
        Assert.Equal(1.0, QuestProgressModel.Fraction(Quest(progress: 25), Now));
        Assert.Equal(1.0, QuestProgressModel.Fraction(Quest(progress: 0, completed: Now), Now));
        Assert.Equal(0.0, QuestProgressModel.Fraction(Quest(periodKey: "2024-04-20"), Now));
        Assert.Null(QuestProgressModel.Fraction(Quest(target: null), Now));
        Assert.Null(QuestProgressModel.Fraction(Quest(target: 0), Now));
    }

    [Fact]
    public void Group_orders_known_periods_first_then_others_and_skips_empty_groups()
    {
        var groups = QuestProgressModel.Group([Quest("event"), Quest("monthly"), Quest("daily"), Quest("monthly")]);
        Assert.Equal(["daily", "monthly", "event"], groups.Select(g => g.Period));
        Assert.Equal(2, groups[1].Quests.Count);
    }
}
