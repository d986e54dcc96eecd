using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Alvefen.Overlay;

internal static class SkinWindowDrag
{
    /// <summary>True when the element the mouse-down landed on is — or is inside — an
    /// interactive control (button, checkbox, editable label, …) between it and the header:
    /// a drag must not start and steal the click. Walks the visual tree first, then the logical one.</summary>
    public static bool IsInteractive(DependencyObject source, DependencyObject header)
    {
        // The walk stops at the header, so only controls below it can block a drag.
        for (var node = source; node != null && !ReferenceEquals(node, header); node = ParentOf(node))
        {
            if (node is ButtonBase or TextBoxBase or PasswordBox or System.Windows.Controls.Primitives.Selector or System.Windows.Controls.Slider or System.Windows.Controls.Primitives.Thumb or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Documents.Hyperlink or System.Windows.Controls.ComboBoxItem)
            {
                return true;
            }
        }
        return false;
    }

    private static DependencyObject? ParentOf(DependencyObject node)
    {
        // Content elements such as Hyperlink are not Visuals and have only a logical parent. A
        // Visual with no visual parent also falls back to its logical parent.
        return node is Visual or System.Windows.Media.Media3D.Visual3D ? (VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)) : LogicalTreeHelper.GetParent(node);
    }

    /// <summary>Keeps at least a grip-width of the title bar reachable on every desktop, so a
    /// window can never be shoved fully off-screen by a drag or a stored position.</summary>
    public static (double Left, double Top) KeepReachable(double left, double top, double width, Rect desktop, double grip = 120d, double headerHeight = 48d)
    {
        // Desktop 0–1920, width 800, grip 120: left stays within [-680, 1800], so at least 120 px
        // of the window stays on screen.
        left = Math.Clamp(left, desktop.Left - width + grip, Math.Max(desktop.Left, desktop.Right - grip));
        // The top never rises above the desktop, and at least headerHeight stays above the bottom
        // edge, so the title bar stays reachable.
        top = Math.Clamp(top, desktop.Top, Math.Max(desktop.Top, desktop.Bottom - headerHeight));
        return (left, top);
    }
}
