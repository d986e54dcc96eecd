using System.Windows;

namespace Alvefen.Overlay;

/// <summary>
/// Where the admin panel opens: the given bounds (a panel reopened in place), otherwise a
/// default size on the owner's work area, centred. Bounds are kept inside the work area.
/// </summary>
public sealed class AdminWindowPlacement(Rect? bounds)
{
    private const double DefaultWidth = 1280, DefaultHeight = 820;
    private const double MinWidth = 900, MinHeight = 600;

    public void Attach(Window window)
    {
        window.MinWidth = MinWidth;
        window.MinHeight = MinHeight;
        var area = SystemParameters.WorkArea;
        if (bounds is { } b && !b.IsEmpty)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = Math.Min(Math.Max(b.Width, MinWidth), area.Width);
            window.Height = Math.Min(Math.Max(b.Height, MinHeight), area.Height);
            window.Left = Math.Min(Math.Max(b.Left, area.Left), area.Right - window.Width);
            window.Top = Math.Min(Math.Max(b.Top, area.Top), area.Bottom - window.Height);
            return;
        }
        window.Width = Math.Min(DefaultWidth, area.Width);
        window.Height = Math.Min(DefaultHeight, area.Height);
        window.WindowStartupLocation = window.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
    }
}
