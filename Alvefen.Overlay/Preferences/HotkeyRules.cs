/*
 * Holds the rules for overlay hotkeys: default bindings, the mapping between tab names and tab
 * actions, key-name normalization, and the checks that accept, warn about or reject a chord.
 * FromKeyEvent and FromMouseButton turn a WPF input event into a HotkeyChord through KeyName or
 * MouseButtonName, then run Check to attach a message key. Validate walks Actions in order, parses
 * each binding with HotkeyChord.Parse, applies the admin reservations and Check, then runs a
 * second pass for duplicates. ValidateAdmin and ValidateAdminWheel test one candidate against the
 * bindings, each other and the push-to-talk keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Overlay.Preferences;

public static class HotkeyRules
{
    /// <summary>Default bindings of the core actions.</summary>
    public static readonly IReadOnlyDictionary<HotkeyAction, string> Defaults = new Dictionary<HotkeyAction, string>
    {
        [HotkeyAction.ToggleOverlay] = "F5",
        [HotkeyAction.MiniMap] = "F9",
        [HotkeyAction.Exit] = "Ctrl+Shift+Q",
    };

    /// <summary>Tab keys, in the order of <see cref="TabActions"/>.</summary>
    public static readonly IReadOnlyList<string> TabKeys = new[] { "dashboard", "storage", "shop", "map", "quests", "groups" };

    /// <summary>
    /// Index-aligned with TabKeys, because TabAction maps a name to an action through this shared
    /// index.
    /// </summary>
    public static readonly IReadOnlyList<HotkeyAction> TabActions =
        [
            HotkeyAction.TabDashboard,
            HotkeyAction.TabStorage,
            HotkeyAction.TabShop,
            HotkeyAction.TabMap,
            HotkeyAction.TabQuests,
            HotkeyAction.TabGroups
        ];

    public static readonly IReadOnlyList<HotkeyAction> WydalanieHotkeyActions =
        [HotkeyAction.WydalaniePoop, HotkeyAction.WydalanieStop];

    /// <summary>
    /// Four core actions, then the two Wydalanie actions, then the six tabs, for twelve in all.
    /// Validate and ValidateAdmin see only these actions, and their issues come out in this order.
    /// </summary>
    public static readonly IReadOnlyList<HotkeyAction> Actions =
        new[]
        {
            HotkeyAction.ToggleOverlay,
            HotkeyAction.MiniMap,
            HotkeyAction.Exit,
            HotkeyAction.PlayerWheel,
        }.Concat(WydalanieHotkeyActions).Concat(TabActions).ToArray();

    /// <summary>
    /// Both keys are reserved only when bare: Check rejects "F7" but lets "Ctrl+F7" through.
    /// </summary>
    public const string SkinEditorKey = "F7";
    public const string VoiceKey = "F6";

    /// <summary>Default admin hotkey; it can be rebound.</summary>
    public const string AdminDefault = "F8";

    /// <summary>Tab action?</summary>
    public static bool IsTab(HotkeyAction action) =>
        action >= HotkeyAction.TabDashboard && action <= HotkeyAction.TabGroups;

    /// <summary>Poop and stop hotkeys.</summary>
    public static bool IsWydalanie(HotkeyAction action) =>
        action is HotkeyAction.WydalaniePoop or HotkeyAction.WydalanieStop;

    /// <summary>Optional actions may stay unbound.</summary>
    public static bool IsOptional(HotkeyAction action) =>
        IsTab(action) || IsWydalanie(action) || action == HotkeyAction.PlayerWheel;

    /// <summary>Bindings as shown; wydalanie bindings are blanked when the feature is off.</summary>
    public static IReadOnlyDictionary<HotkeyAction, string> Shown(
        IReadOnlyDictionary<HotkeyAction, string> bindings, bool wydalanie) =>
        wydalanie
            ? bindings
            : bindings.ToDictionary(
                p => p.Key,
                p => IsWydalanie(p.Key) ? "" : p.Value);

    /// <summary>
    /// Subtracting TabDashboard's value gives the index into TabKeys, so the tab members must be
    /// consecutive in the enum and in the same order as TabKeys.
    /// </summary>
    public static string? TabKey(HotkeyAction action)
        => IsTab(action) ? TabKeys[(int)action - (int)HotkeyAction.TabDashboard] : null;

    /// <summary>
    /// The comparison ignores case, so "Shop" gives TabShop. An unknown or null name gives null.
    /// </summary>
    public static HotkeyAction? TabAction(string tab)
    {
        for (var i = 0; i < TabKeys.Count; i++)
        {
            if (string.Equals(TabKeys[i], tab, StringComparison.OrdinalIgnoreCase))
                return TabActions[i];
        }
        return null;
    }

    /// <summary>
    /// Optional actions have no default, so this gives "" and they start unbound.
    /// </summary>
    public static string DefaultOf(HotkeyAction action)
        => Defaults.TryGetValue(action, out var value) ? value : "";

    /// <summary>
    /// The discard arm returns the Quests label, so TabQuests and any action not listed here get
    /// that label.
    /// </summary>
    public static string LabelKey(HotkeyAction action) => action switch
    {
        HotkeyAction.ToggleOverlay => "Hotkey_ToggleOverlay",
        HotkeyAction.MiniMap => "Hotkey_MiniMap",
        HotkeyAction.Exit => "Hotkey_Exit",
        HotkeyAction.PlayerWheel => "Hotkey_PlayerWheel",
        HotkeyAction.TabDashboard => "Hotkey_Tab_Dashboard",
        HotkeyAction.TabStorage => "Hotkey_Tab_Storage",
        HotkeyAction.TabShop => "Hotkey_Tab_Shop",
        HotkeyAction.TabMap => "Hotkey_Tab_Map",
        HotkeyAction.TabGroups => "Hotkey_Tab_Groups",
        HotkeyAction.WydalaniePoop => "Hotkey_Wyd_Poop",
        HotkeyAction.WydalanieStop => "Hotkey_Wyd_Stop",
        _ => "Hotkey_Tab_Quests",
    };

    /// <summary>Canonical mouse key names.</summary>
    public static readonly IReadOnlyList<string> MouseKeys = ["Mouse3", "Mouse4", "Mouse5"];

    /// <summary>
    /// The match is exact and case-sensitive, so it expects the canonical names from
    /// NormalizeKeyName or MouseButtonName.
    /// </summary>
    public static bool IsMouseKey(string key) => key is "Mouse3" or "Mouse4" or "Mouse5";

    /// <summary>
    /// NormalizeKeyName matches these as its last step, ignoring case, and returns the entry in its
    /// own casing, e.g. "pageup" gives "PageUp".
    /// </summary>
    private static readonly string[] NamedKeys =
        ["Space", "Tab", "Enter", "Insert", "Delete", "Home", "End", "PageUp", "PageDown"];

    /// <summary>Canonical key name for a token; null for an unsupported key.</summary>
    public static string? NormalizeKeyName(string token)
    {
        // Upper-casing lets each alias be compared in a single case, e.g. " f5 " becomes "F5".
        var t = token.Trim().ToUpperInvariant();
        // A single letter or digit is returned upper-cased: "a" gives "A".
        if (t.Length == 1 && ((t[0] is >= 'A' and <= 'Z') || (t[0] is >= '0' and <= '9')))
            return t;
        // The number is parsed and rebuilt, so "F05" gives "F5". "F25" and "FOO" fall through to
        // the later checks.
        if (t.Length >= 2 && t[0] == 'F' && int.TryParse(t[1..], out var n) && n is >= 1 and <= 24)
            return "F" + n;
        // These aliases are tested before NamedKeys, so "RETURN" gives "Enter".
        if (t == "RETURN")
            return "Enter";
        if (t is "PGUP" or "PRIOR")
            return "PageUp";
        if (t is "PGDN" or "NEXT")
            return "PageDown";
        if (t == "DEL")
            return "Delete";
        if (t == "INS")
            return "Insert";
        // Mouse buttons, also under their Windows names.
        if (t is "MOUSE3" or "MBUTTON" or "MIDDLEMOUSE")
            return "Mouse3";
        if (t is "MOUSE4" or "XBUTTON1")
            return "Mouse4";
        if (t is "MOUSE5" or "XBUTTON2")
            return "Mouse5";
        // For a string sequence FirstOrDefault gives null when nothing matches, which marks the
        // token as unsupported.
        return NamedKeys.FirstOrDefault(k => k.Equals(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Canonical mouse button name ("Mouse3"/"Mouse4"/"Mouse5"); null if unsupported.</summary>
    public static string? MouseButtonName(System.Windows.Input.MouseButton button) => button switch
    {
        System.Windows.Input.MouseButton.Middle => "Mouse3",
        System.Windows.Input.MouseButton.XButton1 => "Mouse4",
        System.Windows.Input.MouseButton.XButton2 => "Mouse5",
        _ => null,
    };

    /// <summary>
    /// Captures a mouse button with modifiers.
    /// </summary>
    public static HotkeyCaptureResult FromMouseButton(System.Windows.Input.MouseButton button,
        System.Windows.Input.ModifierKeys modifiers)
    {
        // Left and right clicks keep the capture pending instead of failing, so an ordinary click
        // does not end it.
        var name = MouseButtonName(button);
        if (name is null)
            return HotkeyCaptureResult.Pending;

        // Only Ctrl, Alt and Shift are kept. A Windows-key modifier is dropped from the chord.
        var chord = new HotkeyChord(
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control),
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt),
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift),
            name);

        // Check needs an action, so ToggleOverlay stands in here and only the message key is used.
        // A warning gives the chord with no message. A blocking issue gives its message key. No
        // issue gives a null message through issue?.MessageKey.
        var issue = Check(chord, HotkeyAction.ToggleOverlay);
        return issue is { Blocking: false }
            ? new HotkeyCaptureResult(chord, false)
            : new HotkeyCaptureResult(chord, false, issue?.MessageKey);
    }

    /// <summary>Canonical name of a <see cref="System.Windows.Input.Key"/>; null if unsupported.</summary>
    public static string? KeyName(System.Windows.Input.Key key)
    {
        // Key.ToString gives the enum name, which for A to Z is the letter itself.
        if (key is >= System.Windows.Input.Key.A and <= System.Windows.Input.Key.Z)
            return key.ToString();
        // Offset from D0: D7 gives '0' + 7, which is "7". Numpad keys are outside this range and
        // end as null.
        if (key is >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9)
            return ((char)('0' + (key - System.Windows.Input.Key.D0))).ToString();
        // Offset from F1: F12 gives 11 + 1, which is "F12".
        if (key is >= System.Windows.Input.Key.F1 and <= System.Windows.Input.Key.F24)
            return "F" + (key - System.Windows.Input.Key.F1 + 1);
        return key switch
        {
            System.Windows.Input.Key.Space => "Space",
            System.Windows.Input.Key.Tab => "Tab",
            System.Windows.Input.Key.Enter => "Enter",
            System.Windows.Input.Key.Insert => "Insert",
            System.Windows.Input.Key.Delete => "Delete",
            System.Windows.Input.Key.Home => "Home",
            System.Windows.Input.Key.End => "End",
            System.Windows.Input.Key.PageUp => "PageUp",
            System.Windows.Input.Key.PageDown => "PageDown",
            _ => null,
        };
    }

    /// <summary>True for a modifier key on its own (Ctrl/Alt/Shift/Win/System).</summary>
    public static bool IsModifierKey(System.Windows.Input.Key key) => key is
        System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
        or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
        or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
        or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin
        or System.Windows.Input.Key.System;

    /// <summary>
    /// Captures a key press with modifiers.
    /// A modifier alone keeps the capture pending.
    /// </summary>
    public static HotkeyCaptureResult FromKeyEvent(System.Windows.Input.Key key,
        System.Windows.Input.ModifierKeys modifiers)
    {
        // Pending lets the user press Ctrl or Shift first without ending the capture.
        if (IsModifierKey(key))
            return HotkeyCaptureResult.Pending;

        // An unsupported key ends the capture with an error and no chord.
        var name = KeyName(key);
        if (name is null)
            return new HotkeyCaptureResult(null, false, "Hotkey_Error_Unsupported");

        var chord = new HotkeyChord(
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control),
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt),
            modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift),
            name);

        // As in FromMouseButton, warnings are dropped and blocking issues pass on their message
        // key.
        var issue = Check(chord, HotkeyAction.ToggleOverlay);
        return issue is { Blocking: false }
            ? new HotkeyCaptureResult(chord, false)
            : new HotkeyCaptureResult(chord, false, issue?.MessageKey);
    }

    /// <summary>
    /// Checks a single chord for reserved and system keys.
    /// </summary>
    public static HotkeyIssue? Check(HotkeyChord chord, HotkeyAction action = HotkeyAction.ToggleOverlay)
    {
        // The checks run in order and the first match wins, so a chord yields at most one issue.
        // Bare "A" and "Shift+A" both need a modifier, because Shift does not count. Bare "F8" and
        // bare "Mouse3" only warn.
        if (!chord.HasModifier && chord.Key == SkinEditorKey)
            return new HotkeyIssue(action, "Hotkey_Error_Reserved", true, SkinEditorKey);
        if (!chord.HasModifier && chord.Key == VoiceKey)
            return new HotkeyIssue(action, "Hotkey_Error_Reserved", true, VoiceKey);
        // F12 is rejected even with modifiers.
        if (chord.Key == "F12" || IsWindowsShortcut(chord))
            return new HotkeyIssue(action, "Hotkey_Error_Windows", true, chord.Canonical);
        // Without Ctrl or Alt only function keys and mouse buttons are allowed.
        if (!((chord.Key.Length >= 2 && chord.Key[0] == 'F' && char.IsDigit(chord.Key[1])) ||
              IsMouseKey(chord.Key)) &&
            !chord.Ctrl && !chord.Alt)
            return new HotkeyIssue(action, "Hotkey_Error_NeedsModifier", true, null);
        // This is non-blocking because the admin key can be rebound. Validate drops this warning
        // once the admin key is something other than F8.
        if (!chord.HasModifier && chord.Key == AdminDefault)
            return new HotkeyIssue(action, "Hotkey_Warn_Admin", false, null);
        if (!chord.HasModifier && chord.Key == "Mouse3")
            return new HotkeyIssue(action, "Hotkey_Warn_MouseMiddle", false, null);
        return null;
    }

    /// <summary>
    /// Shift is not checked, so Alt+Shift+Tab also counts as Alt+Tab.
    /// </summary>
    private static bool IsWindowsShortcut(HotkeyChord c)
    {
        // Alt+Tab, Alt+F4, Alt+Space belong to Windows.
        if (c.Alt && !c.Ctrl && c.Key is "Tab" or "F4" or "Space")
            return true;
        // Ctrl+Alt+Delete too.
        return c.Ctrl && c.Alt && c.Key == "Delete";
    }

    /// <summary>Admin hotkey in effect; the default when unset or invalid.</summary>
    public static string EffectiveAdmin(string? adminHotkey)
        => HotkeyChord.Parse(adminHotkey)?.Canonical ?? AdminDefault;

    /// <summary>
    /// Validates all bindings and returns every issue found.
    /// </summary>
    public static IReadOnlyList<HotkeyIssue> Validate(
        IReadOnlyDictionary<HotkeyAction, string> bindings,
        string? adminHotkey = null,
        string? adminWheelHotkey = null)
    {
        var issues = new List<HotkeyIssue>();
        var chords = new Dictionary<HotkeyAction, HotkeyChord>();
        // An unset or unparsable admin hotkey counts as F8 here.
        var admin = EffectiveAdmin(adminHotkey);
        // Null when unset or unparsable, which skips the admin wheel check below.
        var adminWheel = HotkeyChord.Parse(adminWheelHotkey)?.Canonical;

        foreach (var action in Actions)
        {
            // An action missing from the dictionary reads as null. Only optional actions may be
            // blank, so a blank required action goes on to parsing.
            var raw = bindings.GetValueOrDefault(action);
            if (IsOptional(action) && string.IsNullOrWhiteSpace(raw))
                continue;

            var chord = HotkeyChord.Parse(raw);
            if (chord is null)
            {
                issues.Add(new HotkeyIssue(action, "Hotkey_Error_Unsupported", true));
                continue;
            }

            // The chord is recorded before the admin checks, so a binding rejected there still
            // takes part in duplicate detection.
            chords[action] = chord;
            // Optional actions never take the admin key; the others only while it is rebound.
            if (string.Equals(chord.Canonical, admin, StringComparison.OrdinalIgnoreCase) &&
                (IsOptional(action) || admin != AdminDefault))
            {
                // Example with the admin key rebound to "Ctrl+K": any action bound to "Ctrl+K"
                // stops here. With the admin key unset, only an optional action bound to "F8"
                // stops here, and a required one goes on to Check.
                issues.Add(new HotkeyIssue(action, "Hotkey_Error_AdminReserved", true, chord.Canonical));
                continue;
            }
            // The admin wheel chord is blocked for every action, optional or not.
            if (adminWheel is not null && string.Equals(chord.Canonical, adminWheel, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new HotkeyIssue(action, "Hotkey_Error_AdminReserved", true, chord.Canonical));
                continue;
            }

            // A required action bound to bare F8 gets the admin warning only while F8 is still the
            // admin key.
            var check = Check(chord, action);
            if (check is not null &&
                !(check.MessageKey == "Hotkey_Warn_Admin" && admin != AdminDefault))
                issues.Add(check);
        }

        // Duplicates last.
        foreach (var action in Actions)
        {
            // Only bindings that parsed are compared. Blank optional bindings and unsupported ones
            // are left out.
            if (!chords.TryGetValue(action, out var chord))
                continue;
            foreach (var other in Actions)
            {
                if (other == action || !chords.TryGetValue(other, out var otherChord))
                    continue;
                if (string.Equals(otherChord.Canonical, chord.Canonical, StringComparison.OrdinalIgnoreCase))
                {
                    // Both actions of a pair are reported, each naming the other. Example:
                    // ToggleOverlay and TabMap both on "F5" give one issue each.
                    issues.Add(new HotkeyIssue(action, "Hotkey_Error_Duplicate", true, LabelKey(other)));
                    break; // One duplicate issue per action.
                }
            }
        }

        // Per-action issues come first in Actions order, then the duplicate issues.
        return issues;
    }

    /// <summary>
    /// Validates a new admin hotkey against the bindings, the admin wheel and the push-to-talk keys.
    /// </summary>
    public static HotkeyIssue? ValidateAdmin(string candidate,
        IReadOnlyDictionary<HotkeyAction, string> bindings,
        string? pushToTalkKey = null, string? adminWheelHotkey = null,
        string? groupPushToTalkKey = null)
    {
        var chord = HotkeyChord.Parse(candidate);
        if (chord is null)
            return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Unsupported", true);

        // Only blocking issues are returned, so a warned key such as bare Mouse3 is accepted.
        var issue = Check(chord, HotkeyAction.ToggleOverlay);
        if (issue is { Blocking: true })
            return issue;

        var awChord = HotkeyChord.Parse(adminWheelHotkey);
        if (awChord is not null && string.Equals(awChord.Canonical, chord.Canonical, StringComparison.OrdinalIgnoreCase))
            return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Duplicate", true, "Hotkey_AdminWheel");

        // Every action is compared, whatever its optional status, and the first clash in Actions
        // order is returned.
        foreach (var action in Actions)
        {
            var existing = HotkeyChord.Parse(bindings.GetValueOrDefault(action));
            if (existing is not null && string.Equals(existing.Canonical, chord.Canonical, StringComparison.OrdinalIgnoreCase))
                return new HotkeyIssue(action, "Hotkey_Error_Duplicate", true, LabelKey(action));
        }

        // A bare admin key must not collide with push-to-talk.
        if (!chord.HasModifier)
        {
            // A "Key" prefix is stripped when something follows it: "KeyT" gives "T", while "F9"
            // is kept. A null key becomes "", which normalizes to null and never matches.
            var ptt = pushToTalkKey is { Length: > 3 } p && p.StartsWith("Key", StringComparison.Ordinal)
                ? p[3..]
                : pushToTalkKey ?? "";
            // Push-to-talk is compared by key name alone, so this check applies only to a bare
            // admin key.
            if (NormalizeKeyName(ptt) == chord.Key)
                return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Duplicate", true, "Hotkey_PushToTalk");
        }
        // Nor with group push-to-talk.
        if (!chord.HasModifier && !string.IsNullOrWhiteSpace(groupPushToTalkKey))
        {
            // The same prefix stripping as push-to-talk; a blank group key was already skipped
            // above.
            var groupPtt = groupPushToTalkKey is { Length: > 3 } g && g.StartsWith("Key", StringComparison.Ordinal)
                ? g[3..]
                : groupPushToTalkKey;
            if (NormalizeKeyName(groupPtt) == chord.Key)
                return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Duplicate", true, "Voice_GroupPttKey");
        }

        return null;
    }

    /// <summary>
    /// Validates the admin wheel hotkey against the admin hotkey, the bindings and push-to-talk.
    /// </summary>
    public static HotkeyIssue? ValidateAdminWheel(string? candidate,
        IReadOnlyDictionary<HotkeyAction, string> bindings,
        string adminHotkey, string? pushToTalkKey = null, string? groupPushToTalkKey = null)
    {
        // Blank means unbound.
        if (string.IsNullOrWhiteSpace(candidate))
            return null;   // Unbound is allowed.

        var chord = HotkeyChord.Parse(candidate);
        if (chord is null)
            return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Unsupported", true);

        // With the admin key unset, its effective value is F8, so a wheel candidate of "F8" is
        // rejected.
        if (string.Equals(chord.Canonical, EffectiveAdmin(adminHotkey), StringComparison.OrdinalIgnoreCase))
            return new HotkeyIssue(HotkeyAction.ToggleOverlay, "Hotkey_Error_Duplicate", true, "Hotkey_Admin");

        // The admin wheel argument is null because the candidate is itself the wheel key. The
        // canonical form is passed so ValidateAdmin parses a normalized string.
        return ValidateAdmin(chord.Canonical, bindings, pushToTalkKey, null, groupPushToTalkKey);
    }

    /// <summary>Translation key for a key name; null if it has none.</summary>
    public static string? DisplayKey(string part) => part switch
    {
        "Ctrl" => "Key_Ctrl",
        "Alt" => "Key_Alt",
        "Shift" => "Key_Shift",
        "Space" => "Key_Space",
        "Tab" => "Key_Tab",
        "Enter" => "Key_Enter",
        "Insert" => "Key_Insert",
        "Delete" => "Key_Delete",
        "Home" => "Key_Home",
        "End" => "Key_End",
        "PageUp" => "Key_PageUp",
        "PageDown" => "Key_PageDown",
        "Mouse3" => "Key_Mouse3",
        "Mouse4" => "Key_Mouse4",
        "Mouse5" => "Key_Mouse5",
        _ => null,
    };
}
