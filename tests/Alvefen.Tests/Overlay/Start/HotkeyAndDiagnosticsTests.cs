using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Start;

public class HotkeyAndDiagnosticsTests
{
    [Fact]
    public void A_mouse_button_press_fires_only_the_bindings_with_exactly_the_held_modifiers()
    {
        Assert.True(MouseHotkeyMatcher.IsMouseVk(0x04) && MouseHotkeyMatcher.IsMouseVk(0x06));
        Assert.False(MouseHotkeyMatcher.IsMouseVk(0x01) || MouseHotkeyMatcher.IsMouseVk(0x70)); // left button, F1: RegisterHotKey's
        var ctrl = MouseHotkeyMatcher.Mods(alt: false, control: true, shift: false);
        var bindings = new[]
        {
            new MouseHotkeyBinding(7, 0, 0x05),
            new MouseHotkeyBinding(10, ctrl, 0x05),
            new MouseHotkeyBinding(11, ctrl, 0x06),
        };

        Assert.Equal([7], MouseHotkeyMatcher.Match(bindings, 0x05, 0));
        Assert.Equal([10], MouseHotkeyMatcher.Match(bindings, 0x05, ctrl));
        Assert.Empty(MouseHotkeyMatcher.Match(bindings, 0x05, ctrl | MouseHotkeyMatcher.Mods(false, false, true)));
        Assert.Empty(MouseHotkeyMatcher.Match(bindings, 0x04, 0));
    }

    [Fact]
    public void An_api_failure_is_recorded_without_secrets_or_query_and_named_by_its_action()
    {
        var settings = new AppSettings { DiscordName = " rex ", SteamId = "7656" };
        var entry = DiagnosticLog.RecordApiFailure(settings, "post", "/api/v1/garage/unpack?token=abc", 502,
            "Authorization: Bearer eyJhbGciOi.x-y", "session=s3cr3t; password: hunter2", serverId: "SRV-42");

        Assert.Equal(("SRV-42", "Garage Unpack", "HTTP 502", "rex"), (entry.Id, entry.Action, entry.StatusText, entry.UserText));
        Assert.Equal("/api/v1/garage/unpack", entry.Path);
        Assert.DoesNotContain("eyJhbGciOi", entry.Summary);
        Assert.DoesNotContain("s3cr3t", entry.Details);
        Assert.DoesNotContain("hunter2", entry.Details);

        var other = DiagnosticLog.RecordApiFailure(new AppSettings(), "get", "/api/v1/me/wallet", null, "down");
        Assert.Equal(("GET /api/v1/me/wallet", "Fehler", "–"), (other.Action, other.StatusText, other.UserText));
        Assert.StartsWith("LOCAL-", other.Id);
    }
}
