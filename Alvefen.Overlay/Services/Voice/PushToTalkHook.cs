/*
 * Turns one virtual key into transmit on/off signals. Install sets a system-wide low-level
 * keyboard hook. HookCallback watches that key's down and up messages and calls the changed
 * callback once per edge, tracking the held state in _down. Uninstall removes the hook and, if the
 * key was still held, reports a release, so Uninstall and Dispose leave the gate closed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Alvefen.Overlay.Services.Voice;

/// <summary>
/// Low-level keyboard hook for voice push-to-talk. RegisterHotKey cannot deliver key-UP, so
/// press and release listen on WH_KEYBOARD_LL instead. LL hook callbacks are delivered through
/// the installing thread's message loop, so that thread must keep pumping messages.
/// </summary>
public sealed class PushToTalkHook : IDisposable
{
    /// <summary>
    /// Hook id 13 is the low-level keyboard hook. The Sys variants arrive instead of plain key
    /// messages while Alt is held or when F10 is pressed, so both are handled.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x100;
    private const int WmKeyUp = 0x101;
    private const int WmSysKeyDown = 0x104;
    private const int WmSysKeyUp = 0x105;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    private readonly Action<bool> _changed;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot reclaim it while native code
    /// still holds the callback pointer.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook;
    private bool _down;

    public PushToTalkHook(int virtualKey, Action<bool> changed)
    {
        VirtualKey = virtualKey;
        _changed = changed;
        _proc = HookCallback;
    }

    public int VirtualKey { get; }
    public bool Installed => _hook != IntPtr.Zero;
    public int LastError { get; private set; }

    public bool Install()
    {
        if (_hook != IntPtr.Zero)
            return true;
        using var process = Process.GetCurrentProcess();
        // Thread id 0 makes the hook global; the handle of the process's main module is passed as
        // the hook's module.
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(process.MainModule?.ModuleName), 0);
        // The Win32 error is read right after the call, before another P/Invoke can overwrite it.
        LastError = _hook == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        return _hook != IntPtr.Zero;
    }

    public void Uninstall()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
        if (_down) // never strand a transmit gate open
        {
            _down = false;
            _changed(false);
        }
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // lParam points to a KBDLLHOOKSTRUCT whose first field is vkCode, so reading one Int32
        // gives the virtual key.
        if (nCode >= 0 && Marshal.ReadInt32(lParam) == VirtualKey)
        {
            var message = wParam.ToInt32();
            // Auto-repeat delivers key-down again while held — edge-trigger only
            if ((message == WmKeyDown || message == WmSysKeyDown) && !_down)
            {
                _down = true;
                _changed(true);
            }
            else if ((message == WmKeyUp || message == WmSysKeyUp) && _down)
            {
                _down = false;
                _changed(false);
            }
        }
        // Every event, matching or not, is passed on, so the key still reaches other applications.
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose() => Uninstall();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
