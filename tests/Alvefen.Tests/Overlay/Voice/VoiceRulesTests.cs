using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services.Voice;
using Xunit;
using S = Alvefen.Overlay.Services.Voice.VoiceConnectionState;

namespace Alvefen.Tests.Overlay.Voice;

public class VoiceRulesTests
{
    static VoicePeerView Peer(string id, string name, bool inGroup = false, string? speaking = null) =>
        new(id, name, 0.8, inGroup, true, false) { Speaking = speaking };

    static readonly Dictionary<HotkeyAction, string> Bindings = new()
    {
        [HotkeyAction.ToggleOverlay] = "F5",
        [HotkeyAction.MiniMap] = "Ctrl+M",
        [HotkeyAction.TabMap] = "Alt+V",
        [HotkeyAction.TabShop] = "G",
    };

    [Fact]
    public void Names_mode_follows_server_hiding_outside_the_group()
    {
        Assert.Equal(VoiceNames.Real, VoiceNames.Normalize("bogus"));
        Assert.Equal(VoiceNames.Numbered, VoiceNames.EffectiveMode("real", serverHidesNames: true, groupMember: false));
        Assert.Equal(VoiceNames.Real, VoiceNames.EffectiveMode("real", serverHidesNames: true, groupMember: true));
        Assert.Equal(VoiceNames.Hidden, VoiceNames.EffectiveMode("hidden", serverHidesNames: true, groupMember: false));
        Assert.Equal(VoiceNames.Real, VoiceNames.EffectiveMode("???", serverHidesNames: false, groupMember: false));
    }

    [Fact]
    public void Numbered_names_stay_stable_per_player()
    {
        VoiceNames.ResetForTests();
        try
        {
            string Show(VoicePeerView p, string mode = VoiceNames.Numbered) => VoiceNames.Display(p, mode, n => "Player " + n, "Someone")!;

            Assert.Equal("Player 1", Show(Peer("a", "Rex")));
            Assert.Equal("Player 2", Show(Peer("b", "Spieler")));
            Assert.Equal("Player 3", Show(Peer("c", " ")));
            Assert.Equal("Player 1", Show(Peer("z", " rex ")));
            Assert.Equal("Player 2", Show(Peer("b", "")));
            Assert.Equal("Rex", Show(Peer("a", "Rex"), "real"));
            Assert.Equal("Someone", Show(Peer("a", " "), "unknown"));
            Assert.Null(VoiceNames.Display(Peer("a", "Rex"), VoiceNames.Hidden, n => "x", "y"));
        }
        finally
        {
            VoiceNames.ResetForTests();
        }
    }

    [Fact]
    public void Hidden_nearby_list_keeps_only_group_members_without_proximity()
    {
        var peers = new[] { Peer("a", "A", true, "proximity"), Peer("b", "B", false, "group"), Peer("c", "C", true, "group") };
        Assert.Same(peers, VoiceRules.ForDisplay(peers, nearbyHidden: false));

        var shown = VoiceRules.ForDisplay(peers, nearbyHidden: true);
        Assert.Equal(["a", "c"], shown.Select(p => p.PeerId));
        Assert.All(shown, p => Assert.Equal((false, 0d), (p.Proximity, p.Volume)));
        Assert.Equal([null, "group"], shown.Select(p => p.Speaking));
    }

    [Theory]
    [InlineData(true, true, true, "mic_denied", S.Connected)]
    [InlineData(false, true, true, null, S.Reconnecting)]
    [InlineData(false, true, false, null, S.Connecting)]
    [InlineData(false, false, false, "mic_denied", S.Unavailable)]
    [InlineData(false, false, false, "socket_closed", S.Error)]
    public void Connection_state_follows_transport_then_error(bool connected, bool connecting, bool reconnecting, string? error, S state)
        => Assert.Equal(state, VoiceRules.State(connected, connecting, reconnecting, error, wanted: true));

    [Fact]
    public void Errors_count_only_while_voice_is_wanted_and_permanence_decides_the_state()
    {
        Assert.Equal(S.Disabled, VoiceRules.State(false, false, false, "socket_closed", wanted: false));
        Assert.Equal(S.Disabled, VoiceRules.State(false, false, false, "", wanted: true));
        foreach (var code in new[] { "mic_busy", "feature_voice", "license_expired", "voice_room_full", "webview_missing" })
            Assert.True(VoiceRules.IsPermanent(code), code);
        Assert.False(VoiceRules.IsPermanent("engine"));
        Assert.False(VoiceRules.IsPermanent("micro_fail"));

        Assert.True(VoiceRules.ShowsDisconnect(S.Error, voiceEnabled: true));
        Assert.True(VoiceRules.ShowsDisconnect(S.Reconnecting, voiceEnabled: false));
        Assert.False(VoiceRules.ShowsDisconnect(S.Unavailable, voiceEnabled: false));
    }

    [Theory]
    [InlineData("mic_lost", "Voice_Error_MicFailed")]
    [InlineData("engine", "Voice_Error_Engine")]
    [InlineData(null, "Voice_State_Disabled")]
    [InlineData("license_expired", "Voice_Error_NotLicensed")]
    [InlineData("mic_weird", "Voice_Error_Connection")]
    public void Error_codes_map_to_text_keys(string? code, string key) => Assert.Equal(key, VoiceRules.MessageKey(code!));

    [Theory]
    [InlineData("KeyC", null, null)]
    [InlineData("Mouse4", null, null)]
    [InlineData("Ctrl", null, "Hotkey_Error_Unsupported")]
    [InlineData("f8", null, "Voice_Ptt_Reserved")]
    [InlineData("KeyG", null, "Voice_Ptt_Reserved")]
    [InlineData("M", null, null)]
    [InlineData("KeyV", "v", "Voice_Ptt_SameAsOther")]
    [InlineData("KeyV", "KeyB", null)]
    public void Push_to_talk_key_must_be_free(string key, string? other, string? issue)
        => Assert.Equal(issue, VoiceRules.PttIssue(key, Bindings, other));

    [Fact]
    public void Group_key_may_stay_empty_but_not_clash_with_the_proximity_key()
    {
        Assert.Null(VoiceRules.GroupPttIssue(" ", Bindings, "KeyC"));
        Assert.Equal("Voice_Ptt_SameAsOther", VoiceRules.GroupPttIssue("C", Bindings, "KeyC"));
        Assert.Null(VoiceRules.DisplayGroupKey(null));
        Assert.Equal("PageUp", VoiceRules.DisplayGroupKey("pgup"));
        Assert.Equal("C", VoiceRules.DisplayKey("Keyboard"));
        Assert.Equal("X", VoiceRules.DisplayKey("keyx"));
        Assert.Equal("KeyX", VoiceRules.ToStorage("X"));
        Assert.Equal("F9", VoiceRules.ToStorage("F9"));
    }

    [Theory]
    [InlineData("KeyC", 0x43)]
    [InlineData("F1", 0x70)]
    [InlineData("pgdn", 0x22)]
    [InlineData("XButton2", 6)]
    [InlineData("F25", null)]
    [InlineData(null, null)]
    public void Push_to_talk_key_maps_to_its_virtual_key(string? key, int? vk)
    {
        Assert.Equal(vk, VoiceRules.VirtualKey(key));
        Assert.Equal(vk is >= 4 and <= 6, vk is { } v && VoiceRules.IsMouseKey(v));
    }
}
