using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Xunit;

namespace Alvefen.Tests.Overlay.Preferences;

// SettingsDraft.Capture/ApplyTo go through StatusHudLayout (System.Windows types): not reachable here.
public class SettingsDraftTests
{
    static SettingsDraft Draft()
    {
        var draft = new SettingsDraft
        {
            ToggleOverlayHotkey = "F5",
            ExitHotkey = "Ctrl+Shift+Q",
            PanelOpacity = 0.9,
        };
        draft.TabHotkeys["map"] = "Ctrl+M";
        draft.Widgets["prime"] = new WidgetDraft { Visible = true, Opacity = 0.8 };
        draft.StatusHudItemsVisible["hunger"] = false;
        return draft;
    }

    [Fact]
    public void A_clone_is_the_unsaved_baseline_and_any_edit_of_the_working_copy_shows_as_a_change()
    {
        var baseline = Draft();
        var edited = baseline.Clone();
        Assert.True(edited.SameAs(baseline));

        edited.SetHotkey(HotkeyAction.TabMap, "");
        edited.Wheel.Slots[0] = "";
        edited.Widgets["prime"].Visible = false;
        edited.StatusHudItemsVisible["hunger"] = true;

        // The baseline shares nothing with the copy.
        Assert.Equal("Ctrl+M", baseline.Hotkey(HotkeyAction.TabMap));
        Assert.Equal(ActionWheelCatalog.DefaultPlayerSlots[0], baseline.Wheel.Slots[0]);
        Assert.True(baseline.Widgets["prime"].Visible);
        Assert.False(baseline.StatusHudItemsVisible["hunger"]);

        Assert.False(edited.SameAs(baseline));
    }

    [Fact]
    public void SameAs_ignores_how_a_key_is_written_and_float_noise_but_not_real_differences()
    {
        var a = Draft();
        var b = a.Clone();
        b.ExitHotkey = " shift+ctrl+q ";
        b.TabHotkeys["map"] = "ctrl+m";
        b.PushToTalkKey = "C";            // stored "KeyC" and plain "C" are the same key
        b.PanelOpacity = 0.9001;
        Assert.True(b.SameAs(a));

        Assert.False(With(a, d => d.TabHotkeys["shop"] = "Ctrl+S").SameAs(a));
        Assert.False(With(a, d => d.PanelOpacity = 0.91).SameAs(a));
        Assert.False(With(a, d => d.Widgets.Remove("prime")).SameAs(a));
        Assert.False(With(a, d => d.StatusHudItemsVisible["thirst"] = false).SameAs(a));
        Assert.False(With(a, d => d.Wheel.Mode = "toggle").SameAs(a));
    }

    static SettingsDraft With(SettingsDraft source, Action<SettingsDraft> edit)
    {
        var copy = source.Clone();
        edit(copy);
        return copy;
    }

    [Fact]
    public void Hotkeys_cover_every_action_and_an_unbound_tab_drops_its_entry()
    {
        var draft = Draft();
        foreach (var action in HotkeyRules.Actions)
            draft.SetHotkey(action, "Ctrl+" + (int)action);

        var all = draft.Hotkeys();
        Assert.Equal(HotkeyRules.Actions.Count, all.Count);
        Assert.All(HotkeyRules.Actions, a => Assert.Equal("Ctrl+" + (int)a, all[a]));
        Assert.Equal(HotkeyRules.TabKeys.Count, draft.TabHotkeys.Count);

        draft.SetHotkey(HotkeyAction.TabShop, " ");
        Assert.False(draft.TabHotkeys.ContainsKey("shop"));
        Assert.Equal("", draft.Hotkey(HotkeyAction.TabShop));
    }

    [Fact]
    public void Picking_a_profile_sets_its_values_and_editing_a_value_re_detects_the_profile()
    {
        var draft = new SettingsDraft();
        draft.ApplyProfile(PerformanceProfiles.Quality);
        Assert.Equal(new PerformanceValues("3d", 60, "full", false), draft.GetPerformanceValues());

        draft.Dino3DFps = 30;
        draft.PerformanceValueChanged();
        Assert.Equal(PerformanceProfiles.Custom, draft.PerformanceProfile);

        draft.ApplyProfile(PerformanceProfiles.Custom);   // custom keeps the current values
        Assert.Equal(new PerformanceValues("3d", 30, "full", false), draft.GetPerformanceValues());

        draft.ApplyProfile("ultra");                     // unknown falls back to balanced
        Assert.Equal(PerformanceProfiles.Balanced, draft.PerformanceProfile);
        Assert.Equal(new PerformanceValues("3d", 30, "reduced", false), draft.GetPerformanceValues());
    }

    [Fact]
    public void Detect_matches_the_profiles_and_ignores_the_fps_of_a_static_image()
    {
        Assert.Equal(PerformanceProfiles.Performance, PerformanceProfiles.Detect(new("image", 60, "reduced", true)));
        Assert.Equal(PerformanceProfiles.Custom, PerformanceProfiles.Detect(new("3d", 20, "reduced", false)));
        Assert.Equal(PerformanceProfiles.Custom, PerformanceProfiles.Detect(new("image", 30, "reduced", false)));
        Assert.All(new[] { "quality", "balanced", "performance" },
            p => Assert.Equal(p, PerformanceProfiles.Detect(PerformanceProfiles.ValuesOf(p)!)));
    }

    [Fact]
    public void Normalizers_fall_back_to_the_defaults_and_the_nearest_fps()
    {
        Assert.Equal(("balanced", "3d", "reduced"), (PerformanceProfiles.NormalizeProfile("Quality"),
            PerformanceProfiles.NormalizeRenderMode(null), PerformanceProfiles.NormalizeAnimations("FULL")));
        Assert.Equal(15, PerformanceProfiles.NormalizeFps(17));
        Assert.Equal(60, PerformanceProfiles.NormalizeFps(144));
    }

    [Fact]
    public void Refresh_intervals_slow_down_in_economy_mode_and_speed_up_only_from_the_default()
    {
        var custom = TimeSpan.FromMilliseconds(700);
        var def = PerformanceProfiles.DefaultOverlayMeInterval;

        Assert.Equal(TimeSpan.FromSeconds(1), PerformanceProfiles.OverlayMeInterval(true, def));
        Assert.Equal(def, PerformanceProfiles.OverlayMeInterval(false, def));
        Assert.Equal(TimeSpan.FromSeconds(3), PerformanceProfiles.OverlayMeInterval(true, TimeSpan.FromSeconds(3)));

        Assert.Equal((250, 500), (PerformanceProfiles.HudLiveInterval(false, def).TotalMilliseconds,
            PerformanceProfiles.HudLiveInterval(true, def).TotalMilliseconds));
        Assert.Equal(custom, PerformanceProfiles.HudLiveInterval(false, custom));
        Assert.Equal(TimeSpan.FromMilliseconds(250), PerformanceProfiles.MiniMapLiveInterval(def));
        Assert.Equal(custom, PerformanceProfiles.MiniMapLiveInterval(custom));

        Assert.Equal(TimeSpan.FromSeconds(2), PerformanceProfiles.LiveBackedOverlayMeInterval(custom));
        Assert.Equal(TimeSpan.FromSeconds(5), PerformanceProfiles.LiveBackedOverlayMeInterval(TimeSpan.FromSeconds(5)));
        Assert.Equal((TimeSpan.FromSeconds(10), TimeSpan.Zero), (PerformanceProfiles.GarageMinAge(true), PerformanceProfiles.GarageMinAge(false)));
    }
}
