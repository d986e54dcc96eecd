using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Tests.Overlay.AdminPanel;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminServer;

public class AdminPageParserTests
{
    [Fact]
    public void Day_cycle_page_reads_the_editor_config_and_keeps_unknown_keys_in_raw()
    {
        var payload = Rsc.Page(("DayCycleEditor", """
            {"initialConfig":{"enabled":true,"mode":"minutes","dayLengthMin":90,"nightLengthMin":30,
             "daySpeed":1,"nightSpeed":2.5,"freeze":false,"fixedTimeOfDay":null,"futureKey":"keep"}}
            """));

        var state = AldaDexAdminPageParsers.ParseDayCycle(payload)!;

        Assert.Equal(new DayCycleConfig(true, "minutes", 90, 30, 1, 2.5, false, null), state.Config);
        Assert.Equal("keep", state.Raw["futureKey"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("""{"initialConfig":{"enabled":true,"mode":"hours","dayLengthMin":90,"nightLengthMin":30,"daySpeed":1,"nightSpeed":1,"freeze":false}}""")]
    [InlineData("""{"initialConfig":{"enabled":true,"mode":"minutes","dayLengthMin":"$ff","nightLengthMin":30,"daySpeed":1,"nightSpeed":1,"freeze":false}}""")]
    [InlineData("""{"initialConfig":{"enabled":true,"mode":"minutes","dayLengthMin":90.5,"nightLengthMin":30,"daySpeed":1,"nightSpeed":1,"freeze":false}}""")]
    [InlineData("""{"config":{}}""")]
    public void Day_cycle_page_that_breaks_the_contract_reads_as_nothing(string props)
    {
        Assert.Null(AldaDexAdminPageParsers.ParseDayCycle(Rsc.Page(("DayCycleEditor", props))));
    }

    [Fact]
    public void Population_page_joins_manager_and_restore_settings_and_rejects_unknown_cap_modes()
    {
        const string restore = """
            {"initial":{"enabled":true,"roleIds":[],"steamIds":["76561198000000001"]},
             "availableRoles":[{"id":"r1","name":"Mod"},{"id":"r2"},{"name":"no id"}]}
            """;
        static string Manager(string capMode) => $$$"""
            {"nodeId":"n1","species":["Stego","Rex"],"enabled":true,"autoThreshold":40,"killEggs":true,
             "killEggsWhitelist":["Rex"],"rules":{"Stego":{"enabled":true,"capMode":"{{{capMode}}}","cap":20}},"roleIds":["r1"]}
            """;

        var state = AldaDexAdminPageParsers.ParsePopulation(
            Rsc.Page(("PopulationManager", Manager("percent")), ("PopulationRestoreSettings", restore)))!;

        Assert.Equal("n1", state.NodeId);
        Assert.Equal(new PopulationSpeciesRule(true, "percent", 20), state.Config.Rules["Stego"]);
        Assert.Equal(["Rex"], state.Config.KillEggsWhitelist);
        Assert.Equal(["76561198000000001"], state.RestoreBlock.SteamIds);
        Assert.Null(state.Board);
        Assert.Empty(state.Channels);
        Assert.Equal([new DiscordRef("r1", "Mod"), new DiscordRef("r2", "r2")], state.Roles);
        Assert.Null(AldaDexAdminPageParsers.ParsePopulation(Rsc.Page(("PopulationManager", Manager("absolute")))));
    }

    [Fact]
    public void Auto_restart_page_defaults_a_blank_timezone_to_utc()
    {
        var config = AldaDexAdminPageParsers.ParseAutoRestart(Rsc.Page(("AutoRestartEditor",
            """{"initialConfig":{"enabled":true,"times":["04:00","16:00"],"timezone":"","warnSeconds":[600,60]}}""")))!;

        Assert.Equal("UTC", config.Timezone);
        Assert.Equal(["04:00", "16:00"], config.Times);
        Assert.Equal([600, 60], config.WarnSeconds);
        Assert.Equal(("", ""), (config.WarnMessage, config.AnnounceMessage));
    }

    [Fact]
    public void Ticket_detail_reads_ticket_staff_messages_and_the_player_context()
    {
        var detail = AldaDexAdminPageParsers.ParseTicketDetail(Rsc.Page(("TicketDetail", """
            {"isOwner":false,"canManage":true,"selfUserId":"u1","staff":[{"userId":"u1","name":"Anna"},{"userId":"u2"}],
             "ticket":{"id":"ct1","number":42,"status":"open","priority":"urgent","categoryLabel":null,"assignees":[],
               "createdAt":"2025-03-01T10:00:00Z","reopenedCount":1,
               "messages":[{"id":"m1","sender":"player","senderName":null,"internal":false,"hidden":false,"body":"Hilfe","createdAt":"2025-03-01T10:00:00Z"}],
               "audit":[{"id":"a1","text":"opened","createdAt":"2025-03-01T10:00:00Z"}]},
             "player":{"steamId":"76561198000000001","discordId":"12","name":"Rex","live":{"pos":"1,2,3","online":true}}}
            """)))!;

        Assert.Equal(("42", "ct1"), (detail.Target.PageNumber, detail.Target.TicketId));
        Assert.Equal([new TicketStaff("u1", "Anna"), new TicketStaff("u2", "u2")], detail.Staff);
        Assert.Null(detail.CategoryLabel);
        Assert.Equal(("", "Hilfe"), (Assert.Single(detail.Messages).SenderName, detail.Messages[0].Body));
        Assert.Equal("", Assert.Single(detail.Audit).ActorName);
        Assert.Equal(("76561198000000001", null), (detail.Player!.SteamId, detail.Player.DiscordId));
        Assert.Equal(new AdminWorldPosition(1, 2, 3), detail.Player.Live!.Position);
    }

    private const string Filters =
        "1:I[1,[],\"TicketFilters\"]\n2:[\"$\",\"$L1\",null,{\"staff\":[{\"userId\":\"u1\",\"name\":\"Anna\"}]}]\n" +
        "3:I[2,[],\"TicketUrgentBadge\"]\n4:I[3,[],\"Link\"]\n";

    private const string GoodRow = """
        ["$","li","cabc123def456ghi7",{"children":["$","$L4",null,{"href":"/dashboard/servers/s1/tickets/12","children":[
          ["$","span",null,{"title":"2025-03-01T10:00:00.000Z","children":"vor 2 Std."}],
          ["$","span",null,{"children":"#12"}],
          ["$","div",null,{"children":[
            ["$","p",null,{"children":["Login kaputt",["$","$L3",null,{}]]}],
            ["$","p",null,{"children":["Rex"," · ","Bug"," · → ","Anna"]}]]}],
          ["$","span",null,{"children":"Offen"}]]}]}]
        """;

    [Fact]
    public void Ticket_queue_reads_each_row_once_and_a_row_it_cannot_read_fails_the_whole_queue()
    {
        var single = GoodRow.ReplaceLineEndings("");
        var page = AldaDexAdminPageParsers.ParseTicketQueue(AldaDexRscPayload.Parse(
            Filters + $"5:[\"$\",\"ul\",null,{{\"children\":[{single},{single}]}}]\n"))!;

        var row = Assert.Single(page.Rows);
        Assert.Equal(new TicketQueueRow("cabc123def456ghi7", "12", "Login kaputt", "Rex", "Bug", "Anna", "Offen", true,
            "2025-03-01T10:00:00.000Z"), row);
        Assert.Equal("Anna", Assert.Single(page.Staff).Name);

        const string unreadable = """["$","li","cxyz987uvw654rst3",{"children":["$","$L4",null,{"href":"/dashboard/servers/s1/tickets/13","children":[["$","span",null,{"children":"Nur Text"}]]}]}]""";
        Assert.Null(AldaDexAdminPageParsers.ParseTicketQueue(AldaDexRscPayload.Parse(
            Filters + $"5:[\"$\",\"ul\",null,{{\"children\":[{single},{unreadable}]}}]\n")));
    }

    [Fact]
    public void Logs_page_reads_timestamped_lines_filter_links_and_the_older_page_cursor()
    {
        var entries = """
            1:["$","ul",null,{"children":[["$","li","101",{"children":[["$","span",null,{"children":"2025-03-01 10:00:05"}],"Rex joined"]}],["$","li","102",{"children":[["$","span",null,{"children":"2025-03-01 10:01"}],["$","b",null,{"children":"Anna"}]," left"]}],["$","li","103",{"children":["kein Zeitstempel","x"]}],["$","li","101",{"children":[["$","span",null,{"children":"2025-03-01 10:00:05"}],"dup"]}]]}]

            """;
        var links = """
            2:["$","nav",null,{"children":[["$","$L9",null,{"href":"/dashboard/servers/s1/logs","children":"Alle"}],["$","$L9",null,{"href":"/dashboard/servers/s1/logs?type=login","children":"Logins"}],["$","$L9",null,{"href":"/dashboard/servers/s1/logs?type=login","children":"Logins 2"}],["$","$L9",null,{"href":"/dashboard/servers/s1/logs?type=chat_global&before=77","children":"Ältere"}],["$","$L9",null,{"href":"/dashboard/servers/s1/settings","children":"Einstellungen"}]]}]

            """;

        var page = AldaDexAdminPageParsers.ParseLogsPage(AldaDexRscPayload.Parse(entries + links))!;

        Assert.Equal([new LogEntry("101", "2025-03-01 10:00:05", "Rex joined"), new LogEntry("102", "2025-03-01 10:01", "Anna left")],
            page.Entries);
        Assert.Equal([new LogFilterOption("", "Alle"), new LogFilterOption("login", "Logins")], page.TypeOptions);
        Assert.Equal("77", page.NextBefore);
        Assert.Null(AldaDexAdminPageParsers.ParseLogsPage(AldaDexRscPayload.Parse(entries)));
    }
}
