using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Xunit;
using Shop = Alvefen.Overlay.Services.ShopPresentation;

namespace Alvefen.Tests.Overlay.SkinShop;

public class ShopPresentationTests
{
    static ShopSkinDto Skin(string? id = "s1", string? name = "Moss", string? species = "Stegosaurus", bool? all = false,
        double? price = 500, string? category = "Forest") => new(id, name, category, species, all, price, null, null, null);

    static OwnedSkinDto Owned(string? shopId, string? preset, bool? applied, string name = "Moss") =>
        new(preset, "Stegosaurus", name, applied, "female", null, null, shopId);

    static ShopDinoDto Dino(string gender = "female", double? price = 300, double? growth = 0.76, bool? prime = true,
        IReadOnlyList<string>? mutations = null) => new("d1", "Triceratops", gender, growth, prime, 0, price, false, mutations);

    [Fact]
    public void Owned_skin_wins_over_balance_and_price_only_blocks_when_known()
    {
        var owned = new HashSet<string> { "s1" };
        Assert.Equal(ShopItemState.Owned, Shop.SkinState(Skin(price: 9999), owned, 10));
        Assert.Equal(ShopItemState.NotEnoughPoints, Shop.SkinState(Skin(id: "s2", price: 501), owned, 500));
        Assert.Equal(ShopItemState.Available, Shop.SkinState(Skin(id: "s2", price: 500), owned, 500));
        Assert.Equal(ShopItemState.Available, Shop.SkinState(Skin(price: 9999), null, null));
        Assert.Equal(ShopItemState.Available, Shop.SkinState(Skin(id: null, price: null), owned, 0));
        Assert.Equal(ShopItemState.NotEnoughPoints, Shop.DinoState(Dino(price: 300.5), 300));
    }

    [Fact]
    public void Owned_set_merges_inventory_with_this_sessions_purchases_and_stays_unknown_without_either()
    {
        var byId = Shop.OwnedByShopId([Owned("s1", "p1", false), Owned("s1", "p2", true), Owned("s1", "p3", false), Owned(" ", "p4", true), Owned(null, "p5", true)]);
        Assert.Equal(["s1"], byId.Keys);
        Assert.Equal("p2", byId["s1"].PresetId);
        Assert.Equal("p1", Shop.OwnedByShopId([Owned("s1", "p1", null), Owned("s1", "p2", false)])["s1"].PresetId);

        Assert.Null(Shop.OwnedShopIds(null, [" ", ""]));
        Assert.Equal(["s9"], Shop.OwnedShopIds(null, ["s9", " "])!);
        Assert.Equal(new HashSet<string> { "s1", "s9" }, Shop.OwnedShopIds(byId, ["s9"])!.ToHashSet());
        Assert.Empty(Shop.OwnedShopIds(new Dictionary<string, OwnedSkinDto>(), [])!);

        Assert.Equal(OwnedSkinAction.OwnedOnly, Shop.OwnedAction(null));
        Assert.Equal(OwnedSkinAction.Active, Shop.OwnedAction(Owned("s1", null, true)));
        Assert.Equal(OwnedSkinAction.Apply, Shop.OwnedAction(Owned("s1", "p1", false)));
        Assert.Equal(OwnedSkinAction.OwnedOnly, Shop.OwnedAction(Owned("s1", " ", null)));
    }

    [Fact]
    public void Skin_title_drops_the_repeated_species_and_falls_back_when_nothing_is_left()
    {
        Assert.Equal(("Ember", "Tyrannosaurus"), Shop.SkinTitle(Skin(name: " tyrannosaurus  Ember", species: "Tyrannosaurus ")));
        Assert.Equal(("Dark Night", "Rex"), Shop.SkinTitle(Skin(name: "Dark Rex Night", species: "Rex")));
        Assert.Equal(("Tyrannosaurus", "Tyrannosaurus"), Shop.SkinTitle(Skin(name: "Tyrannosaurus", species: "Tyrannosaurus")));
        Assert.Equal(("Ember Rex", Loc.T("Shop_AllSpecies")), Shop.SkinTitle(Skin(name: "Ember Rex", species: "Rex", all: true)));
        Assert.Equal(("Rex", "Rex"), Shop.SkinTitle(Skin(name: " ", species: " Rex ")));
        Assert.Equal((Loc.T("Shop_Skin"), ""), Shop.SkinTitle(Skin(name: null, species: null)));
    }

    [Fact]
    public void Dino_and_skin_meta_show_only_known_facts()
    {
        Assert.Equal(string.Join(" · ", Loc.T("Shop_Female"), Loc.F("Shop_Growth", "76"), Loc.T("Shop_PrimeElder")), Shop.DinoMeta(Dino()));
        Assert.Equal("", Shop.DinoMeta(Dino(gender: " ", growth: null, prime: false)));
        Assert.Equal("Hermaphrodite", Shop.GenderLabel(" Hermaphrodite "));
        Assert.Equal(Loc.T("Shop_RandomGender"), Shop.GenderLabel("RANDOM"));
        Assert.Null(Shop.GenderLabel(null));

        var meta = Shop.SkinMeta(new ShopSkinDto("s", "n", null, null, null, null, 0, 4, 2));
        Assert.Equal(Loc.F("Shop_Variations", 2) + " · " + Loc.F("Shop_Patterns", 4), meta);
        Assert.Equal("a · b", Shop.SlimLine(" a ", "", null!, "b"));
        Assert.Equal("Moss\nForest\nRare", Shop.DetailsTooltip("Moss", ["Forest", " ", "Rare", "Forest ", "Moss"]));
    }

    [Fact]
    public void Prices_and_confirm_lines_round_points_and_show_the_remaining_balance()
    {
        Assert.Equal(Loc.Number(1235) + " Coins", Shop.Points(1234.6, " Coins "));
        Assert.Equal(Loc.Number(10) + " " + Loc.T("Shop_Points"), Shop.Points(10, null));

        Assert.Equal([Loc.T("Shop_PriceUnknown")], Shop.PriceLines(null, 100, null));
        Assert.Equal([Loc.F("Shop_DetailPrice", Shop.Points(300, "C"))], Shop.PriceLines(300, null, "C"));
        Assert.Equal([Loc.F("Shop_DetailPrice", Shop.Points(300, "C")), Loc.F("Shop_ConfirmBalance", Shop.Points(200, "C")),
            Loc.F("Shop_ConfirmAfter", Shop.Points(-100, "C"))], Shop.PriceLines(300, 200, "C"));

        Assert.Equal(Loc.F("Shop_ConfirmPlain", "Moss"), Shop.ConfirmMessage("Moss", null, 5, "C"));
        Assert.Equal(Loc.F("Shop_ConfirmPrice", Shop.Points(300, "C")) + "\n\n" + Loc.F("Shop_ConfirmBalance", Shop.Points(1000, "C"))
            + "\n" + Loc.F("Shop_ConfirmAfter", Shop.Points(700, "C")), Shop.ConfirmMessage("Moss", 300, 1000, "C"));
        Assert.Equal(Loc.F("Shop_ConfirmPrice", Shop.Points(300, "C")), Shop.ConfirmMessage("Moss", 300, null, "C"));
    }

    [Fact]
    public void Search_and_filters_match_names_species_genders_and_mutations()
    {
        var dino = Dino(mutations: ["Cellular Regeneration"]);
        Assert.True(Shop.MatchesDino(dino, " trice ", ShopFilter.All, null));
        Assert.True(Shop.MatchesDino(dino, Loc.T("Shop_Female"), ShopFilter.All, null));
        Assert.True(Shop.MatchesDino(dino, "cellular", ShopFilter.All, null));
        Assert.False(Shop.MatchesDino(dino, "stego", ShopFilter.All, null));
        Assert.False(Shop.MatchesDino(dino, "", ShopFilter.Owned, null));
        Assert.False(Shop.MatchesDino(dino, "", ShopFilter.Available, 10));
        Assert.True(Shop.MatchesDino(dino, "", ShopFilter.Available, null));

        var owned = new HashSet<string> { "s1" };
        Assert.True(Shop.MatchesSkin(Skin(), "forest", ShopFilter.Owned, owned, 0));
        Assert.False(Shop.MatchesSkin(Skin(), "forest", ShopFilter.Available, owned, 10_000));
        Assert.False(Shop.MatchesSkin(Skin(id: "s2"), "", ShopFilter.Available, owned, 10));
        Assert.False(Shop.MatchesSkin(Skin(), "desert", ShopFilter.All, owned, 0));
        Assert.True(Shop.MatchesOwnedSkin(Owned("s1", "p", true), " stego"));
        Assert.False(Shop.MatchesOwnedSkin(Owned("s1", "p", true), "rex"));
        Assert.True(Shop.MatchesOwnedSkin(Owned("s1", "p", true), " "));
    }
}
