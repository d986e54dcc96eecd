/*
 * Builds small WPF elements for widget content from shared colour constants and glyph strings.
 * Every call creates new elements and parses new brushes, so nothing is shared between callers.
 * ThinBar composes a header row above the track that BareBar draws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alvefen.Overlay;

/// <summary>
/// Glyphs and layout primitives shared by the Mastery / Farm / Nodes / Radar widgets.
/// </summary>
internal static class WidgetVisuals
{
    public const string TextColor = "#E9FBFF";
    public const string MutedColor = "#8096A3";
    public const string TrackColor = "#3AFFFFFF";

    public static class Icon
    {
        /// <summary>Mutator hazard flag (warning triangle).</summary>
        public const string Mutation = "⚠";

        /// <summary>Prime Resurgence star.</summary>
        public const string Prime = "★";

        /// <summary>Pilot direction marker.</summary>
        public const string Navigation = "➤";
    }

    /// <summary>
    /// Returns a new brush on each call, parsed from a colour string such as the constants above.
    /// </summary>
    public static Brush Brush(string hex)
        => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>Single muted line shown when a list is empty right after enabling.</summary>
    public static TextBlock EmptyState(string text) => new()
    {
        Text = text,
        Foreground = Brush(MutedColor),
        FontSize = 11,
        FontStyle = FontStyles.Italic,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// One label with an optional 4px track beneath it — the shape
    /// shared by the Mastery and Farm progress bars.
    /// </summary>
    public static UIElement ThinBar(string icon, string label, double? percent,
                                    string valueText, string color)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 7) };
        // The label sits in a star column and trims with an ellipsis, while the value sits in an
        // Auto column, so a long label shortens and the value stays whole.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon and two spaces are prefixed only when the icon is non-empty.
        var name = new TextBlock
        {
            Text = string.IsNullOrEmpty(icon) ? label : icon + "  " + label,
            Foreground = Brush(TextColor),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        header.Children.Add(name);
        var value = new TextBlock
        {
            Text = valueText,
            Foreground = Brush(color),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(value, 1);
        header.Children.Add(value);
        wrap.Children.Add(header);
        wrap.Children.Add(BareBar(percent, color));
        return wrap;
    }

    /// <summary>Plain 4px track filled to the given percentage.</summary>
    public static UIElement BareBar(double? percent, string color)
    {
        // A radius of 2 is half the height of 4, so the track ends are fully rounded.
        var track = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = Brush(TrackColor),
            Margin = new Thickness(0, 3, 0, 7)
        };
        // A null percent leaves an empty track with no fill.
        if (percent is { } p)
        {
            // The clamped value becomes two star weights: 30 gives 30* fill against 70* rest, so
            // the fill covers 30% of the track. Math.Max keeps both weights above zero at 0 or
            // 100, where the other column takes practically the whole width.
            var cell = Math.Clamp(p, 0, 100);
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(Math.Max(cell, 0.0001), GridUnitType.Star)
            });
            inner.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(Math.Max(100 - cell, 0.0001), GridUnitType.Star)
            });
            var fill = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = Brush(color)
            };
            Grid.SetColumn(fill, 0);
            inner.Children.Add(fill);
            track.Child = inner;
        }
        return track;
    }
}
