using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Grabbing input means forcing the overlay window to be foreground for as long
/// as the pointer is over it, and handing focus back to the window that was in
/// front the moment the pointer leaves.
///
/// The remembered window is re-acquired on every enter, not once, because the
/// foreground window can change underneath the overlay while the pointer is on it.
/// </summary>
public static class OverlayInputFocus
{
    /// <summary>
    /// Zero means focus was not taken. Every path through Release clears it.
    /// </summary>
    private static nint _returnTo;

    private const uint GaRoot = 2;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(NativePoint point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hWnd, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    /// <summary>Read from settings; on when unset.</summary>
    private static bool Enabled => App.Settings?.OverlayTakesInputFocus ?? true;

    public static void Attach(Window window)
    {
        // Deliberately not MouseDown: the first click is what would hand focus
        // back to the game before this gets the chance.
        window.MouseEnter += (_, _) => { if (Enabled) Acquire(window); };
        // Only windows passed to Attach hand focus back on leave.
        window.MouseLeave += (_, _) => { if (Enabled) ReleaseIfLeft(window); };
    }

    public static void Acquire(Window window)
    {
        // A window hidden to the tray still has a handle, so visibility is
        // checked too.
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero || !window.IsVisible)
            return;

        var foreground = GetForegroundWindow();
        // Already our own window: nothing to take from, and no game to hand
        // back to on leave.
        if (IsOwnWindow(foreground))
            return;

        // Remembered before forcing, so leaving can hand back even if the force fails.
        _returnTo = foreground;
        ForceForeground(handle, foreground);
    }

    /// <summary>
    /// Hands focus back to the window that was in front before
    /// <see cref="Acquire"/>; the mouse path goes through
    /// <see cref="ReleaseIfLeft"/>.
    /// </summary>
    public static void Release(bool force = false)
    {
        var target = _returnTo;
        // The remembered window may have closed while the pointer was over the overlay.
        if (target == nint.Zero || !IsWindow(target))
        {
            _returnTo = nint.Zero;
            return;
        }

        // Someone else is already in front, so there is nothing left to hand
        // back to.
        if (!force && !IsOwnWindow(GetForegroundWindow()))
        {
            _returnTo = nint.Zero;
            return;
        }

        // Cleared before the call, so a second Release does nothing.
        _returnTo = nint.Zero;
        SetForegroundWindow(target);
    }

    /// <summary>
    /// MouseLeave can be reported while the pointer is still over one of our
    /// windows, while a text field has keyboard focus, or while a mouse button
    /// is held for a drag or resize. Re-checking those keeps the handback for
    /// actually leaving the overlay.
    /// </summary>
    private static void ReleaseIfLeft(Window window)
    {
        var pointerOverOwnWindow = GetCursorPos(out var point)
            && IsOwnWindow(GetAncestor(WindowFromPoint(point), GaRoot));
        var typing = FocusManager.GetFocusedElement(window) is TextBoxBase or PasswordBox
            || Keyboard.FocusedElement is TextBoxBase or PasswordBox;

        var dragging = Mouse.LeftButton == MouseButtonState.Pressed
            || Mouse.RightButton == MouseButtonState.Pressed;

        // Without a remembered window, Acquire skipped or already handed back, so there is nothing
        // to release.
        if (ShouldRelease(_returnTo != nint.Zero, pointerOverOwnWindow, typing, dragging))
            Release();
    }

    /// <summary>
    /// Kept separate so the rule can be tested without a native window.
    /// </summary>
    public static bool ShouldRelease(
        bool tookInput, bool pointerOverOwnWindow, bool typing, bool dragging)
        => tookInput && !pointerOverOwnWindow && !typing && !dragging;

    /// <summary>
    /// The foreground window can belong to this process without being the
    /// overlay window itself (the tray menu, a flyout), so ownership is decided
    /// by process rather than by handle.
    /// </summary>
    private static bool IsOwnWindow(nint hwnd)
    {
        if (hwnd == nint.Zero)
            return false;
        GetWindowThreadProcessId(hwnd, out var pid);
        // The process id comes back unsigned and is cast to compare with Environment.ProcessId.
        return (int)pid == Environment.ProcessId;
    }

    private static void ForceForeground(nint handle, nint foreground)
    {
        // The direct call can fail silently, which is why this checks the
        // result and falls through rather than trusting it.
        if (SetForegroundWindow(handle) && GetForegroundWindow() == handle)
            return;

        var overlayThread = GetCurrentThreadId();
        // GetWindowThreadProcessId returns the thread id. Its process id output is not needed
        // here.
        var foregroundThread = foreground == nint.Zero
            ? 0u
            : GetWindowThreadProcessId(foreground, out _);

        // Same thread, or nothing in front to beat: a plain retry is all there is.
        if (foregroundThread == 0 || foregroundThread == overlayThread)
        {
            SetForegroundWindow(handle);
            return;
        }

        // Windows' foreground lock keeps a process from taking focus from
        // another one, so the inputs are shared for exactly as long as the grab
        // takes.
        try
        {
            // The attach result is not checked. The finally block still detaches, so the two
            // threads never stay joined past the grab.
            AttachThreadInput(overlayThread, foregroundThread, true);
            BringWindowToTop(handle);
            SetForegroundWindow(handle);
        }
        finally
        {
            AttachThreadInput(overlayThread, foregroundThread, false);
        }
    }
}
