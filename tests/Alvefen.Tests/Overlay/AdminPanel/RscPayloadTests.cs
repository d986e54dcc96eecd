using System.Text;
using System.Text.Json.Nodes;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Xunit;

namespace Alvefen.Tests.Overlay.AdminPanel;

/// <summary>Writes a /player-admin flight payload as AldaDex serves it: per component one client
/// declaration row and one element row whose props are given as raw JSON.</summary>
internal static class Rsc
{
    public static string Text(params (string Component, string Props)[] parts)
    {
        var sb = new StringBuilder("0:{\"b\":\"build-7\"}\n");
        var row = 1;
        foreach (var (component, props) in parts)
        {
            var decl = row.ToString("x");
            sb.Append($"{decl}:I[{900 + row},[\"/_next/static/chunks/{component}-1a.js\"],\"{component}\"]\n");
            sb.Append($"{(row + 1):x}:[\"$\",\"$L{decl}\",null,{props}]\n");
            row += 2;
        }
        return sb.ToString();
    }

    public static AldaDexRscPayload Page(params (string Component, string Props)[] parts) =>
        AldaDexRscPayload.Parse(Text(parts));
}

public class RscPayloadTests
{
    [Fact]
    public void Component_props_resolve_text_rows_by_utf8_byte_length_and_flight_escapes()
    {
        const string note = "Grüße, Dino 🦖";
        var bytes = Encoding.UTF8.GetByteCount(note);
        var flight =
            "0:{\"b\":\"abc123\"}\n" +
            $"5:T{bytes:x},{note}" +
            "6:[\"$\",\"p\",null,{\"children\":\"x\"}]\n" +
            "7:I[11,[\"/_next/static/chunks/badge.js\"],\"UrgentBadge\"]\n" +
            "8:I[12,[\"/_next/static/chunks/editor.js\"],\"NoteEditor\"]\n" +
            "9:[\"$\",\"$L8\",null,{\"note\":\"$5\",\"price\":\"$$5\",\"when\":\"$D2025-01-02T03:04:05.000Z\"," +
            "\"gone\":\"$undefined\",\"badge\":\"$L7\",\"para\":\"$6\",\"missing\":\"$ff\",\"list\":[\"$undefined\",1]}]\n";
        var payload = AldaDexRscPayload.Parse(flight);

        var props = payload.FindComponentProps("NoteEditor")!;

        Assert.Equal("abc123", payload.BuildId);
        Assert.Equal(["/_next/static/chunks/badge.js", "/_next/static/chunks/editor.js"], payload.ChunkUrls);
        Assert.Equal(note, props["note"]!.GetValue<string>());
        Assert.Equal("$5", props["price"]!.GetValue<string>());
        Assert.Equal("2025-01-02T03:04:05.000Z", props["when"]!.GetValue<string>());
        Assert.False(props.ContainsKey("gone"));
        Assert.Equal(AldaDexRscPayload.ClientComponentPrefix + "UrgentBadge", props["badge"]!.GetValue<string>());
        Assert.Equal("x", AldaDexRscPayload.FlattenText(props["para"]));
        Assert.Equal(AldaDexRscPayload.Unresolved, props["missing"]!.GetValue<string>());
        Assert.Null(props["list"]![0]);
        Assert.True(AldaDexRscPayload.ContainsUnresolved(props));
        Assert.False(AldaDexRscPayload.ContainsUnresolved(props["list"]));
        Assert.Null(payload.FindComponentProps("OtherEditor"));
    }

    [Fact]
    public void Path_references_resolve_only_when_the_caller_opts_in()
    {
        var flight =
            "3:[\"$\",\"div\",null,{\"children\":[\"$\",\"span\",null,{\"species\":\"Stego\"}]}]\n" +
            "4:I[1,[],\"MembersManager\"]\n" +
            "5:[\"$\",\"$L4\",null,{\"species\":\"$3:props:children:props:species\",\"bad\":\"$3:props:nothing\"}]\n";
        var payload = AldaDexRscPayload.Parse(flight);

        var plain = payload.FindComponentProps("MembersManager")!;
        var resolved = payload.FindComponentProps("MembersManager", resolvePathReferences: true)!;

        Assert.Equal(AldaDexRscPayload.Unresolved, plain["species"]!.GetValue<string>());
        Assert.Equal("Stego", resolved["species"]!.GetValue<string>());
        Assert.Equal(AldaDexRscPayload.Unresolved, resolved["bad"]!.GetValue<string>());
    }
}
