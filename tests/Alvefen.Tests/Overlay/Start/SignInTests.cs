using Alvefen.Contracts;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Start;

public class SignInTests
{
    private static MeResponseDto Me(string steamId, string name, bool discordLinked, string? discordName) =>
        new(Guid.NewGuid(), steamId, name, discordLinked, discordName);

    [Fact]
    public void Apply_takes_the_account_over_and_switches_to_its_own_hotkeys()
    {
        var s = new AppSettings { ToggleOverlayHotkey = "F4" };
        AccountIdentity.Apply(s, Me("76561198000000001", "Rex", true, "rex#1"));
        Assert.Equal(("76561198000000001", "Rex", "rex#1"), (s.SteamId, s.AccountName, s.DiscordName));
        Assert.Equal(HotkeyProfiles.AccountKey("76561198000000001"), s.ActiveHotkeyProfile);
        Assert.Equal("F4", s.ToggleOverlayHotkey);                 // the first account keeps what was there

        // Another account signs in on the same PC: an unlinked Discord name is not kept,
        // and its hotkeys are its own, not the previous account's.
        AccountIdentity.Apply(s, Me("76561198000000002", "Trike", false, "stale"));
        Assert.Equal("", s.DiscordName);
        Assert.Equal(HotkeyProfiles.AccountKey("76561198000000002"), s.ActiveHotkeyProfile);
        Assert.Equal(HotkeyRules.DefaultOf(HotkeyAction.ToggleOverlay), s.ToggleOverlayHotkey);
    }

    [Theory]
    [InlineData("Rex", "rex#1", "7656", "Rex")]
    [InlineData(" ", "rex#1", "7656", "rex#1")]
    [InlineData("", "", "7656", "7656")]
    [InlineData("", "", "", "–")]
    public void Display_falls_back_from_the_account_to_discord_to_the_steam_id(string account, string discord, string steam, string expected) =>
        Assert.Equal(expected, AccountIdentity.Display(new AppSettings { AccountName = account, DiscordName = discord, SteamId = steam }));
}
