using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Tests.Overlay.AdminPanel;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPlayers;

public class PlayerGarageParserTests
{
    private const string Catalog = "\"mutations\":[\"Hematophagy\",\"Reinforced Tendons\",\"Hematophagy\"]";

    private static string Current(string slot1) =>
        "\"current\":{" + string.Join(",", new[] { "slot1", "slot2", "slot3", "slot4", "parent1", "parent2", "parent3", "parent4",
            "elder1a", "elder2a", "elder3a", "elder4a", "elder1b", "elder2b", "elder3b", "elder4b" }
            .Select(k => $"\"mut_{k}\":" + (k == "slot1" ? slot1 : k == "parent2" ? "null" : k == "elder1a" ? "\" none \"" : "\"None\""))) + "}";

    [Fact]
    public void Player_page_reads_mutation_groups_against_the_catalog_plus_stamina_and_nutrition()
    {
        var state = AldaDexPlayerPageParser.Parse(Rsc.Page(
            ("LiveMutationEditor", $"{{{Catalog},{Current("\" Hematophagy \"")}}}"),
            ("PlayerGarageCard", "{\"mutations\":[\"X\"],\"species\":[\"BP_Stego_C\"]}"),
            ("StaminaEditor", "{\"stamina\":40.5,\"maxStamina\":\"100\"}"),
            ("NutritionEditor", "{\"carb\":1,\"protein\":2,\"lipid\":3}")))!;

        Assert.Equal(["Hematophagy", "Reinforced Tendons"], state.MutationCatalog);
        Assert.Equal(["Hematophagy", "None", "None", "None"], state.Current.Active);
        Assert.Equal(["None", "None", "None", "None"], state.Current.Parent);
        Assert.Equal(["None", "None", "None", "None"], state.Current.ElderA);
        Assert.Equal(["BP_Stego_C"], state.GarageSpecies);
        Assert.True(state.LiveMutationEditorPresent);
        Assert.Equal(new StaminaState(40.5, null), state.Stamina);
        Assert.Equal(new NutritionState(1, 2, 3), state.Nutrition);
    }

    [Fact]
    public void Player_page_drops_current_groups_holding_a_foreign_mutation_and_falls_back_to_the_garage_catalog()
    {
        var foreign = AldaDexPlayerPageParser.Parse(Rsc.Page(
            ("LiveMutationEditor", $"{{{Catalog},{Current("\"Cannibal\"")}}}")))!;
        var garageOnly = AldaDexPlayerPageParser.Parse(Rsc.Page(
            ("LiveMutationEditor", $"{{\"mutations\":[\"\"],{Current("\"Cannibal\"")}}}"),
            ("PlayerGarageCard", "{\"mutations\":[\"Cannibal\"]}")))!;

        Assert.Null(foreign.Current);
        Assert.Equal(["Cannibal"], garageOnly.MutationCatalog);
        Assert.Equal("Cannibal", garageOnly.Current.Active[0]);
        Assert.Null(AldaDexPlayerPageParser.Parse(Rsc.Page(("SomethingElse", "{}"))));
    }

    [Fact]
    public void Garage_rules_form_reads_role_limits_guild_and_rounded_distance_rules()
    {
        var limits = AldaDexGarageLimitsParser.Parse(Rsc.Page(("GarageRulesForm", """
            {"discordGuildId":" ","garage":{"defaultMax":3,"roleLimits":[{"roleId":"r1","max":5}],
             "parkDelaySec":29.6,"parkMinDistanceM":-1,"unparkCost":"5"}}
            """)))!;

        Assert.Equal(3, limits.DefaultMax);
        Assert.Equal(new MirrorGarageRoleLimitDto("r1", 5), Assert.Single(limits.RoleLimits));
        Assert.Null(limits.DiscordGuildId);
        Assert.Equal(new GarageServerRulesDto(30, null, null, null, null), limits.Rules);
        Assert.Null(AldaDexGarageLimitsParser.ParseProps("""{"garage":{"defaultMax":3}}""")!.Rules);
    }

    [Theory]
    [InlineData("""{"garage":{"defaultMax":-1}}""")]
    [InlineData("""{"garage":{"defaultMax":2,"roleLimits":[{"roleId":" ","max":1}]}}""")]
    [InlineData("""{"garage":{"defaultMax":2,"roleLimits":[{"roleId":"r1","max":1.5}]}}""")]
    [InlineData("not json")]
    public void Garage_rules_form_that_breaks_the_contract_reads_as_nothing(string props)
    {
        Assert.Null(AldaDexGarageLimitsParser.ParseProps(props));
    }

    [Fact]
    public void Garage_page_keeps_only_the_players_dinos_and_reads_flight_dates()
    {
        var state = AldaDexGarageMessagesParsers.ParseGarage(Rsc.Page(("GarageTable", """
            {"canEdit":true,"canAdminGarage":"yes","mutations":["Hematophagy",""],"dinos":[
              {"id":"d1","label":"Stego","steamId":"76561198000000001","gender":"Female","growth":0.75,"maxHunger":200,
               "parkedAt":"$D2025-03-01T10:00:00.000Z","active":["Hematophagy",null,"None","None"],"isPrimeElder":true},
              {"id":"d2","label":"Rex","steamId":"76561198000000002"},
              {"id":"","label":"Ghost","steamId":"76561198000000001"}]}
            """)), "76561198000000001")!;

        Assert.True(state.CanEdit);
        Assert.False(state.CanAdminGarage);
        Assert.Equal(["Hematophagy"], state.Mutations);
        var dino = Assert.Single(state.Dinos);
        Assert.Equal(("d1", "Stego", "Female", 0.75, 200.0), (dino.Id, dino.Species, dino.Gender, dino.Growth, dino.MaxHunger));
        Assert.Equal(new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero), dino.ParkedAt);
        Assert.Equal(["Hematophagy", "None", "None", "None"], dino.Active);
        Assert.Equal(["None", "None", "None", "None"], dino.ElderB);
        Assert.True(dino.IsPrimeElder);
        Assert.Null(AldaDexGarageMessagesParsers.ParseGarage(Rsc.Page(("GarageTable", """{"dinos":[]}""")), "x"));
    }

    [Fact]
    public void Messages_page_lists_only_steam_recipients_and_the_sent_messages()
    {
        var state = AldaDexGarageMessagesParsers.ParseMessages(Rsc.Page(("MessagesManager", """
            {"players":[{"steamId":"76561198000000001","name":"Rex","online":true},{"steamId":"12345","name":"Bot"},
                        {"steamId":"99561198000000001","name":"Fake"}],
             "sent":[{"id":"s1","steamId":"76561198000000001","body":"Hallo","read":true,"createdAt":"2025-03-01T10:00:00Z"},
                     {"id":"s2","steamId":"76561198000000001","createdAt":"gestern"}]}
            """)))!;

        Assert.Equal(new MessageRecipient("76561198000000001", "Rex", true), Assert.Single(state.Players));
        Assert.Equal(("Hallo", "", true), (state.Sent[0].Body, state.Sent[0].PlayerName, state.Sent[0].Read));
        Assert.NotNull(state.Sent[0].CreatedAt);
        Assert.Null(state.Sent[1].CreatedAt);
    }

    [Fact]
    public void Growth_and_carcass_pages_parse_their_config_envelopes()
    {
        var growth = ExtrasPageParsers.ParseGrowthShop("""
            {"config":{"enabled":true,"offers":[{"id":"g1","label":"+25 %","mode":"add","growth":0.25,"price":99.6,"limit":3}]}}
            """)!;
        var carcass = ExtrasPageParsers.ParseCarcass("""
            {"species":["Stego",""],"config":{"enabled":false,"cooldownSec":300,"maxPerDay":2,
             "offers":[{"id":"c1","label":"Kadaver","species":"Stego","bones":true,"price":50,"growth":0.5},
                       {"id":"c2","label":"Any","growth":1}]}}
            """)!;

        Assert.Equal(new GrowthOfferMirrorDto("g1", "+25 %", "add", 0.25, 100, 3, 0), Assert.Single(growth.Offers));
        Assert.True(growth.Enabled);
        Assert.Equal(["Stego"], carcass.Species);
        Assert.Equal((300, 2, 0.0), (carcass.CooldownSec, carcass.MaxPerDay, carcass.AheadM));
        Assert.Equal(new CarcassOfferMirrorDto("c2", "Any", "", false, 0, 1), carcass.Offers[1]);
        Assert.Null(ExtrasPageParsers.ParseGrowthShop("""{"config":{"enabled":true,"offers":[{"id":"g1","label":"x","mode":"double","growth":1}]}}"""));
        Assert.Null(ExtrasPageParsers.ParseCarcass("""{"config":{"enabled":true,"cooldownSec":0,"maxPerDay":0,"offers":[{"id":"","label":"x","growth":1}]}}"""));
    }

    [Theory]
    [InlineData(false, "1:{\"ok\":true}", false, "network_error")]
    [InlineData(true, "0:[\"$@1\"]\n1:{\"ok\":true}\n", true, null)]
    [InlineData(true, "0:[\"$@1\"]\n1:{\"ok\":false,\"error\":\"not_permitted\"}\n", false, "not_permitted")]
    [InlineData(true, "1:{\"ok\":false,\"error\":\" \"}", false, "action_rejected")]
    [InlineData(true, "1:{\"ok\":\"yes\"}", false, "unexpected_response")]
    [InlineData(true, "1:{\"ok\":tru}", false, "unexpected_response")]
    [InlineData(true, "0:[\"$@1\"]\n2:{\"ok\":true}", false, "unexpected_response")]
    public void Action_response_maps_the_result_row_to_success_or_an_error_code(bool httpOk, string flight, bool success, string? code)
    {
        var result = AldaDexAdminResponseParser.ParseActionResult(httpOk, httpOk ? 200 : 502,
            AldaDexAdminResponseParser.ExtractActionResultLine(flight));

        Assert.Equal(new AdminActionResult(success, code), result);
    }
}
