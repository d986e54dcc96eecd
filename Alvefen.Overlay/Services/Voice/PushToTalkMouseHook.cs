using System.Runtime.InteropServices;

namespace Alvefen.Overlay.Services.Voice;

// A low-level mouse hook for the two configurable voice bindings (proximity, group). The hook
// lives on its own message-pump thread, the way Windows requires for WH_MOUSE_LL, and only
// signals binding changes through the callback; it never writes voice state itself.
public sealed class PushToTalkMouseHook : IDisposable
{
    private const int WhMouseLl = 14;
    private const uint WmQuit = 0x0012;
    public const int WmMButtonDown = 0x0207;
    public const int WmMButtonUp = 0x0208;
    public const int WmXButtonDown = 0x020B;
    public const int WmXButtonUp = 0x020C;

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    private readonly Action<int, bool> _changed; // (binding index, down)
    /// <summary>
    /// The delegate must stay referenced from a field: native code calls it for as long as the hook
    /// exists, and a delegate passed only as a temporary could be garbage-collected in that time.
    /// </summary>
    private readonly LowLevelMouseProc _proc; // kept alive for the hook thread
    private Thread? _thread;
    private uint _threadId;
    private nint _hook;
    // Written by the UI thread, read by the hook thread: an immutable array swapped in one
    // reference assignment, so a changed bind takes effect while the pump runs. A slot of 0
    // holds no mouse binding.
    private volatile int[] _buttons = [];
    /// <summary>
    /// One flag per binding index, matching the two slots of _buttons. The hook thread writes it,
    /// and so does ReleaseAll on the caller's thread.
    /// </summary>
    private readonly bool[] _down = new bool[2];

    public PushToTalkMouseHook(Action<int, bool> changed)
    {
        _changed = changed;
        _proc = HookCallback;
    }

    public bool Installed => _hook != IntPtr.Zero;
    public int LastError { get; private set; }

    // The VK a low-level mouse message maps to, or null when it is no binding we expose:
    // middle, then X1/X2 encoded in the high word of mouseData.
    public static (int Vk, bool Down)? Transition(int message, uint mouseData) => message switch
    {
        WmMButtonDown => (VoiceRules.VkMButton, true),
        WmMButtonUp => (VoiceRules.VkMButton, false),
        WmXButtonDown or WmXButtonUp => (mouseData >> 16) switch
        {
            1 => (VoiceRules.VkXButton1, message == WmXButtonDown),
            2 => (VoiceRules.VkXButton2, message == WmXButtonDown),
            _ => null,
        },
        _ => null,
    };

    // Binds (or re-binds) the two mouse buttons, releasing anything currently held first
    // so a re-bind mid-press does not orphan the old button's held state; non-mouse keys
    // are simply not watched on this hook. Returns whether the hook is usable (true
    // also when there is nothing to watch).
    public bool SetButtons(int proximityVk, int groupVk)
    {
        ReleaseAll();
        _buttons = [VoiceRules.IsMouseKey(proximityVk) ? proximityVk : 0,
                    VoiceRules.IsMouseKey(groupVk) ? groupVk : 0];
        // No thread is started when nothing is bound. A thread that is already running simply
        // picks up the new _buttons array.
        if (_buttons.All(b => b == 0) || _thread != null)
            return _buttons.All(b => b == 0) || Installed;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Alvefen voice push-to-talk (mouse)" };
        _thread.Start();
        // The wait is bounded at two seconds. If the hook is still not installed, the thread is
        // dropped so that a later SetButtons call retries.
        ready.Wait(TimeSpan.FromSeconds(2));
        if (!Installed)
        {
            _thread.Join(TimeSpan.FromSeconds(1));
            _thread = null;
        }
        return Installed;
    }

    // Releases every held binding, reporting each release through the callback.
    public void ReleaseAll()
    {
        for (var i = 0; i < _down.Length; i++)
        {
            if (!_down[i])
                continue;
            _down[i] = false;
            _changed(i, false);
        }
    }

    private void Run(ManualResetEventSlim ready)
    {
        // The id is recorded first so that Dispose can post WM_QUIT to this thread.
        _threadId = GetCurrentThreadId();
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(null), 0);
        // This must be read straight after the call, before any other interop can overwrite the
        // last error.
        LastError = _hook == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        // This is signalled on failure too, so SetButtons returns at once instead of waiting out
        // its timeout.
        ready.Set();
        if (_hook == IntPtr.Zero)
            return;
        // A low-level hook is called on the thread that installed it, so this thread must keep
        // pumping. GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        var message = (int)wParam;
        // A negative nCode must be passed on untouched.
        if (nCode >= 0 && (message is WmMButtonDown or WmMButtonUp or WmXButtonDown or WmXButtonUp))
            // MSLLHOOKSTRUCT.mouseData is the third native DWORD (offset 8) on both x86 and x64.
            if (Transition(message, (uint)Marshal.ReadInt32(lParam, 8)) is { } transition)
            {
                // The array is taken into a local once, so a swap from SetButtons cannot change it
                // partway through the loop.
                var buttons = _buttons;
                for (var i = 0; i < buttons.Length; i++)
                {
                    // When both bindings use the same button, both slots fire. An unchanged state,
                    // such as a second down, is not reported again.
                    if (buttons[i] != transition.Vk || _down[i] == transition.Down)
                        continue;
                    _down[i] = transition.Down;
                    _changed(i, transition.Down);
                }
            }
        // Every message is passed on, so the click still reaches other applications.
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        // The buttons are cleared first so the hook thread stops setting flags while they are
        // being released.
        _buttons = [];
        ReleaseAll();
        if (_thread == null)
            return;
        if (_threadId != 0)
            PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg lpMsg);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref Msg lpMsg);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
