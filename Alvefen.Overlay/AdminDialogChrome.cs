/*
 * Turns an ordinary WPF window into a borderless, transparent, topmost dialog centered on its
 * owner, then builds all of its content. The content is a draggable header with the title and a
 * close button, and the caller's body below it, all inside a rounded, bordered card. Colors and
 * the close button's style come from the owner's resources when they exist. Otherwise fixed RGB
 * fallbacks are used, so the dialog follows the owner's theme but does not need those resources.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alvefen.Overlay;

internal static class AdminDialogChrome
{
    /// <summary>
    /// Replaces dialog.Content outright, so callers pass their content as body instead of setting
    /// Content first. The title appears only in the header and is not written to dialog.Title.
    /// </summary>
    public static void Apply(Window dialog, Window owner, string title, UIElement body)
    {
        dialog.WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency together with WindowStyle.None, and only before the
        // window is shown, which is why this comes right after the style change.
        dialog.AllowsTransparency = true;
        dialog.Background = Brushes.Transparent;
        dialog.ResizeMode = ResizeMode.NoResize;
        dialog.ShowInTaskbar = false;
        dialog.Topmost = true;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.FontFamily = owner.FontFamily;
        dialog.Foreground = Brush(owner, "AdminHeadingTextBrush", 232, 238, 243);

        var heading = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = dialog.Foreground,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var close = new Button
        {
            Content = "\uE8BB",
            FontSize = 10,
            ToolTip = AdminText.Close,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, -4, -8, 0)
        };
        // The icon style is optional; without that resource the close button keeps the default
        // Button style.
        if (owner.TryFindResource("AdminIconButtonStyle") is Style iconButton)
            close.Style = iconButton;
        AutomationProperties.SetAutomationId(close, "AdminDialogClose");
        close.Click += (_, _) => dialog.Close();

        var header = new DockPanel
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 12),
            LastChildFill = true
        };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(heading);
        // With no system title bar, the header row is the only handle for moving the dialog.
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove throws InvalidOperationException if the left button is no longer down when
            // it runs; that case is ignored.
            try { dialog.DragMove(); } catch (InvalidOperationException) { }
        };

        var panel = new DockPanel { LastChildFill = true };
        // The header docks to the top, and because LastChildFill is set the body, added last,
        // fills the rest.
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(body);

        dialog.Content = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Brush(owner, "AdminWindowBrush", 10, 16, 22),
            BorderBrush = Brush(owner, "AdminCardBorderHoverBrush", 42, 56, 69),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 16, 20, 18),
            Child = panel
        };
    }

    /// <summary>
    /// The lookup searches the owner's resources and then the application's. A missing key or a
    /// non-Brush value gives a new solid brush, e.g. a missing AdminWindowBrush yields RGB
    /// 10,16,22.
    /// </summary>
    private static Brush Brush(Window owner, string key, byte r, byte g, byte b) =>
        owner.TryFindResource(key) as Brush ?? new SolidColorBrush(Color.FromRgb(r, g, b));
}
