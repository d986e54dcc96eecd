using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Overlay.Services.Voice
{
    /// <summary>A microphone as offered by the voice engine.</summary>
    public sealed record VoiceDeviceInfo(string DeviceId, string Label);

    /// <summary>Everything the voice module/perimeter displays. Immutable snapshot.</summary>
    public sealed record VoiceSnapshot(
        VoiceConnectionState State,
        bool Muted,
        bool Transmitting,
        double MicLevel,
        IReadOnlyList<VoicePeerView> Peers,
        string? ErrorCode,
        string? HearingState,
        string? GroupInviteFrom = null,
        bool DeviceFallback = false)
    {
        public static VoiceSnapshot Initial { get; } = new(
            VoiceConnectionState.Disabled, false, false, 0, [], null, null);

        /// <summary>Voice channel group-room name.</summary>
        public string? TalkChannel { get; init; }
        /// <summary>Own account is a member of that group.</summary>
        public bool InGroup { get; init; }
        /// <summary>Push-to-talk key held right now.</summary>
        public bool GroupPttDown { get; init; }
        /// <summary>Hide player names for voice, display-only.</summary>
        public bool NamesHidden { get; init; }
        /// <summary>Hide the nearby list; group members stay visible.</summary>
        public bool NearbyHidden { get; init; }
    }

    /// <summary>Display names: hidden, numbered or real. Numbers are stable per player for
    /// the session.</summary>
    public static class VoiceNames
    {
        public const string Real = "real";
        public const string Numbered = "numbered";
        public const string Hidden = "hidden";

        public static string Normalize(string mode)
            => mode is Numbered or Hidden ? mode : Real;

        /// <summary>Server-side name hiding does not apply to group members; outside the group
        /// it forces numbered names unless names are hidden locally.</summary>
        public static string EffectiveMode(string localMode, bool serverHidesNames, bool groupMember)
        {
            var mode = Normalize(localMode);
            return serverHidesNames && !groupMember && mode != Hidden ? Numbered : mode;
        }

        private static readonly Dictionary<string, int> Numbers = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new();

        /// <summary><paramref name="numbered"/> formats a number into the UI language ("Player
        /// 3"); <paramref name="neutral"/> is the fallback for a missing name ("Someone").</summary>
        public static string? Display(VoicePeerView peer, string mode,
            Func<int, string> numbered, string neutral)
        {
            mode = Normalize(mode);
            if (mode == Hidden)
            {
                return null;
            }

            var guid = mode == Numbered
                ? (string.IsNullOrWhiteSpace(peer.Name) || peer.Name == "Spieler" ? "#" + peer.PeerId : peer.Name.Trim())
                : null;
            if (guid != null)
            {
                int number;
                string result;
                lock (Gate)
                {
                    if (!Numbers.TryGetValue(guid, out number))
                    {
                        number = Numbers[guid] = Numbers.Count + 1;
                    }
                    result = numbered(number);
                }
                return result;
            }

            return string.IsNullOrWhiteSpace(peer.Name) ? neutral : peer.Name;
        }

        /// <summary>For tests: reset the mapping.</summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                Numbers.Clear();
            }
        }
    }

    /// <summary>Pure display and state rules, testable without the engine.</summary>
    public static class VoiceRules
    {
        /// <summary>What the perimeter shows of the peers. Hidden nearby list: shows the
        /// group members only, proximity off and volumes reset.</summary>
        public static IReadOnlyList<VoicePeerView> ForDisplay(
            IReadOnlyList<VoicePeerView> peers, bool nearbyHidden)
            => nearbyHidden
                // Only the group speaking flag stays.
                ? peers.Where(p => p.InGroup).Select(p => p with
                  {
                      Proximity = false, Volume = 0,
                      Speaking = p.Speaking == "group" ? "group" : null
                  }).ToList()
                : peers;

        public static VoiceConnectionState State(bool connected, bool connecting, bool reconnecting,
            string? errorCode, bool wanted)
        {
            if (connected)
            {
                return VoiceConnectionState.Connected;
            }
            if (reconnecting)
            {
                return VoiceConnectionState.Reconnecting;
            }
            if (connecting)
            {
                return VoiceConnectionState.Connecting;
            }
            if (!string.IsNullOrEmpty(errorCode) && wanted)
            {
                return IsPermanent(errorCode) ? VoiceConnectionState.Unavailable : VoiceConnectionState.Error;
            }
            return VoiceConnectionState.Disabled;
        }

        /// <summary>Whether the perimeter shows "Disconnect" instead of "Connect".</summary>
        public static bool ShowsDisconnect(VoiceConnectionState state, bool voiceEnabled)
            => voiceEnabled || state is VoiceConnectionState.Connecting
                or VoiceConnectionState.Connected or VoiceConnectionState.Reconnecting;

        public static bool IsPermanent(string code)
            => code.StartsWith("mic_", StringComparison.Ordinal)
               || code.StartsWith("feature_", StringComparison.Ordinal)
               || code.StartsWith("license_", StringComparison.Ordinal)
               || code is "voice_disabled" or "voice_room_full" or "no_server_selected"
                   or "provider_feature_unavailable" or "webview_missing"
                   or "voice_session_replaced";

        /// <summary>Error code to the UI text key.</summary>
        public static string MessageKey(string code) => code switch
        {
            "mic_denied" => "Voice_Error_MicDenied",
            "mic_missing" => "Voice_Error_NoMic",
            "mic_busy" => "Voice_Error_MicBusy",
            "mic_failed" or "mic_lost" => "Voice_Error_MicFailed",
            "voice_room_full" => "Voice_Error_RoomFull",
            "voice_session_replaced" => "Voice_Error_SessionReplaced",
            "voice_disabled" => "Voice_Error_Disabled",
            "webview_missing" or "engine" => "Voice_Error_Engine",
            "no_dino" => "Voice_Hearing_NoDino",
            "no_position" => "Voice_Hearing_NoPosition",
            "proximity_disabled" => "Voice_Hearing_ProximityOff",
            null or "" => "Voice_State_Disabled",
            _ when code.StartsWith("feature_", StringComparison.Ordinal)
                   || code.StartsWith("license_", StringComparison.Ordinal)
                   || code == "provider_feature_unavailable" => "Voice_Error_NotLicensed",
            _ => "Voice_Error_Connection"
        };

        /// <summary>Validity rule for the push-to-talk key (and the conflict version against
        /// the other). Returns message key or null.</summary>
        public static string? PttIssue(string? key, IReadOnlyDictionary<Preferences.HotkeyAction, string> bindings,
            string? otherPttKey = null)
        {
            // Preferences store letter keys as "Key" + letter.
            var name = Preferences.HotkeyRules.NormalizeKeyName(StorageToName(key ?? ""));
            if (name == null)
            {
                return "Hotkey_Error_Unsupported";
            }

            // Keys reserved by the overlay.
            if (name is "F6" or "F7" or "F8" or "F12")
            {
                return "Voice_Ptt_Reserved";
            }

            // Conflict with own Hotkey set (standalone keys only; a combo is not this key).
            foreach (var chordText in bindings.Values)
            {
                var chord = Preferences.HotkeyChord.Parse(chordText);
                if (chord != null && !chord.HasModifier && chord.Key == name)
                {
                    return "Voice_Ptt_Reserved";
                }
            }

            if (!string.IsNullOrWhiteSpace(otherPttKey)
                && Preferences.HotkeyRules.NormalizeKeyName(StorageToName(otherPttKey)) == name)
            {
                return "Voice_Ptt_SameAsOther";
            }
            return null;
        }

        /// <summary>Group key validity: empty is allowed.</summary>
        public static string? GroupPttIssue(string? key, IReadOnlyDictionary<Preferences.HotkeyAction, string> bindings,
            string? proximityPttKey)
            => string.IsNullOrWhiteSpace(key) ? null : PttIssue(key, bindings, proximityPttKey);

        /// <summary>"KeyC" to "C" (storage form to key name).</summary>
        private static string StorageToName(string? key)
        {
            var trimmed = (key ?? "").Trim();
            return trimmed.StartsWith("Key", StringComparison.OrdinalIgnoreCase)
               && trimmed.Length == 4 ? trimmed[3..] : trimmed;
        }

        /// <summary>"C" to storage "KeyC".</summary>
        public static string ToStorage(string name) => name.Length == 1 ? "Key" + name : name;

        /// <summary>Virtual-key code for push-to-talk; mouse buttons 3-5 map to 4-6.</summary>
        public static int? VirtualKey(string? key)
        {
            var name = Preferences.HotkeyRules.NormalizeKeyName(StorageToName(key ?? ""));
            if (name == null)
            {
                return null;
            }
            if (name.Length == 1)
            {
                return char.ToUpperInvariant(name[0]);
            }
            if (name[0] == 'F' && int.TryParse(name[1..], out var fn))
            {
                return 0x70 + fn - 1;
            }
            return name switch
            {
                "Space" => 0x20,
                "Tab" => 0x09,
                "Enter" => 0x0D,
                "Insert" => 0x2D,
                "Delete" => 0x2E,
                "Home" => 0x24,
                "End" => 0x23,
                "PageUp" => 0x21,
                "PageDown" => 0x22,
                "Mouse3" => 4, "Mouse4" => 5, "Mouse5" => 6,
                _ => null
            };
        }

        /// <summary>Virtual-key codes of the mouse buttons push-to-talk may use (Mouse3-5).</summary>
        public const int VkMButton = 4, VkXButton1 = 5, VkXButton2 = 6;

        /// <summary>Key is a mouse button.</summary>
        public static bool IsMouseKey(int virtualKey) => virtualKey is >= 4 and <= 6;

        public static string DisplayKey(string? key)
            => Preferences.HotkeyRules.NormalizeKeyName(StorageToName(key ?? "")) ?? "C";

        /// <summary>Group key for display; empty = not set.</summary>
        public static string? DisplayGroupKey(string? key)
            => string.IsNullOrWhiteSpace(key) ? null
                : Preferences.HotkeyRules.NormalizeKeyName(StorageToName(key));
    }
}
