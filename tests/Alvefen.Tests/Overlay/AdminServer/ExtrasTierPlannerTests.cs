using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminServer;

public class ExtrasTierPlannerTests
{
    // 36 * 36 ms after the epoch: the first new id would be "g100", which the file already uses.
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeMilliseconds(36 * 36);

    private const string Config = """
        {"enabled":true,"offers":[
          {"id":"g1","label":"+25 %","mode":"add","growth":0.25,"price":100},
          {"id":"gold1","label":"+25 %","mode":"add","growth":0.25,"price":150},
          {"id":"gold2","label":"+25 %","mode":"add","growth":0.2,"price":300},
          {"id":"gold3","label":"old","mode":"add","growth":0.25,"price":999},
          {"id":"g100","label":"other","mode":"set","growth":1,"price":5}]}
        """;

    private static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();

    private static (ExtrasTierPlan? Plan, string? Error) Plan(JsonObject config, IReadOnlyDictionary<string, int> prices,
        IReadOnlyList<ExtrasPriceTierDto>? current = null, string baseId = "g1", string[]? tierIds = null) =>
        ExtrasPriceTierPlanner.Plan(ExtrasOfferKind.Growth, config, baseId, prices, current ?? [],
            tierIds ?? ["gold1", "gold2", "gold3"], Now);

    [Fact]
    public void Plan_reuses_matching_tiers_creates_missing_ones_and_removes_the_rest()
    {
        var prices = new Dictionary<string, int> { ["Stego"] = 150, ["Rex"] = 300, ["Trike"] = 200, ["Ptera"] = 100, ["Dilo"] = 200 };

        var (plan, error) = Plan(Parse(Config), prices, [new("gold1", 150, ["Stego"])]);

        Assert.Null(error);
        Assert.Equal(
        [
            new ExtrasTierOffer("gold1", 150, ["Stego"], ExtrasTierChange.Unchanged),
            new ExtrasTierOffer("g101", 200, ["Dilo", "Trike"], ExtrasTierChange.Created),
            new ExtrasTierOffer("gold2", 300, ["Rex"], ExtrasTierChange.Changed),
        ], plan!.Tiers, new TierComparer());
        Assert.Equal([("gold3", 999)], plan.Removed);
        Assert.Equal(["Ptera"], plan.BaseSpecies);
        Assert.Equal(["g101"], plan.CreatedOfferIds);
        Assert.True(plan.ChangesAldaDex);
        Assert.True(plan.ChangesAlvefen);

        var offers = Parse(plan.ResultJson)["offers"]!.AsArray().Select(o => o!["id"]!.GetValue<string>());
        Assert.Equal(["g1", "gold1", "gold2", "g101", "g100"], offers);
        var created = plan.Result["offers"]![3]!;
        Assert.Equal((0.25, 200, "+25 %"), (created["growth"]!.GetValue<double>(), created["price"]!.GetValue<int>(), created["label"]!.GetValue<string>()));
    }

    private sealed class TierComparer : IEqualityComparer<ExtrasTierOffer>
    {
        public bool Equals(ExtrasTierOffer? a, ExtrasTierOffer? b) =>
            a!.OfferId == b!.OfferId && a.Price == b.Price && a.Change == b.Change && a.Species.SequenceEqual(b.Species);

        public int GetHashCode(ExtrasTierOffer o) => o.OfferId.GetHashCode();
    }

    [Fact]
    public void Plan_that_matches_the_stored_tiers_changes_nothing_and_says_so()
    {
        var config = Parse(Config.Replace("\"price\":100", "\"price\":1e2"));

        var (plan, _) = Plan(config, new Dictionary<string, int> { ["Stego"] = 150, ["Rex"] = 100 },
            [new("gold1", 150, ["STEGO"])], tierIds: ["gold1"]);

        Assert.Equal(100, plan!.BasePrice);
        Assert.False(plan.ChangesAldaDex);
        Assert.False(plan.ChangesAlvefen);
        Assert.False(plan.HasChanges);
        Assert.True(ExtrasPriceTierPlanner.Unchanged(plan, Parse(plan.ResultJson)));
        Assert.Contains(Loc.T("Admin_Tiers_ConfirmNoChange"), ExtrasPriceTierPlanner.ConfirmationText(plan, "Growth").Split('\n'));
    }

    [Fact]
    public void Written_config_is_verified_by_meaning_and_a_stale_one_is_caught()
    {
        var displayed = Parse(Config);
        var (plan, _) = Plan(displayed, new Dictionary<string, int> { ["Rex"] = 300 });
        var reordered = Parse(plan!.ResultJson);
        reordered["offers"] = new JsonArray(reordered["offers"]!.AsArray().Reverse().Select(o => o!.DeepClone()).ToArray());
        var wrongPrice = Parse(plan.ResultJson);
        wrongPrice["offers"]![1]!["price"] = 151;

        Assert.True(ExtrasPriceTierPlanner.Verify(plan, reordered));
        Assert.False(ExtrasPriceTierPlanner.Verify(plan, wrongPrice));
        Assert.True(ExtrasPriceTierPlanner.StillAsBefore(plan, Parse(Config)));
        Assert.False(ExtrasPriceTierPlanner.StillAsBefore(plan, Parse(Config.Replace("\"old\"", "\"renamed\""))));
        Assert.False(ExtrasPriceTierPlanner.Unchanged(plan, reordered));
    }

    [Fact]
    public void Plan_refuses_configs_and_prices_it_cannot_rewrite_safely()
    {
        string? Error(string config, string baseId = "g1", int price = 150, int speciesCount = 1) =>
            Plan(Parse(config), Enumerable.Range(0, speciesCount).ToDictionary(i => $"S{i}", i => price + i), baseId: baseId).Error;

        Assert.Equal(Loc.T("Admin_Tiers_ConfigUnreadable"), Error("""{"offers":{}}"""));
        Assert.Equal(Loc.T("Admin_Tiers_ConfigUnreadable"), Error("""{"offers":[{"id":""}]}"""));
        Assert.Equal(Loc.T("Admin_Tiers_ConfigUnresolved"), Error("""{"offers":[{"id":"g1","label":"\u0000rsc-unresolved"}]}"""));
        Assert.Equal(Loc.T("Admin_Tiers_ConfigDuplicateIds"), Error("""{"offers":[{"id":"g1"},{"id":"g1"}]}"""));
        Assert.Equal(Loc.T("Admin_Tiers_BaseMissing"), Error(Config, baseId: "zz"));
        Assert.Equal(Loc.T("Admin_Tiers_TierOfTier"), Error(Config, baseId: "gold1"));
        Assert.Equal(Loc.T("Admin_Tiers_BasePriceUnknown"), Error("""{"offers":[{"id":"g1","price":"100"}]}"""));
        Assert.Equal(Loc.F("Admin_Tiers_PriceRange", "S0", Loc.Number(10_000_000)), Error(Config, price: -1));
        Assert.Equal(Loc.T("Admin_Tiers_TooManyPrices"), Error(Config, speciesCount: 21));
        Assert.Null(Error(Config, speciesCount: 20));
    }
}
