using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Xunit;

namespace Alvefen.Tests.Overlay.Preferences;

public class HotkeyTests
{
    static Dictionary<HotkeyAction, string> Bindings(params (HotkeyAction Action, string Key)[] extra)
    {
        var map = HotkeyRules.Actions.ToDictionary(a => a, HotkeyRules.DefaultOf);
        foreach (var (action, key) in extra)
            map[action] = key;
        return map;
    }

    static string Keys(IEnumerable<HotkeyIssue> issues) =>
        string.Join(",", issues.Select(i => $"{i.Action}:{i.MessageKey}"));

    [Fact]
    public void Default_bindings_validate_clean_and_a_stored_chord_round_trips_to_its_canonical_form()
    {
        Assert.Empty(HotkeyRules.Validate(Bindings()));

        var chord = HotkeyChord.Parse(" shift + strg + pgdn ");
        Assert.Equal(new HotkeyChord(true, false, true, "PageDown"), chord);
        Assert.Equal("Ctrl+Shift+PageDown", chord!.Canonical);
        Assert.Equal(chord, HotkeyChord.Parse(chord.Canonical));
    }

    [Theory]
    [InlineData("Ctrl+Alt+F25")]
    [InlineData("Ctrl+")]
    [InlineData("  ")]
    public void Parse_rejects_unknown_keys_and_chords_without_a_key(string? value) =>
        Assert.Null(HotkeyChord.Parse(value));

    [Theory]
    [InlineData("xbutton1", "Mouse4")]
    [InlineData("MBUTTON", "Mouse3")]
    [InlineData("return", "Enter")]
    [InlineData("prior", "PageUp")]
    [InlineData("del", "Delete")]
    [InlineData("f24", "F24")]
    [InlineData("F0", null)]
    [InlineData("Esc", null)]
    public void NormalizeKeyName_maps_aliases_and_rejects_unsupported_keys(string token, string? expected) =>
        Assert.Equal(expected, HotkeyRules.NormalizeKeyName(token));

    [Theory]
    [InlineData("F7", "Hotkey_Error_Reserved", true)]       // skin editor
    [InlineData("F6", "Hotkey_Error_Reserved", true)]       // voice
    [InlineData("Ctrl+F12", "Hotkey_Error_Windows", true)]
    [InlineData("Alt+Tab", "Hotkey_Error_Windows", true)]
    [InlineData("Ctrl+Alt+Delete", "Hotkey_Error_Windows", true)]
    [InlineData("Shift+A", "Hotkey_Error_NeedsModifier", true)]
    [InlineData("F8", "Hotkey_Warn_Admin", false)]
    [InlineData("Mouse3", "Hotkey_Warn_MouseMiddle", false)]
    [InlineData("Ctrl+F7", null, false)]                    // a modifier frees the reserved key
    [InlineData("Ctrl+Alt+Tab", null, false)]               // only Alt+Tab belongs to Windows
    [InlineData("Mouse5", null, false)]
    public void Check_blocks_reserved_and_system_keys_and_warns_on_risky_ones(string value, string? key, bool blocking)
    {
        var issue = HotkeyRules.Check(HotkeyChord.Parse(value)!);
        Assert.Equal(key, issue?.MessageKey);
        if (issue is not null)
            Assert.Equal(blocking, issue.Blocking);
    }

    [Fact]
    public void Validate_reports_unparsable_bindings_but_lets_optional_actions_stay_unbound()
    {
        var issues = HotkeyRules.Validate(Bindings((HotkeyAction.MiniMap, "Ctrl+Nope"), (HotkeyAction.ToggleOverlay, "")));

        Assert.Equal("ToggleOverlay:Hotkey_Error_Unsupported,MiniMap:Hotkey_Error_Unsupported", Keys(issues));
        Assert.All(issues, i => Assert.True(i.Blocking));
    }

    [Fact]
    public void Validate_flags_each_side_of_a_duplicate_naming_the_other_action()
    {
        var issues = HotkeyRules.Validate(Bindings((HotkeyAction.TabMap, "ctrl+shift+q")));

        Assert.Equal("Exit:Hotkey_Error_Duplicate,TabMap:Hotkey_Error_Duplicate", Keys(issues));
        Assert.Equal(["Hotkey_Tab_Map", "Hotkey_Exit"], issues.Select(i => i.Argument));
    }

    [Fact]
    public void Validate_keeps_the_admin_key_from_optional_actions_and_from_all_actions_once_rebound()
    {
        // Default admin key F8: the overlay toggle may share it (a warning), the wheel may not.
        var atDefault = HotkeyRules.Validate(Bindings((HotkeyAction.ToggleOverlay, "F8"), (HotkeyAction.PlayerWheel, "F8")));
        Assert.Contains(atDefault, i => i is { Action: HotkeyAction.ToggleOverlay, MessageKey: "Hotkey_Warn_Admin", Blocking: false });
        Assert.Contains(atDefault, i => i is { Action: HotkeyAction.PlayerWheel, MessageKey: "Hotkey_Error_AdminReserved" });

        // Rebound admin key: every action is kept off it, and F8 no longer warns.
        var rebound = HotkeyRules.Validate(Bindings((HotkeyAction.ToggleOverlay, "Ctrl+F10"), (HotkeyAction.MiniMap, "F8")), "ctrl+f10");
        Assert.Equal("ToggleOverlay:Hotkey_Error_AdminReserved", Keys(rebound));

        var wheel = HotkeyRules.Validate(Bindings((HotkeyAction.TabShop, "Alt+W")), adminWheelHotkey: "alt+w");
        Assert.Equal("TabShop:Hotkey_Error_AdminReserved", Keys(wheel));
    }

    [Fact]
    public void EffectiveAdmin_falls_back_to_the_default_for_an_unset_or_invalid_key()
    {
        Assert.Equal("F8", HotkeyRules.EffectiveAdmin(null));
        Assert.Equal("F8", HotkeyRules.EffectiveAdmin("Ctrl+???"));
        Assert.Equal("Ctrl+Alt+A", HotkeyRules.EffectiveAdmin("alt+ctrl+a"));
    }

    [Fact]
    public void ValidateAdmin_rejects_collisions_with_bindings_the_admin_wheel_and_push_to_talk()
    {
        var bindings = Bindings();
        Assert.Equal("Hotkey_Error_Unsupported", HotkeyRules.ValidateAdmin("Ctrl+", bindings)!.MessageKey);
        Assert.Equal("Hotkey_Error_Reserved", HotkeyRules.ValidateAdmin("F7", bindings)!.MessageKey);

        var binding = HotkeyRules.ValidateAdmin("F9", bindings)!;
        Assert.Equal((HotkeyAction.MiniMap, "Hotkey_Error_Duplicate", "Hotkey_MiniMap"), (binding.Action, binding.MessageKey, binding.Argument));
        Assert.Equal("Hotkey_AdminWheel", HotkeyRules.ValidateAdmin("Ctrl+F1", bindings, adminWheelHotkey: "ctrl+f1")!.Argument);
        Assert.Equal("Hotkey_PushToTalk", HotkeyRules.ValidateAdmin("F4", bindings, pushToTalkKey: "F4")!.Argument);
        Assert.Equal("Voice_GroupPttKey", HotkeyRules.ValidateAdmin("Mouse4", bindings, groupPushToTalkKey: "XButton1")!.Argument);
        // Push-to-talk only collides with a bare admin key.
        Assert.Null(HotkeyRules.ValidateAdmin("Ctrl+F4", bindings, pushToTalkKey: "F4"));
        // The default admin key warns but stays allowed.
        Assert.Null(HotkeyRules.ValidateAdmin("F8", bindings));
    }

    [Fact]
    public void ValidateAdminWheel_allows_unbound_but_not_the_admin_key()
    {
        var bindings = Bindings();
        Assert.Null(HotkeyRules.ValidateAdminWheel(" ", bindings, "F8"));
        Assert.Equal("Hotkey_Admin", HotkeyRules.ValidateAdminWheel("F8", bindings, null!)!.Argument);
        Assert.Equal("Hotkey_Admin", HotkeyRules.ValidateAdminWheel("Ctrl+A", bindings, "ctrl+a")!.Argument);
        Assert.Equal("Hotkey_Exit", HotkeyRules.ValidateAdminWheel("Ctrl+Shift+Q", bindings, "F8")!.Argument);
        Assert.Null(HotkeyRules.ValidateAdminWheel("Ctrl+W", bindings, "F8"));
    }

    [Fact]
    public void Tab_keys_and_actions_map_both_ways_and_wydalanie_bindings_hide_while_the_feature_is_off()
    {
        Assert.All(HotkeyRules.TabActions, a => Assert.Equal(a, HotkeyRules.TabAction(HotkeyRules.TabKey(a)!.ToUpperInvariant())));
        Assert.Null(HotkeyRules.TabKey(HotkeyAction.Exit));
        Assert.Null(HotkeyRules.TabAction("admin"));

        var bindings = Bindings((HotkeyAction.WydalaniePoop, "Ctrl+P"));
        Assert.Equal("", HotkeyRules.Shown(bindings, false)[HotkeyAction.WydalaniePoop]);
        Assert.Equal("F5", HotkeyRules.Shown(bindings, false)[HotkeyAction.ToggleOverlay]);
        Assert.Equal("Ctrl+P", HotkeyRules.Shown(bindings, true)[HotkeyAction.WydalaniePoop]);
    }

    [Fact]
    public void Profiles_keep_each_steam_accounts_bindings_across_switches()
    {
        var s = new AppSettings
        {
            ToggleOverlayHotkey = "F4",
            TabHotkeys = new() { ["map"] = "Ctrl+M" },
            WydalaniePoopHotkey = "Ctrl+P",
        };

        HotkeyProfiles.Activate(s, "76561198000000001");
        var first = HotkeyProfiles.AccountKey("76561198000000001");
        Assert.Equal(first, s.ActiveHotkeyProfile);
        Assert.Equal("F4", s.ToggleOverlayHotkey);                     // the first account keeps what was there

        HotkeyProfiles.Activate(s, "76561198000000002");               // a later account starts fresh
        Assert.Equal("F5", s.ToggleOverlayHotkey);
        Assert.Empty(s.TabHotkeys);
        Assert.Equal("", s.WydalaniePoopHotkey);
        s.MiniMapHotkey = "Ctrl+K";

        HotkeyProfiles.Activate(s, " 76561198000000001 ");
        Assert.Equal(("F4", "F9", "Ctrl+M", "Ctrl+P"),
            (s.ToggleOverlayHotkey, s.MiniMapHotkey, s.TabHotkeys["map"], s.WydalaniePoopHotkey));
        Assert.Equal("Ctrl+K", s.HotkeyProfiles![HotkeyProfiles.AccountKey("76561198000000002")].MiniMap);

        // The stored profile shares no dictionary with the live settings.
        s.TabHotkeys["map"] = "Ctrl+X";
        Assert.Equal("Ctrl+M", s.HotkeyProfiles[first].Tabs["map"]);
    }

    [Fact]
    public void AccountKey_is_stable_opaque_and_empty_for_no_account()
    {
        var key = HotkeyProfiles.AccountKey("76561198000000001");
        Assert.Matches("^[0-9a-f]{24}$", key);
        Assert.Equal(key, HotkeyProfiles.AccountKey(" 76561198000000001"));
        Assert.NotEqual(key, HotkeyProfiles.AccountKey("76561198000000002"));
        Assert.Equal("", HotkeyProfiles.AccountKey("-"));
        Assert.Equal("", HotkeyProfiles.AccountKey(null));
    }

    [Fact]
    public void Bindings_read_every_action_and_NormalizeTabs_drops_stale_and_blank_tabs()
    {
        var s = new AppSettings { TabHotkeys = new() { ["quests"] = "Ctrl+J" }, PlayerWheelHotkey = "Mouse4" };
        var bindings = HotkeyProfiles.Bindings(s);
        Assert.Equal(HotkeyRules.Actions.Count, bindings.Count);
        Assert.Equal("Ctrl+J", bindings[HotkeyAction.TabQuests]);
        Assert.Equal("Mouse4", bindings[HotkeyAction.PlayerWheel]);
        Assert.Equal("", bindings[HotkeyAction.TabShop]);

        var tabs = HotkeyProfiles.NormalizeTabs(new Dictionary<string, string> { ["MAP"] = " Ctrl+M ", ["old"] = "Ctrl+O", ["shop"] = " " });
        Assert.Equal(["map"], tabs.Keys);
        Assert.Equal("Ctrl+M", tabs["map"]);
    }
}
