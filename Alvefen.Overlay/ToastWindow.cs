/*
 * Shows short-lived, non-interactive notification windows stacked upward from the bottom-right of
 * the work area. ShowMessage and ShowNotification build the content and an identity string. Show
 * then drops duplicates, evicts the oldest toasts to stay within MaxStacked, and opens the new
 * window. All toasts share the static Open list, ordered oldest first. Each toast repositions the
 * whole stack when it loads and when it closes, and closes itself once its lifetime runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Alvefen.Overlay;

/// <summary>
/// Small click-through notification owned by the overlay window and stacked at
/// the bottom-right of the work area. Stacks at most three visible toasts;
/// duplicate messages collapse into one toast.
/// </summary>
public sealed class ToastWindow : Window
{
    internal const int MaxStacked = 3;
    private const double Gap = 8;
    /// <summary>
    /// Oldest toast is at index 0 and the newest at the end. Show appends, eviction takes from the
    /// front, and the Closed handler removes.
    /// </summary>
    private static readonly List<ToastWindow> Open = new();
    private readonly string _identity;

    private ToastWindow(Window owner, string identity, UIElement content, string edge, TimeSpan lifetime)
    {
        _identity = identity;
        Owner = owner;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // The toast content ignores mouse input, and ShowActivated false keeps a new toast from
        // taking focus.
        IsHitTestVisible = false;
        var border = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(edge),
            Background = Brush("#F207131C"),
            Padding = new Thickness(16, 12, 16, 12)
        };
        border.Child = content;
        Content = border;
        Loaded += (_, _) =>
        {
            // Placement waits for Loaded because Restack needs ActualWidth and ActualHeight, which
            // are zero until layout has run. The lifetime countdown also starts only from here.
            Restack();
            var timer = new DispatcherTimer { Interval = lifetime };
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        };
        // For a toast that Show already evicted, Remove finds nothing and only the restack runs.
        Closed += (_, _) => { Open.Remove(this); Restack(); };
    }

    /// <summary>Extra distance from the work-area bottom, for docked toolbars.</summary>
    internal static double BottomLift { get; set; }

    public static void ShowMessage(Window owner, string message, bool error = false)
    {
        var text = new TextBlock
        {
            Text = message,
            Foreground = Brush(error ? "#FF8CAB" : "#E9FBFF"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // The message text itself is the identity, so showing the same text again while it is open
        // yields no second toast. Errors stay up 5 s instead of 2.8 s.
        Show(owner, message, text, error ? "#FF5B89" : "#30F7FF", TimeSpan.FromSeconds(error ? 5 : 2.8));
    }

    internal static void ShowNotification(Window owner, string source, string title,
                                          string body, bool important)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = source.ToUpperInvariant(),
            Foreground = Brush(important ? "#FFC266" : "#8FB3C4"),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brush("#E9FBFF"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
        if (!string.IsNullOrWhiteSpace(body))
        {
            panel.Children.Add(new TextBlock
            {
                Text = body,
                Foreground = Brush("#B7CBD6"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 34,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        Show(owner, source + "\n" + title + "\n" + body, panel,
             important ? "#FFB347" : "#3A6273",
             TimeSpan.FromSeconds(important ? 6 : 4));
    }

    private static void Show(Window owner, string identity, UIElement content, string edge,
                             TimeSpan lifetime)
    {
        try
        {
            // A duplicate is dropped without restarting the existing toast's timer.
            if (Open.Any(t => t._identity == identity)) return;
            // With three open, the first is removed and closed, which leaves room for the new one,
            // so at most MaxStacked are listed.
            while (Open.Count >= MaxStacked)
            {
                var oldest = Open[0];
                Open.RemoveAt(0);
                oldest.Close();
            }
            var toast = new ToastWindow(owner, identity, content, edge, lifetime);
            Open.Add(toast);
            toast.Show();
        }
        catch { }
    }

    private static void Restack()
    {
        var area = SystemParameters.WorkArea;
        double bottom = area.Bottom - 24 - BottomLift;
        // Walks newest to oldest, so the newest sits lowest. Example: a work-area bottom of 1040
        // with BottomLift 0 gives 1016; a 50 px toast gets Top 966, and the next one up must end
        // at 958.
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            var toast = Open[i];
            // Unloaded toasts take no space; their own Loaded handler restacks once they have a
            // size.
            if (!toast.IsLoaded) continue;
            toast.Left = area.Right - toast.ActualWidth - 24;
            toast.Top = bottom - toast.ActualHeight;
            bottom = toast.Top - Gap;
        }
    }

    private static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
}
