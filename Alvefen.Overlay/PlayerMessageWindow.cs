using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// A message from the server team, shown as a banner at the top centre of the work area over the
/// game. It does not take focus; a click closes it, else it closes on its own. At most
/// <see cref="PlayerMessageInbox.MaxBanners"/> stack; the newest is at the bottom of the stack.
/// </summary>
public sealed class PlayerMessageWindow : Window
{
    private const double Gap = 8;
    private const double TopMargin = 24;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(15);
    private static readonly List<PlayerMessageWindow> Open = new();

    private PlayerMessageWindow(string brand, string body, DateTimeOffset? createdAt, string? overflow)
    {
        Width = 440;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Cursor = Cursors.Hand;
        ToolTip = Loc.T("Common_Close");

        var panel = new StackPanel();
        var header = new DockPanel();
        if (createdAt is DateTimeOffset at)
        {
            var when = new TextBlock { Text = NotificationCenter.When(at, DateTimeOffset.UtcNow, Loc.T), FontSize = 11 };
            when.SetResourceReference(TextBlock.ForegroundProperty, "NxTextMuted");
            DockPanel.SetDock(when, Dock.Right);
            header.Children.Add(when);
        }
        var source = new TextBlock { Text = brand.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold };
        source.SetResourceReference(TextBlock.ForegroundProperty, "NxWarning");
        header.Children.Add(source);
        panel.Children.Add(header);

        var title = new TextBlock
        {
            Text = Loc.T("Notify_MessageTitle"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "NxTextPrimary");
        panel.Children.Add(title);
        var text = new TextBlock { Text = body, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "NxTextSecondary");
        panel.Children.Add(text);
        if (!string.IsNullOrWhiteSpace(overflow))
        {
            var more = new TextBlock { Text = overflow, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
            more.SetResourceReference(TextBlock.ForegroundProperty, "NxTextMuted");
            panel.Children.Add(more);
        }

        var border = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            Child = panel,
        };
        border.SetResourceReference(Border.BackgroundProperty, "NxOverlayPanelBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "NxWarning");
        Content = border;

        MouseLeftButtonUp += (_, _) => Close();
        Loaded += (_, _) =>
        {
            Restack();
            var timer = new DispatcherTimer { Interval = Lifetime };
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        };
        Closed += (_, _) => { Open.Remove(this); Restack(); };
    }

    /// <summary>Shows one staff message; the oldest banner gives way beyond the stack limit.</summary>
    internal static void ShowMessage(string brand, string body, DateTimeOffset? createdAt, string? overflow)
    {
        while (Open.Count >= PlayerMessageInbox.MaxBanners)
        {
            var oldest = Open[0];
            Open.RemoveAt(0);
            oldest.Close();
        }
        var window = new PlayerMessageWindow(brand, body, createdAt, overflow);
        Open.Add(window);
        window.Show();
    }

    private static void Restack()
    {
        var area = SystemParameters.WorkArea;
        var top = area.Top + TopMargin;
        foreach (var window in Open.Where(w => w.IsLoaded))
        {
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
            window.Top = top;
            top += window.ActualHeight + Gap;
        }
    }
}
