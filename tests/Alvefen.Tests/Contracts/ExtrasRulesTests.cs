using Alvefen.Contracts;
using Xunit;

namespace Alvefen.Tests.Contracts;

public class ExtrasRulesTests
{
    static ExtrasSpeciesRuleDto Rule(ExtrasPriceMode? mode = null, int? value = null, int? maxUses = null, int? window = null,
        int? cooldown = null, SpeciesAvailability availability = SpeciesAvailability.Inherit, string species = "Stego") =>
        new(species, availability, maxUses, window, cooldown, mode, value);

    [Fact]
    public void Growth_merges_offer_shop_and_species_rule_into_what_the_player_gets()
    {
        var shop = new GrowthShopMirrorDto(true, []);
        var offer = new GrowthOfferMirrorDto("g1", "+25 %", "add", 0.25, 100, Limit: 5, WindowHours: 24);
        var rules = new[] { Rule(ExtrasPriceMode.Surcharge, 30, maxUses: 3, window: 48, cooldown: 60, species: "stego") };

        var o = ExtrasRules.Growth(shop, offer, null, rules, "STEGO");

        Assert.Equal(ExtrasOfferKind.Growth, o.Kind);
        Assert.True(o.Available);
        Assert.Equal((130, 100, 30), (o.Price, o.BasePrice, o.AdditionalCharge));
        Assert.Equal((3, 48, 60), (o.MaxUses, o.WindowHours, o.CooldownSeconds));
        Assert.Equal(ExtrasPriceMode.Surcharge, o.PriceMode);
    }

    [Fact]
    public void Growth_species_rule_may_only_tighten_the_offer_limits()
    {
        var offer = new GrowthOfferMirrorDto("g1", "x", "add", 0.25, 100, Limit: 5, WindowHours: 24);
        var o = ExtrasRules.Growth(new GrowthShopMirrorDto(true, []), offer, null,
            [Rule(maxUses: 10, window: 12, cooldown: 0)], "Stego");

        Assert.Equal(5, o.MaxUses);
        Assert.Equal(24, o.WindowHours);
        Assert.Null(o.CooldownSeconds);
        Assert.Equal(ExtrasPriceMode.Inherit, o.PriceMode);
    }

    [Fact]
    public void Carcass_counts_a_usage_limit_under_a_24h_window_and_keeps_the_longer_cooldown()
    {
        var offer = new CarcassOfferMirrorDto("c1", "Kadaver", "Stego", Bones: true, Price: 50, Growth: 0.5);
        var limitedShop = new CarcassMirrorDto(true, CooldownSec: 300, MaxPerDay: 3, AheadM: 5, [offer], []);

        var limited = ExtrasRules.Carcass(limitedShop, offer, null, [Rule(cooldown: 120)], "Stego");
        Assert.Equal((3, 24, 300, 3), (limited.MaxUses, limited.WindowHours, limited.CooldownSeconds, limited.MaxPerDay));
        Assert.True(limited.Bones);
        Assert.Null(limited.GrowthMode);

        var longerWindow = ExtrasRules.Carcass(limitedShop, offer, null, [Rule(maxUses: 1, window: 72)], "Stego");
        Assert.Equal((1, 72), (longerWindow.MaxUses, longerWindow.WindowHours));

        var open = ExtrasRules.Carcass(limitedShop with { MaxPerDay = 0, CooldownSec = 0 }, offer, null, [], "Stego");
        Assert.Equal((null, null, null, null), (open.MaxUses, open.WindowHours, open.CooldownSeconds, open.MaxPerDay));
    }

    [Fact]
    public void PriceFor_shapes_only_the_plugin_share_on_top_of_the_base_price()
    {
        Assert.Equal((100, 0), ExtrasRules.PriceFor(100, null));
        Assert.Equal((100, 0), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.Inherit, 40)));
        Assert.Equal((140, 40), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.Surcharge, 40)));
        Assert.Equal((100, 0), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.Surcharge, -5)));
        Assert.Equal((250, 150), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.FixedTotal, 250)));
        // A fixed total below the base never lowers what the player pays.
        Assert.Equal((100, 0), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.FixedTotal, 60)));
        Assert.Equal((100, 0), ExtrasRules.PriceFor(100, Rule(ExtrasPriceMode.FixedTotal)));
    }

    [Fact]
    public void PriceFor_refuses_an_overflowing_total()
    {
        Assert.Throws<OverflowException>(() => ExtrasRules.PriceFor(int.MaxValue, Rule(ExtrasPriceMode.Surcharge, 1)));
    }

    [Theory]
    [InlineData(ExtrasPriceMode.Inherit, null, true)]
    [InlineData(ExtrasPriceMode.Inherit, 5, false)]
    [InlineData(ExtrasPriceMode.Surcharge, 10, true)]
    [InlineData(ExtrasPriceMode.Surcharge, 0, false)]
    [InlineData(ExtrasPriceMode.Surcharge, null, false)]
    [InlineData(ExtrasPriceMode.Surcharge, ExtrasRules.MaxPriceValue + 1, false)]
    [InlineData(ExtrasPriceMode.FixedTotal, 100, true)]
    [InlineData(ExtrasPriceMode.FixedTotal, null, false)]
    [InlineData(ExtrasPriceMode.FixedTotal, 99, false)]
    [InlineData(ExtrasPriceMode.FixedTotal, ExtrasRules.MaxPriceValue + 1, false)]
    [InlineData((ExtrasPriceMode)99, null, false)]
    public void ValidatePrice_accepts_only_possible_amounts(ExtrasPriceMode mode, int? value, bool valid)
    {
        var problems = ExtrasRules.ValidatePrice(mode, value, basePrice: 100);
        Assert.Equal(valid, problems.Count == 0);
        if (!valid) Assert.Single(problems);
    }

    [Fact]
    public void Availability_checks_global_gates_before_the_species_rule_and_the_offer_default()
    {
        var on = new ExtrasOfferSettingDto(true, SpeciesAvailability.Enabled, "");
        var defaultOff = on with { DefaultAvailability = SpeciesAvailability.Disabled };

        Assert.Equal((false, "extras_not_offered"), ExtrasRules.Availability(false, on, null));
        Assert.Equal((false, "extras_not_offered"), ExtrasRules.Availability(true, on with { Active = false }, Rule(availability: SpeciesAvailability.Enabled)));
        Assert.Equal((true, (string?)null), ExtrasRules.Availability(true, null, null));
        Assert.Equal((false, "extras_species_blocked"), ExtrasRules.Availability(true, on, Rule(availability: SpeciesAvailability.Disabled)));
        // An Inherit rule falls back to the offer's default; an own rule overrides it.
        Assert.Equal((false, "extras_species_blocked"), ExtrasRules.Availability(true, defaultOff, Rule()));
        Assert.Equal((true, (string?)null), ExtrasRules.Availability(true, defaultOff, Rule(availability: SpeciesAvailability.Enabled)));
    }

    [Theory]
    [InlineData("set", 0.8, 0.79, false)]
    [InlineData("set", 0.8, 0.8, true)]
    [InlineData("set", null, 0.9999, true)]
    [InlineData("add", 0.8, 0.9, false)]
    [InlineData("add", 0.8, 0.99995, true)]
    public void CannotGrow_compares_against_the_set_target_or_full_growth(string mode, double? target, double current, bool expected) =>
        Assert.Equal(expected, ExtrasRules.CannotGrow(mode, target, current));

    [Fact]
    public void ValidateStricter_reports_every_laxer_or_out_of_range_override()
    {
        Assert.Empty(ExtrasRules.ValidateStricter(Rule(maxUses: 2, window: 48, cooldown: 600), 5, 24, 300));
        Assert.Empty(ExtrasRules.ValidateStricter(Rule(maxUses: 50, window: 1, cooldown: 0), null, null, null));

        var problems = ExtrasRules.ValidateStricter(Rule(maxUses: 6, window: 12, cooldown: 60, species: " "), 5, 24, 300);
        Assert.Equal(4, problems.Count);
        Assert.Contains(problems, p => p.Contains("höchstens 5"));
        Assert.Contains(problems, p => p.Contains("mindestens 24 h"));
        Assert.Contains(problems, p => p.Contains("mindestens 300 s"));

        Assert.Equal(3, ExtrasRules.ValidateStricter(Rule(maxUses: -1, window: 721, cooldown: 604801), null, null, null).Count);
    }

    [Fact]
    public void Find_matches_species_case_insensitively_and_never_for_no_species()
    {
        var rules = new[] { Rule(species: "Stego") };
        Assert.Same(rules[0], ExtrasRules.Find(rules, "stego"));
        Assert.Null(ExtrasRules.Find(rules, null));
        Assert.Null(ExtrasRules.Find(rules, "Trike"));
    }

    [Fact]
    public void Present_generates_the_description_from_the_offer_unless_one_is_configured()
    {
        var growth = new EffectiveExtrasOffer(ExtrasOfferKind.Growth, "g", "Boost", true, null, 10, "set", 0.8, null, null, null, null, null);
        Assert.Equal(("Boost", "Setzt deinen aktuellen Dino auf 80 % Wachstum."), ExtrasRules.Present(growth, null));
        Assert.StartsWith("Fügt", ExtrasRules.Present(growth with { GrowthMode = "add" }, null).Description);
        Assert.Equal("Eigene", ExtrasRules.Present(growth, "Eigene").Description);

        var carcass = growth with { Kind = ExtrasOfferKind.Carcass, Bones = true };
        Assert.Contains("Skelett", ExtrasRules.Present(carcass, null).Description);
        Assert.Contains("Nahrung", ExtrasRules.Present(carcass with { Bones = null }, null).Description);
        Assert.Equal("", ExtrasRules.Present(growth with { Kind = ExtrasOfferKind.TopRank }, null).Description);
    }
}
