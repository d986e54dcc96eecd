using System.Windows;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

// Restoring the window to the bounds saved for the applied layout mode (SaveBounds writes them).
public partial class MainWindow
{
    /// <summary>
    /// Sizes and places the window from the bounds saved for the applied layout mode: the size
    /// within the shell's minimum and resize limits for the current work area, the position kept
    /// inside the work area so a stored position from another monitor setup never hides it.
    /// </summary>
    private void RestoreBoundsSafe()
    {
        if (_standaloneSkinEditor) return;
        var shell = Shell;
        var area = SystemParameters.WorkArea;
        var (left, top, savedWidth, savedHeight) = App.Settings.WindowBoundsFor(_appliedLayoutMode);
        var (minWidth, minHeight) = shell.EffectiveMinimum(area.Width, area.Height);
        var (maxWidth, maxHeight) = shell.MaxResize(minWidth, minHeight, area.Width, area.Height);
        var (width, height) = shell.OpeningSize(
            double.IsFinite(savedWidth) && savedWidth > 0 ? savedWidth : shell.DefaultWidth,
            double.IsFinite(savedHeight) && savedHeight > 0 ? savedHeight : shell.DefaultHeight);

        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        MinWidth = minWidth;
        MinHeight = minHeight;
        Width = Math.Clamp(width, minWidth, maxWidth);
        Height = Math.Clamp(height, minHeight, maxHeight);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Math.Clamp(double.IsFinite(left) ? left : area.Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(double.IsFinite(top) ? top : area.Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }
}
