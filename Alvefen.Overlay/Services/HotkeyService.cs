/*
 * Registers global hotkeys for an overlay window from the user's settings strings and reports each
 * press as an integer id through Pressed. ParseHotkey turns a setting such as "Ctrl+Shift+F2" into
 * Win32 modifier flags and a virtual-key code; Bind sends keyboard keys to RegisterHotKey on the
 * window handle and mouse buttons to a MouseHotkeyHook poller. Presses arrive either as WM_HOTKEY
 * messages caught by WndProc or from the poller thread marshalled onto the dispatcher. The
 * constructor registers everything once, gated by a per-id permission callback; the Set*Enabled
 * methods later unbind and rebind one group at a time, and Dispose releases every id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Alvefen.Overlay.Preferences;

namespace Alvefen.Overlay.Services;

public sealed partial class HotkeyService : IDisposable
{
    /// <summary>
    /// WM_HOTKEY is the message RegisterHotKey posts; the MOD_ values are its modifier flags and
    /// are combined with bitwise OR.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private readonly nint _handle;
    private readonly HwndSource _source;
    /// <summary>
    /// Each id is both the RegisterHotKey id and the value passed to Pressed; ids 1, 4 and 5 are
    /// used as literals in the constructor, and tabs occupy FirstTabId onward, one per entry of
    /// HotkeyRules.TabKeys.
    /// </summary>
    public const int SkinEditorId = 2;
    public const int VoiceWidgetId = 6;
    public const int AdminId = 3;
    public const int FirstTabId = 10;
    public const int PlayerWheelId = 7;
    public const int AdminWheelId = 8;
    /// <summary>The poop hotkey.</summary>
    public const int WydalaniePoopId = 30;
    /// <summary>The stop hotkey.</summary>
    public const int WydalanieStopId = 31;

    /// <summary>Are a given hotkey's actions allowed right now?
    /// A denied hotkey is simply never registered, so its key passes through to the game.</summary>
    private readonly Func<int, bool> _featureAllowed;
    private readonly Alvefen.Overlay.Models.AppSettings _settings;
    /// <summary>Mouse-button hotkeys, served by <see cref="MouseHotkeyHook"/>.</summary>
    private readonly Dictionary<int, MouseHotkeyBinding> _mouseBindings = new();
    /// <summary>
    /// Created on the first mouse-button binding and disposed as soon as no mouse bindings remain.
    /// </summary>
    private MouseHotkeyHook? _mouseHook;
    /// <summary>
    /// Captured in the constructor, so mouse presses are raised on the thread that built this
    /// service.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Raised with the hotkey id, from WndProc for keyboard keys and via the dispatcher for mouse
    /// buttons.
    /// </summary>
    public event Action<int>? Pressed;
    /// <summary>
    /// Holds what was actually registered for the admin key: the configured chord, "F8",
    /// "Ctrl+Alt+F8" or "NONE".
    /// </summary>
    public string AdminHotkeyEffective { get; private set; } = "NONE";

    /// <summary>
    /// Throws for a tab name not in HotkeyRules.TabKeys; for example the second tab key yields id
    /// 11.
    /// </summary>
    public static int TabId(string tab) => FirstTabId + IndexOfTab(tab);
    /// <summary>
    /// Inverse of TabId; ids outside the tab range give null.
    /// </summary>
    public static string? TabForId(int id) => id < FirstTabId || id >= FirstTabId + HotkeyRules.TabKeys.Count
        ? null
        : HotkeyRules.TabKeys[id - FirstTabId];

    private static int IndexOfTab(string tab)
    {
        for (var i = 0; i < HotkeyRules.TabKeys.Count; i++)
            if (string.Equals(HotkeyRules.TabKeys[i], tab, StringComparison.OrdinalIgnoreCase))
                return i;

        throw new ArgumentOutOfRangeException(nameof(tab), tab, "unknown overlay tab");
    }

    public HotkeyService(nint handle, Alvefen.Overlay.Models.AppSettings settings, Func<int, bool>? featureAllowed = null)
    {
        _featureAllowed = featureAllowed ?? (_ => true);
        _settings = settings;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _handle = handle;
        _source = HwndSource.FromHwnd(handle);
        _source.AddHook(WndProc);
        // Falls back to 0x74 (F5 under KeyToVk's F-key mapping) when the setting is blank or
        // unparsable.
        RegisterConfigured(1, settings.ToggleOverlayHotkey, 0x74, 0);
        SetEnabled(2, _featureAllowed(2));
        SetEnabled(6, _featureAllowed(6));    // gadget voice overlay (F6)
        RegisterConfigured(4, settings.MiniMapHotkey, 0x78, 0);
        // Default is Ctrl+Shift with 0x51, the character code of 'Q'.
        RegisterConfigured(5, settings.ExitHotkey, 0x51, MOD_CONTROL | MOD_SHIFT);
        foreach (var tab in HotkeyRules.TabKeys)
            SetTabEnabled(tab, _featureAllowed(TabId(tab)));
        // The player wheel has no default and is not gated by the permission callback; a blank
        // setting leaves it unbound.
        var player = ParseHotkey(settings.PlayerWheelHotkey);
        if (player.vk != 0) Bind(PlayerWheelId, player.mods, player.vk);
        // Runs after the other keys are configured, and the wydalanie step reads
        // AdminHotkeyEffective, so it must come after this call.
        RegisterAdmin(settings);
        SetAdminWheelEnabled(_featureAllowed(AdminWheelId));
        // Only the poop id's permission is checked; the stop key is enabled or disabled with it.
        SetWydalanieEnabled(_featureAllowed(WydalaniePoopId));
    }

    /// <summary>Registers the poop and stop hotkeys together.</summary>
    public void SetWydalanieEnabled(bool enabled)
    {
        // Both are unbound first so repeated calls never leave a stale registration.
        Unbind(WydalaniePoopId);
        Unbind(WydalanieStopId);
        if (!enabled)
            return;

        foreach (var (id, mods, vk, taken) in WydalanieBindings(_settings, AdminHotkeyEffective))
        {
            if (taken)
                OverlayRuntimeLog.Lifetime("hotkey", $"wydalanie key skipped id={id} (already used by another hotkey)");
            else if (!Bind(id, mods, vk))
                OverlayRuntimeLog.Lifetime("hotkey", $"wydalanie key not registered id={id} vk=0x{vk:X2} mods={mods} edition={OverlayEdition.Name}");
        }
    }

    /// <summary>The two poop hotkeys to register, with a flag for a clash with a hotkey already in the plan — factored out of <see cref="SetWydalanieEnabled"/>.</summary>
    internal static IReadOnlyList<(int id, uint mods, uint vk, bool taken)> WydalanieBindings(Alvefen.Overlay.Models.AppSettings settings, string adminEffective)
    {
        // Clashes are judged against the settings, with the same defaults the constructor applies,
        // not against what actually registered; blank entries parse to (0, 0), which no real key
        // matches.
        var taken = new HashSet<(uint mods, uint vk)>
        {
            WithFallback(ParseHotkey(settings.ToggleOverlayHotkey), 0x74),
            WithFallback(ParseHotkey(settings.MiniMapHotkey), 0x78),
            WithFallback(ParseHotkey(settings.ExitHotkey), 0x51, MOD_CONTROL | MOD_SHIFT),
            ParseHotkey(settings.PlayerWheelHotkey),
            ParseHotkey(settings.AdminWheelHotkey),
            ParseHotkey(adminEffective),
            (0, 0x75), // F6 voice widget
            (0, 0x76)  // F7 skin
        };
        // Every configured tab key counts, even for tabs that are currently disabled.
        foreach (var tabKey in settings.TabHotkeys?.Values ?? Enumerable.Empty<string>())
            taken.Add(ParseHotkey(tabKey));
        // Push-to-talk keys count as bare keys without modifiers.
        foreach (var voiceKey in new[] { settings.PushToTalkKey, settings.GroupPushToTalkKey })
            if (Voice.VoiceRules.VirtualKey(voiceKey) is { } pttVk)
                taken.Add((0, (uint)pttVk));

        var result = new List<(int, uint, uint, bool)>(2);
        foreach (var (id, key) in new[] { (WydalaniePoopId, settings.WydalaniePoopHotkey), (WydalanieStopId, settings.WydalanieStopHotkey) })
        {
            var (mods, vk) = ParseHotkey(key);
            if (vk == 0)
                continue;
            // HashSet.Add returns false for an existing entry, which marks the key taken; adding
            // it also makes an identical stop key clash with the poop key. For example a poop key
            // of "F9" against the default minimap key yields (30, 0, 0x78, true).
            result.Add((id, mods, vk, !taken.Add((mods, vk))));
        }

        return result;
    }

    public void SetAdminWheelEnabled(bool enabled)
    {
        Unbind(AdminWheelId);
        if (!enabled) return;
        // No default key: a blank admin wheel setting leaves it unbound.
        var wheel = ParseHotkey(_settings.AdminWheelHotkey);
        if (wheel.vk != 0) Bind(AdminWheelId, wheel.mods, wheel.vk);
    }

    /// <summary>Main key virtual-key code (0 for a pure modifier chord or a blank value).</summary>
    public static uint MainVirtualKey(string? value)
    {
        var (_, vk) = ParseHotkey(value);
        return vk;
    }

    private void RegisterAdmin(Alvefen.Overlay.Models.AppSettings settings)
    {
        var adminEffective = HotkeyRules.EffectiveAdmin(settings.AdminHotkey);
        var bound = new[] { settings.ToggleOverlayHotkey, settings.MiniMapHotkey, settings.ExitHotkey, settings.PlayerWheelHotkey, settings.AdminWheelHotkey }
            .Concat(settings.TabHotkeys?.Values ?? Enumerable.Empty<string>())
            .Select(ParseHotkey)
            .ToArray();
        // A non-F8 admin chord is tried first; a clash with another configured key or a failed
        // registration drops through to the F8 path below.
        if (adminEffective != "F8")
        {
            var admin = ParseHotkey(adminEffective);
            // Tuple equality compares both modifiers and key, so Ctrl+F8 does not clash with a
            // plain F8.
            var adminTaken = bound.Contains(admin);
            if (!adminTaken && Bind(AdminId, admin.mods, admin.vk))
            {
                AdminHotkeyEffective = adminEffective;
                LogAdminHotkeyRegistration(adminEffective, AdminHotkeyEffective, true, false, false);
                return;
            }

            LogAdminHotkeyRegistration(adminEffective, "F8-FALLBACK", false, true, adminTaken);
        }

        // The F8 path calls RegisterHotKey directly, so failures go only to the diagnostics file;
        // plain F8 is tried, then Ctrl+Alt+F8, and otherwise the admin key stays unregistered.
        var rawTaken = bound.Contains((0U, 0x77U));
        var registered = !rawTaken && RegisterHotKey(_handle, AdminId, 0, 0x77);
        var fallback = false;
        if (registered)
        {
            AdminHotkeyEffective = "F8";
        }
        else
        {
            fallback = !bound.Contains((MOD_CONTROL | MOD_ALT, 0x77U)) && RegisterHotKey(_handle, AdminId, MOD_CONTROL | MOD_ALT, 0x77);
            AdminHotkeyEffective = fallback ? "Ctrl+Alt+F8" : "NONE";
        }

        // The requested value is logged as "F8" here even when a different chord was configured
        // and failed above.
        LogAdminHotkeyRegistration("F8", AdminHotkeyEffective, registered | fallback, fallback, rawTaken);
    }

    /// <summary>
    /// Always unbinds first, so disabling or a tab without a configured key leaves the id free.
    /// </summary>
    public void SetTabEnabled(string tab, bool enabled)
    {
        var id = TabId(tab);
        Unbind(id);
        if (!enabled || _settings.TabHotkeys == null || !_settings.TabHotkeys.TryGetValue(tab, out var key))
            return;

        var (mods, vk) = ParseHotkey(key);
        if (vk != 0) Bind(id, mods, vk);
    }

    /// <summary>Keyboard hotkey → WM_HOTKEY; a mouse-button one (Mouse3/4/5) → further binding of the
    /// shared poller thread (<see cref="MouseHotkeyHook"/>).</summary>
    private bool Bind(int id, uint mods, uint vk)
    {
        // A zero key code registers nothing and returns false without logging.
        if (vk == 0) return false;
        if (!MouseHotkeyMatcher.IsMouseVk(vk)) return Register(id, mods, vk);

        // Replaces any earlier mouse binding under the same id, then the whole set is pushed to
        // the hook.
        _mouseBindings[id] = new MouseHotkeyBinding(id, mods, vk);
        return SyncMouseHook();
    }

    private void Unbind(int id)
    {
        // Called for every id, including mouse-only ones, and its result is ignored.
        UnregisterHotKey(_handle, id);
        if (_mouseBindings.Remove(id)) SyncMouseHook();
    }

    private bool SyncMouseHook()
    {
        if (_mouseBindings.Count == 0)
        {
            _mouseHook?.Dispose();
            _mouseHook = null;
            return true;
        }

        // poller thread → UI thread
        _mouseHook ??= new MouseHotkeyHook(id => _dispatcher.BeginInvoke(() => Pressed?.Invoke(id)));
        // The hook receives a fresh list, so later dictionary edits don't change what it holds.
        var ok = _mouseHook.SetBindings(_mouseBindings.Values.ToList());
        if (!ok)
            OverlayRuntimeLog.Lifetime("hotkey", $"mouse hook install failed error={_mouseHook.LastError} edition={OverlayEdition.Name}");
        return ok;
    }

    /// <summary>
    /// Best effort: any file error is swallowed so diagnostics cannot interrupt hotkey
    /// registration.
    /// </summary>
    private static void LogAdminHotkeyRegistration(string requested, string effective, bool registerResult, bool fallback, bool conflict)
    {
        try
        {
            var path = Path.Combine(OverlayEdition.LogsDir, "admin-diagnostics.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ADMIN HOTKEY REGISTER: Requested={requested} Effective={effective} RegisterResult={registerResult} Fallback={fallback} Conflict={conflict}\n");
        }
        catch { }
    }

    private void RegisterConfigured(int id, string value, uint fallbackVk, uint fallbackMods = 0)
    {
        var (mods, vk) = ParseHotkey(value);
        // Only a missing key code triggers the default, and then the default modifiers replace any
        // parsed ones.
        if (vk == 0)
        {
            vk = fallbackVk;
            mods = fallbackMods;
        }

        Bind(id, mods, vk);
    }

    private bool Register(int id, uint mods, uint vk)
    {
        var registered = RegisterHotKey(_handle, id, mods, vk);
        if (!registered)
            OverlayRuntimeLog.Lifetime("hotkey", $"register failed id={id} vk=0x{vk:X2} mods={mods} edition={OverlayEdition.Name} (key held by another program, e.g. a second overlay)");
        return registered;
    }

    /// <summary>
    /// Example: "ctrl+shift+f2" gives mods 0x0006 and vk 0x71. Each non-modifier token overwrites
    /// vk, so the last one decides, and an unrecognised last token leaves vk at 0.
    /// </summary>
    internal static (uint mods, uint vk) ParseHotkey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (0, 0);

        uint mods = 0;
        uint vk = 0;
        foreach (var part in value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = part.Trim().ToUpperInvariant();
            if (p is "CTRL" or "CONTROL") mods |= MOD_CONTROL;
            else if (p == "SHIFT") mods |= MOD_SHIFT;
            else if (p == "ALT") mods |= MOD_ALT;
            else vk = KeyToVk(p);
        }

        return (mods, vk);
    }

    private static uint KeyToVk(string key)
    {
        // Callers pass uppercased text, so a single letter or digit is its own virtual-key code.
        if (key.Length == 1 && key[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') return key[0];
        // F1 to F24 map to 0x70 to 0x87; "F25" or a lone "F" falls through to the table and yields
        // 0.
        if (key.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24) return (uint)(0x70 + f - 1);
        return key switch
        {
            "ESC" or "ESCAPE" => 0x1B,
            "SPACE" => 0x20,
            "TAB" => 0x09,
            "RETURN" or "ENTER" => 0x0D,
            "INSERT" => 0x2D,
            "DELETE" => 0x2E,
            "HOME" => 0x24,
            "END" => 0x23,
            "PAGEUP" => 0x21,
            "PAGEDOWN" => 0x22,
            "MOUSE3" => 0x04,
            "MOUSE4" => 0x05,
            "MOUSE5" => 0x06,
            _ => 0
        };
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            handled = true;
            // wParam carries the id given to RegisterHotKey.
            Pressed?.Invoke(wParam.ToInt32());
        }

        return nint.Zero;
    }

    /// <summary>
    /// Only the skin editor (F7) and voice widget (F6) ids are handled, with fixed keys; other ids
    /// are ignored.
    /// </summary>
    public void SetEnabled(int id, bool enabled)
    {
        if (id == SkinEditorId)
        {
            UnregisterHotKey(_handle, SkinEditorId);
            if (enabled) Register(SkinEditorId, 0, 0x76);
        }
        else if (id == VoiceWidgetId)
        {
            UnregisterHotKey(_handle, VoiceWidgetId);
            if (enabled) Register(VoiceWidgetId, 0, 0x75);
        }
    }

    public void Dispose()
    {
        // Covers every fixed id from 1 to AdminWheelId, then the tab ids and the two wydalanie
        // ids.
        for (var id = 1; id <= AdminWheelId; id++)
            UnregisterHotKey(_handle, id);
        foreach (var tab in HotkeyRules.TabKeys)
            UnregisterHotKey(_handle, TabId(tab));
        UnregisterHotKey(_handle, WydalaniePoopId);
        UnregisterHotKey(_handle, WydalanieStopId);
        // Mouse bindings are cleared directly instead of through Unbind, and the hook is then
        // disposed once.
        _mouseBindings.Clear();
        _mouseHook?.Dispose();
        _mouseHook = null;
        _source.RemoveHook(WndProc);
    }

    /// <summary>0 means "no parsed key" → falls back to the named default.</summary>
    internal static (uint, uint) WithFallback((uint mods, uint vk) parsed, uint vk, uint mods = 0)
        => parsed.vk != 0 ? parsed : (mods, vk);
}
