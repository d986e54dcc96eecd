using Alvefen.Overlay.Models;

namespace Alvefen.Overlay.Preferences;

/// <summary>Profiles every hotkey setting per Steam account, so several accounts signed in
/// on one PC each keep their own bindings.</summary>
public static class HotkeyProfiles
{
    /// <summary>Opaque, stable profile key for a Steam id: the lower-case hex of the first
    /// 12 bytes of a salted SHA-256 of the id. The steam id itself never becomes a path or
    /// property name.</summary>
    public static string AccountKey(string? steamId)
    {
        var id = steamId?.Trim();
        // A blank id or "-" yields "", which Activate treats as "keep the current bindings".
        if (string.IsNullOrEmpty(id) || id == "-")
            return "";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("alvefen-hotkeys|" + id));
        // 12 bytes give a 24-character key.
        return Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
    }

    /// <summary>Activate the profile for <paramref name="steamId"/>: store the current
    /// account's bindings, then apply (or create) the target profile. Applying a profile
    /// rewrites the flat hotkey settings but never touches the profile store, so later
    /// account switches cannot corrupt it.</summary>
    public static void Activate(AppSettings settings, string steamId)
    {
        var key = AccountKey(steamId);
        if (key.Length == 0 || key == settings.ActiveHotkeyProfile)
            return;
        // This must run before Apply. Apply overwrites the flat settings, so the outgoing
        // account's unsaved edits would otherwise be lost.
        StoreActive(settings);
        settings.HotkeyProfiles ??= new(StringComparer.Ordinal);
        if (!settings.HotkeyProfiles.TryGetValue(key, out var profile))
        {
            // StoreActive has already added an entry whenever a profile was active. That means the
            // store is empty only when no account was ever active, and only then do the existing
            // flat bindings migrate.
            profile = settings.HotkeyProfiles.Count == 0
                ? Capture(settings)                 // migration for the first account seen
                : HotkeyProfile.NewAccount();       // later accounts start unbound
            settings.HotkeyProfiles[key] = profile;
        }
        Apply(profile, settings);
        // The active key is set only after Apply, so StoreActive never snapshots the new account
        // under the old key.
        settings.ActiveHotkeyProfile = key;
    }

    /// <summary>Snapshot the live bindings into the active account's profile.</summary>
    public static void StoreActive(AppSettings settings)
    {
        if (string.IsNullOrEmpty(settings.ActiveHotkeyProfile))
            return;
        settings.HotkeyProfiles ??= new(StringComparer.Ordinal);
        settings.HotkeyProfiles[settings.ActiveHotkeyProfile] = Capture(settings);
    }

    /// <summary>Defensive copies: the profile store must never share dictionaries with the
    /// live settings (a stray mutation would leak across accounts).</summary>
    private static HotkeyProfile Capture(AppSettings s) => new()
    {
        ToggleOverlay = s.ToggleOverlayHotkey ?? "",
        MiniMap = s.MiniMapHotkey ?? "",
        Exit = s.ExitHotkey ?? "",
        Tabs = new(s.TabHotkeys ?? [], StringComparer.OrdinalIgnoreCase),
        Admin = HotkeyRules.EffectiveAdmin(s.AdminHotkey),
        PlayerWheel = s.PlayerWheelHotkey ?? "",
        AdminWheel = s.AdminWheelHotkey ?? "",
        Wheel = ActionWheelRules.Normalize(s.ActionWheel),
        AdminWheelConfig = ActionWheelRules.Normalize(s.AdminWheel),
        PushToTalk = s.PushToTalkKey ?? "KeyC",
        GroupPushToTalk = s.GroupPushToTalkKey ?? "",
        VoiceNameMode = Services.Voice.VoiceNames.Normalize(s.VoiceNameMode),
        WydalaniePoop = s.WydalaniePoopHotkey ?? "",
        WydalanieStop = s.WydalanieStopHotkey ?? ""
    };

    private static void Apply(HotkeyProfile p, AppSettings s)
    {
        s.ToggleOverlayHotkey = p.ToggleOverlay ?? "";
        s.MiniMapHotkey = p.MiniMap ?? "";
        s.ExitHotkey = p.Exit ?? "";
        // NormalizeTabs builds a fresh dictionary, so the live settings never share the profile's
        // map.
        s.TabHotkeys = NormalizeTabs(p.Tabs);
        s.AdminHotkey = HotkeyRules.EffectiveAdmin(p.Admin);
        s.PlayerWheelHotkey = p.PlayerWheel ?? "";
        s.AdminWheelHotkey = p.AdminWheel ?? "";
        s.ActionWheel = ActionWheelRules.Normalize(p.Wheel);
        s.AdminWheel = ActionWheelRules.Normalize(p.AdminWheelConfig);
        // A legacy profile snapshot predating the voice settings must never clobber the
        // live values.
        if (p.PushToTalk is not null) s.PushToTalkKey = p.PushToTalk.Length == 0 ? "KeyC" : p.PushToTalk;
        // Unlike push-to-talk, an empty group key is applied as is and leaves it unbound.
        if (p.GroupPushToTalk is not null) s.GroupPushToTalkKey = p.GroupPushToTalk;
        if (p.VoiceNameMode is not null) s.VoiceNameMode = Services.Voice.VoiceNames.Normalize(p.VoiceNameMode);
        s.WydalaniePoopHotkey = p.WydalaniePoop ?? "";
        s.WydalanieStopHotkey = p.WydalanieStop ?? "";
    }

    /// <summary>The live binding of every hotkey action.</summary>
    public static IReadOnlyDictionary<HotkeyAction, string> Bindings(AppSettings s) =>
        HotkeyRules.Actions.ToDictionary(
            a => a,
            a => a switch
            {
                HotkeyAction.ToggleOverlay => s.ToggleOverlayHotkey ?? "",
                HotkeyAction.MiniMap => s.MiniMapHotkey ?? "",
                HotkeyAction.Exit => s.ExitHotkey ?? "",
                HotkeyAction.PlayerWheel => s.PlayerWheelHotkey ?? "",
                HotkeyAction.WydalaniePoop => s.WydalaniePoopHotkey ?? "",
                HotkeyAction.WydalanieStop => s.WydalanieStopHotkey ?? "",
                _ => s.TabHotkeys?.GetValueOrDefault(HotkeyRules.TabKey(a)) ?? ""
            });

    /// <summary>The profile's tab map with the known tab keys only (stale keys and blank
    /// bindings are dropped).</summary>
    public static Dictionary<string, string> NormalizeTabs(IReadOnlyDictionary<string, string>? tabs)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null map is treated as empty.
        foreach (var (tab, binding) in tabs ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(binding) || HotkeyRules.TabAction(tab) is null)
                continue;
            // The key is stored under its TabKeys spelling, so entries differing only in case
            // collapse and the later one wins.
            var canonical = HotkeyRules.TabKeys.First(t => string.Equals(t, tab, StringComparison.OrdinalIgnoreCase));
            result[canonical] = binding.Trim();
        }
        return result;
    }
}
