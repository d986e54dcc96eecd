using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;
using Xunit;

namespace Alvefen.Tests.Overlay.Dashboard;

[Collection("Loc")]
public class PrimeGoalTests
{
    [Fact]
    public void Dashboard_tasks_become_goal_rows_with_their_text_and_progress()
    {
        var prime = JsonNode.Parse("""
            {"tasks":[
              {"index":2,"name":" Raise children to Sub-Adult ","done":false},
              {"index":1,"name":"Visit 2 Migration zones","done":true},
              {"name":"Task 3","done":"yes"},
              "not a task"]}
            """);

        var goals = PrimeGoalsResolver.Resolve(null, prime, 1, 10, PrimeGoalsModel.DefaultLabels);

        Assert.Equal("players", goals.Source);
        Assert.Equal(["Visit 2 Migration zones", "Raise children to Sub-Adult", PrimeGoalsModel.DefaultLabels[2]],
            goals.Rows.Select(r => r.Label));
        Assert.Equal([true, false, null], goals.Rows.Select(r => r.Done));
        Assert.Equal([Loc.Plural("Prime_Goal_MigrationZones", 2), Loc.F("Prime_Goal_RaiseChildren", Loc.T("Prime_Stage_Subadult"))],
            goals.Rows.Take(2).Select(r => PrimeGoalText.Display(r.Label)));
        Assert.Equal("1 / 10", PrimeProgress.Format(goals.Completed!.Value, goals.Total!.Value).Text);
        Assert.Equal(("✓", true), (PrimeGoalsResolver.Style(true).Mark, PrimeGoalsResolver.Style(true).Done));
        Assert.False(PrimeGoalsResolver.Style(null).Done);
    }

    [Fact]
    public void Resolve_without_tasks_shows_the_catalog_labels_unchecked()
    {
        var goals = PrimeGoalsResolver.Resolve(null, JsonNode.Parse("""{"tasks":"none"}"""), null, null, PrimeGoalsModel.DefaultLabels);
        Assert.Equal("none", goals.Source);
        Assert.Equal(PrimeGoalsModel.DefaultLabels, goals.Rows.Select(r => r.Label));
    }

    [Fact]
    public void Every_catalog_goal_of_the_game_has_a_translated_template()
    {
        Assert.All(PrimeGoalsModel.DefaultLabels, label => Assert.NotNull(PrimeGoalText.Match(label)));
        Assert.Equal(["Hypsi", "Troodon", "Beipi", "Dryo", "Deino"], PrimeGoalText.Match(PrimeGoalsModel.DefaultLabels[9])!.Args);
    }

    [Theory]
    [InlineData("visit  a sanctuary as a Juvenile.", "Prime_Goal_SanctuaryJuvenile", "")]
    [InlineData("Get a perfect diet ( 2,5 % of each )", "Prime_Goal_PerfectDiet", "2.5")]
    [InlineData("Visit 1 Patrol zone", "Prime_Goal_PatrolZones", "1")]
    [InlineData("Be a Carno, or Allo", "Prime_Goal_BeOneOf", "Carno|Allo")]
    public void Match_reads_the_goal_kind_and_its_arguments(string label, string key, string args)
    {
        var match = PrimeGoalText.Match(label)!;
        Assert.Equal(key, match.Key);
        Assert.Equal(args, string.Join("|", match.Args.Select(a => Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture))));
    }

    [Theory]
    [InlineData("Raise children to Adult")]          // only the known stages
    [InlineData("Be a Carno")]                       // one species is not a choice
    [InlineData("Be a carno or allo")]               // species are capitalised
    [InlineData("Be a Carno or 3 Allos")]
    [InlineData("Visit many Migration zones")]
    [InlineData(" ")]
    public void Match_leaves_unknown_goals_alone(string label)
    {
        Assert.Null(PrimeGoalText.Match(label));
        Assert.Equal(label, PrimeGoalText.Display(label));
    }

    [Fact]
    public void Display_formats_the_diet_percent_and_joins_the_species_with_or()
    {
        Assert.Equal(Loc.F("Prime_Goal_PerfectDiet", Loc.Percent(1, 0)), PrimeGoalText.Display("Get perfect diet (1% of each)"));
        Assert.Equal(Loc.F("Prime_Goal_PerfectDiet", Loc.Percent(1.5, 1)), PrimeGoalText.Display("Get perfect diet (1.5% of each)"));
        Assert.Equal(Loc.F("Prime_Goal_BeOneOf", "Hypsi, Troodon " + Loc.T("Prime_Goal_Or") + " Dryo"),
            PrimeGoalText.Display("Be a Hypsi, Troodon or Dryo"));
        Assert.Equal(Loc.T("Prime_Goal_GetNestedIn"), PrimeGoalText.Display("Get nested in"));
    }

    [Theory]
    [InlineData(3.5, 10, 4, 10)]
    [InlineData(12, 10, 10, 10)]       // never more than the total
    [InlineData(2, 0, 2, 10)]          // no total: ten goals
    [InlineData(double.NaN, double.NaN, 0, 10)]
    public void PrimeProgress_rounds_and_clamps_the_count(double completed, double total, int done, int whole)
    {
        var result = PrimeProgress.Format(completed, total);
        Assert.Equal((done, whole, $"{done} / {whole}"), (result.Completed, result.Total, result.Text));
    }

    [Fact]
    public void Mutation_names_resolve_to_their_text_key_however_they_are_written()
    {
        Assert.Equal("Mut_Name_AcceleratedPreyDrive", MutationNameText.KeyFor("accelerated prey-drive"));
        Assert.Equal("Mut_Name_XerocoleAdaptation", MutationNameText.KeyFor("Xerocole_Adaptation "));
        Assert.Null(MutationNameText.KeyFor("Laser Eyes"));
        Assert.Null(MutationNameText.KeyFor(" "));

        Assert.Equal(Loc.T("Mut_Name_Hemomania"), MutationNameText.Display("HEMOMANIA"));
        Assert.Equal("Laser Eyes", MutationNameText.Display("Laser Eyes"));
        Assert.Equal("MultichamberedLungs", MutationNameText.Id("multichambered lungs"));
    }
}
