using System.Runtime.InteropServices;

namespace Alvefen.Overlay.Services;

/// <summary>A mouse-button hotkey: <see cref="Id"/> fires when <see cref="Vk"/> (Mouse3/4/5) goes down
/// with exactly the modifiers <see cref="Mods"/> (RegisterHotKey's MOD_* bits) held.</summary>
public sealed record MouseHotkeyBinding(int Id, uint Mods, uint Vk);

/// <summary>Pure matching for mouse-button hotkeys, kept apart from the hook so it can be tested.</summary>
public static class MouseHotkeyMatcher
{
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;

    /// <summary>VK_MBUTTON, VK_XBUTTON1, VK_XBUTTON2: the buttons RegisterHotKey cannot take.</summary>
    public static bool IsMouseVk(uint vk) => vk is 0x04 or 0x05 or 0x06;

    /// <summary>The MOD_* bits for the modifier keys held.</summary>
    public static uint Mods(bool alt, bool control, bool shift) =>
        (alt ? ModAlt : 0) | (control ? ModControl : 0) | (shift ? ModShift : 0);

    /// <summary>Ids of the bindings a press of <paramref name="vk"/> with <paramref name="mods"/> held fires.</summary>
    public static IReadOnlyList<int> Match(IEnumerable<MouseHotkeyBinding> bindings, uint vk, uint mods) =>
        bindings.Where(b => b.Vk == vk && b.Mods == mods).Select(b => b.Id).ToList();
}

/// <summary>
/// Serves the mouse-button hotkeys from one shared poller thread: RegisterHotKey cannot take mouse
/// buttons, so the thread samples their state and reports each press (a button going down with
/// a binding's modifiers held) through the callback, on the poller thread; the caller marshals it.
/// The click always passes on to the game.
/// </summary>
public sealed class MouseHotkeyHook : IDisposable
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(15);
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;

    private readonly Action<int> _pressed;
    private Thread? _thread;
    private volatile bool _stop;
    // Written by the UI thread, read by the poller: swapped in one reference assignment.
    private volatile IReadOnlyList<MouseHotkeyBinding> _bindings = [];

    public MouseHotkeyHook(Action<int> pressed)
    {
        _pressed = pressed;
    }

    public bool Running => _thread is { IsAlive: true };
    /// <summary>HRESULT of the failed poller start; 0 while none failed.</summary>
    public int LastError { get; private set; }

    /// <summary>Replaces the watched bindings and starts the poller on first use. Returns whether it runs.</summary>
    public bool SetBindings(IReadOnlyList<MouseHotkeyBinding> bindings)
    {
        _bindings = bindings;
        if (Running)
            return true;
        try
        {
            _stop = false;
            _thread = new Thread(Poll) { IsBackground = true, Name = "Alvefen mouse hotkeys" };
            _thread.Start();
            LastError = 0;
            return true;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ThreadStartException)
        {
            LastError = ex.HResult;
            _thread = null;
            return false;
        }
    }

    private void Poll()
    {
        var wasDown = new HashSet<uint>();
        while (!_stop)
        {
            var bindings = _bindings;
            foreach (var vk in bindings.Select(b => b.Vk).Distinct())
            {
                if (!IsDown((int)vk))
                {
                    wasDown.Remove(vk);
                    continue;
                }
                if (!wasDown.Add(vk))
                    continue; // still held since the last sample
                var mods = MouseHotkeyMatcher.Mods(IsDown(VkMenu), IsDown(VkControl), IsDown(VkShift));
                foreach (var id in MouseHotkeyMatcher.Match(bindings, vk, mods))
                    _pressed(id);
            }
            Thread.Sleep(PollEvery);
        }
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        _bindings = [];
        _stop = true;
        _thread?.Join(TimeSpan.FromSeconds(1));
        _thread = null;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
