/*
 * Builds a fresh WPF element tree for the server limits board from one Input record, creating new
 * brushes, fonts and elements on every call with no shared mutable state. Build docks the header
 * to the top and the legend to the bottom, then adds the scroll viewer last so it fills the
 * remaining height. ServerLimitsView supplies the rows and texts, and each row goes through
 * BuildRow and StatusChip. Those share BandColor, Icon and IconFont to map a PopulationBand to a
 * hex colour, a glyph and a font, and Brush turns each hex string into a SolidColorBrush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Application = System.Windows.Application;
using FontWeights = System.Windows.FontWeights;
using GridUnitType = System.Windows.GridUnitType;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using TextAlignment = System.Windows.TextAlignment;
using TextTrimming = System.Windows.TextTrimming;
using TextWrapping = System.Windows.TextWrapping;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Alvefen.Overlay;

/// <summary>
/// Live group-player limits board: a header, one row per species with a status chip and a
/// seven-segment population meter, and a legend. <see cref="ServerLimitsView"/> supplies the
/// rows, the state text and the config note, so this view only builds the visuals.
/// </summary>
public static class ServerLimitsBoard
{
    // Palette.
    private const string Card = "#151A24";
    private const string Border = "#283041";
    /// <summary>
    /// The leading 99 is an alpha byte in front of the same RGB as Border, so row dividers are a
    /// translucent version of the card outline.
    /// </summary>
    private const string Divider = "#99283041";
    private const string Text = "#E8EBF2";
    private const string Muted = "#98A2B3";
    private const string SegmentEmpty = "#1F2633";
    private const string Accent = "#22D3EE";
    private const string Emerald = "#34D399";
    private const string EmeraldFill = "#10B981";
    private const string Orange = "#FB923C";
    private const string Red = "#F87171";
    /// <summary>
    /// Each row grid's MinHeight, so a row can grow taller when its detail line is present but
    /// never shrinks below this.
    /// </summary>
    public const double RowHeight = 31d;
    /// <summary>
    /// Used for both Width and MinWidth in the scrollbar style built in Build, so the template
    /// cannot widen the bar past this.
    /// </summary>
    public const double ThinScrollBar = 4d;

    // Localized at access time so a language switch reaches boards built afterwards.
    public static string UnavailableText => Loc.T("Ov_Limits_PopulationUnavailable");

    /// <summary>
    /// Limits being null together with Refreshing is what selects the loading message in Build. Now
    /// feeds both StateText and ConfigNote, and only Layout.LargeSegments is read from Layout here.
    /// </summary>
    public sealed record Input(
        ServerLimitsResponseDto? Limits,
        string? OwnSpecies,
        string ServerName,
        bool Refreshing,
        bool LastRefreshFailed,
        DateTimeOffset Now,
        ServerLimitsPanelLayout Layout);

    /// <summary>
    /// Builds the board: a docked header (caption / title / optional state line / optional
    /// config note) above a scrolling species table, with the legend docked at the bottom.
    /// </summary>
    public static FrameworkElement Build(Input input)
    {
        // With LastChildFill the element added last takes the leftover space, so the scroll viewer
        // must stay the final child; anything appended after it would take the fill instead.
        var panel = new DockPanel { LastChildFill = true };

        // The header is docked so it never takes space from the scroll area.
        var header = new StackPanel { Margin = new Thickness(2, 0, 2, 6) };
        DockPanel.SetDock(header, Dock.Top);
        // The caption is upper-cased with Loc.Culture rather than the thread culture, so casing
        // follows the selected UI language.
        header.Children.Add(new TextBlock
        {
            Text = Loc.F("Ov_Limits_BoardCaption", input.ServerName).ToUpper(Loc.Culture),
            Foreground = Brush(Muted),
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("Ov_Limits_BoardTitle"),
            Foreground = Brush(Text),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 1, 0, 0)
        });

        // The same state string is used twice: CompactStatus turns it into the visible line, and
        // an exact string comparison with NotCurrentText turns that line orange.
        var state = ServerLimitsView.StateText(input.Limits, input.Refreshing,
            input.LastRefreshFailed, input.Now);
        var compact = ServerLimitsView.CompactStatus(input.Limits, state);
        // An empty compact status means no state line at all, so the header then holds only the
        // caption and title.
        if (compact.Length > 0)
        {
            header.Children.Add(new TextBlock
            {
                Name = "ServerLimitsStateText",
                Text = compact,
                Foreground = Brush(state == ServerLimitsView.NotCurrentText ? Orange : Muted),
                FontSize = 11,
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        // A null or empty note adds nothing, which keeps the header from reserving a blank line.
        var note = ServerLimitsView.ConfigNote(input.Limits, input.Now);
        if (note is { Length: > 0 })
        {
            header.Children.Add(new TextBlock
            {
                Name = "GroupLimitsNote",
                Text = note,
                Foreground = Brush("#6B7385"),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The header is added first so the Top dock claims its height before the legend and scroll
        // viewer are measured.
        panel.Children.Add(header);

        // Docked before the scroll viewer so it stays fixed while the species rows scroll.
        var legend = BuildLegend();
        DockPanel.SetDock(legend, Dock.Bottom);
        panel.Children.Add(legend);

        // If Rows returns an empty list, Build shows one centred message instead of rows;
        // otherwise no placeholder is added.
        var rows = ServerLimitsView.Rows(input.Limits, input.OwnSpecies);
        var table = new StackPanel { Name = "ServerLimitsRows" };
        if (rows.Count == 0)
        {
            // The loading text appears only when no limits have arrived yet and a refresh is
            // running; every other empty case, including a failed refresh, shows UnavailableText.
            table.Children.Add(new TextBlock
            {
                Text = input.Limits == null && input.Refreshing
                    ? Loc.T("Ov_Limits_PopulationLoading")
                    : UnavailableText,
                Foreground = Brush(Muted),
                FontSize = 12,
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        // The first flag drops the top divider on row 0, so the card edge is not doubled by a
        // separator line.
        for (var index = 0; index < rows.Count; index++)
            table.Children.Add(BuildRow(rows[index], first: index == 0, input.Layout.LargeSegments));

        // The rows sit in a card that hugs its content inside the scroll viewer.
        var card = new Border
        {
            Background = Brush(Card),
            BorderBrush = Brush(Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 0, 6, 0),
            Child = table,
            VerticalAlignment = VerticalAlignment.Top
        };

        // Disabling horizontal scrolling makes the content measure against the viewport width,
        // which lets the star name column shrink and its text trim with ellipses instead of
        // pushing content sideways.
        ScrollViewer scroll = new()
        {
            Name = "ServerLimitsScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = card,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // A slim, slightly translucent scrollbar based on the application's ScrollBar style.
        var baseScrollBarStyle = Application.Current?.TryFindResource(typeof(ScrollBar)) as Style;
        // The new style is BasedOn the application's implicit ScrollBar style when one is found;
        // when there is no Application or no such resource, the setters apply on top of the
        // default look.
        Style scrollBarStyle = new(typeof(ScrollBar), baseScrollBarStyle);
        scrollBarStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, ThinScrollBar));
        scrollBarStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, ThinScrollBar));
        scrollBarStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2, 2, 0, 2)));
        scrollBarStyle.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
        // Registering the style under the ScrollBar type key in the viewer's own resources makes
        // it the implicit style only for scrollbars inside this viewer, not for the rest of the
        // window.
        scroll.Resources[typeof(ScrollBar)] = scrollBarStyle;

        panel.Children.Add(scroll);
        return panel;
    }

    /// <summary>
    /// One species: name, status chip, then the seven-segment meter and the population text.
    /// Full/Locked share the red hue and Open/Unlimited share green — the chip glyph plus label
    /// disambiguates, so color is never the only cue.
    /// </summary>
    private static FrameworkElement BuildRow(ServerLimitRow row, bool first, bool largeSegments)
    {
        // Four columns: a star name column with a 50 px floor, auto-sized chip and meter columns,
        // and a fixed 34 px population column. The name column gets whatever width the other three
        // leave.
        Grid grid = new() { MinHeight = RowHeight };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 50
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

        StackPanel label = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };

        label.Children.Add(new TextBlock
        {
            Text = row.Species,
            Foreground = Brush(row.IsOwn ? Accent : Text),
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = row.Species
        });

        // Under the species sits a small detail line: the own-species marker (cyan) and/or the
        // group statement (dim).
        if (row.IsOwn || row.GroupText != null)
        {
            // The -1 top margin pulls the small detail line up against the species name.
            StackPanel detail = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, -1, 0, 0) };
            if (row.IsOwn)
            {
                // The right gap of 4 is only added when a group text follows, so a lone marker has
                // no trailing space.
                detail.Children.Add(new TextBlock
                {
                    Name = "OwnSpeciesMarker",
                    Text = Loc.T("Ov_Limits_YourSpecies"),
                    Foreground = Brush(Accent),
                    FontSize = 8,
                    FontWeight = FontWeights.SemiBold,
                    Opacity = 0.9,
                    Margin = new Thickness(0, 0, row.GroupText == null ? 0 : 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Runs independently of the own-species check, so either text, both or neither can
            // appear in the detail line.
            if (row.GroupText is { } group)
            {
                detail.Children.Add(new TextBlock
                {
                    Name = "GroupLimitText",
                    Text = group,
                    Foreground = Brush(Muted),
                    FontSize = 9,
                    Opacity = 0.9,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            label.Children.Add(detail);
        }

        grid.Children.Add(label);

        // Status chip: colored icon plus the localized word, both in the band hue, inside a
        // thin tinted pill. Rows with the default band get no chip.
        if (row.Band != default)
        {
            // This is reached only when Band is not the enum's default value, so those rows keep
            // column 1 empty and the auto column collapses to zero width.
            var chip = StatusChip(row.Band, row.StatusLabel);
            chip.Margin = new Thickness(0, 0, 5, 0);
            Grid.SetColumn(chip, 1);
            grid.Children.Add(chip);
        }

        // Two meter sizes; only the segment dimensions change with the layout.
        double cell, segment, gap, radius;
        // Meter width is 7 cells plus 6 gaps: the small layout gives 7×8 + 6×1.5 = 65 px and the
        // large one 7×10 + 6×2 = 82 px.
        if (!largeSegments)
        {
            cell = 8;
            segment = 6;
            gap = 1.5;
            radius = 2;
        }
        else
        {
            cell = 10;
            segment = 7;
            gap = 2;
            radius = 2.5;
        }

        StackPanel meter = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
            Name = "SegmentBar"
        };
        // The fill colour is resolved once per row. A cell is filled when its index is below
        // row.Segments: Segments = 3 fills cells 0–2 and leaves 3–6 empty, 0 or less leaves all
        // seven empty, and 7 or more fills all seven.
        var fill = BandColor(row.Band, fill: true);
        for (var cellIndex = 0; cellIndex < 7; cellIndex++)
        {
            // The last cell (index 6) gets no right gap, so the meter ends flush against its
            // margin.
            meter.Children.Add(new Border
            {
                Width = cell,
                Height = segment,
                CornerRadius = new CornerRadius(radius),
                Margin = new Thickness(0, 0, cellIndex == 6 ? 0 : gap, 0),
                Background = Brush(cellIndex < row.Segments ? fill : SegmentEmpty)
            });
        }

        Grid.SetColumn(meter, 2);
        grid.Children.Add(meter);

        // The text is right-aligned inside the fixed 34 px column, so population figures line up
        // across rows whatever the meter width.
        TextBlock population = new()
        {
            Text = row.PopulationText,
            Foreground = Brush(Muted),
            FontSize = 11,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        Grid.SetColumn(population, 3);
        grid.Children.Add(population);

        // On the own row, the negative margin and equal padding extend the cyan tint 5 px left and
        // 3 px right into the card's padding while the grid contents stay aligned with other rows.
        // Tag marks it "own"; other rows have no tag.
        return new Border
        {
            Child = grid,
            Padding = new Thickness(row.IsOwn ? 5 : 0, 0, row.IsOwn ? 3 : 0, 0),
            Margin = new Thickness(row.IsOwn ? -5 : 0, 0, row.IsOwn ? -3 : 0, 0),
            BorderBrush = Brush(Divider),
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
            Background = row.IsOwn ? Brush("#1422D3EE") : Brushes.Transparent,
            Tag = row.IsOwn ? "own" : null
        };
    }

    /// <summary>
    /// Builds a pill holding the band glyph and the status word. The Unlimited glyph is 10 pt
    /// against 8 pt for the others.
    /// </summary>
    private static Border StatusChip(PopulationBand band, string label)
    {
        // The non-fill colour is used for the glyph, the word and the stroke.
        var color = BandColor(band, fill: false);
        StackPanel content = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = Icon(band),
            FontFamily = IconFont(band),
            Foreground = Brush(color),
            FontSize = band == PopulationBand.Unlimited ? 10 : 8,
            Margin = new Thickness(0, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Below, the stroke colour drops the '#' and prefixes the alpha byte 66, which assumes a
        // #RRGGBB input: Red "#F87171" becomes "#66F87171". All BandColor results have that form.
        content.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brush(color),
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The pill's stroke is the band hue at 40% opacity.
        return new Border
        {
            BorderBrush = Brush("#66" + color[1..]),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(4, 0, 5, 1),
            Child = content,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "chip"
        };
    }

    /// <summary>
    /// The legend as one wrap row: open, almost full, full/locked and unlimited, each with its
    /// icon in the band hue and a muted title.
    /// </summary>
    private static FrameworkElement BuildLegend()
    {
        // The wrap panel moves legend entries onto a second line when the board is too narrow for
        // all four.
        var wrap = new WrapPanel();

        // Each call builds one legend entry and appends it, so entries appear in call order.
        void Item(PopulationBand band, string title)
        {
            var color = BandColor(band, fill: false);
            // Only a right margin of 9 separates entries, so the last entry on each wrapped line
            // leaves trailing space rather than pushing the next one.
            StackPanel item = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 1, 9, 1) };
            item.Children.Add(new TextBlock
            {
                Text = Icon(band),
                FontFamily = IconFont(band),
                Foreground = Brush(color),
                FontSize = band == PopulationBand.Unlimited ? 11 : 8.5,
                Margin = new Thickness(0, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            item.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = Brush(Muted),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            });
            wrap.Children.Add(item);
        }

        Item(PopulationBand.Open, Loc.T("Ov_Limits_Legend_Open"));
        Item(PopulationBand.AlmostFull, Loc.T("Ov_Limits_Legend_AlmostFull"));
        // Locked gets no entry of its own; this Full entry and its title stand for both.
        Item(PopulationBand.Full, Loc.T("Ov_Limits_Legend_FullLocked"));
        Item(PopulationBand.Unlimited, Loc.T("Ov_Limits_Legend_Unlimited"));

        return new Border
        {
            Name = "ServerLimitsLegend",
            Background = Brush(Card),
            BorderBrush = Brush(Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 2, 3),
            Child = wrap
        };
    }

    /// <summary>Full/Locked share red and Open/Unlimited share green — status sameness,
    /// glyph + word keep every state distinguishable.</summary>
    internal static string BandColor(PopulationBand band, bool fill)
    {
        // Fill only changes Open and Unlimited: EmeraldFill for meter segments, Emerald for chips
        // and the legend. The other bands return the same colour either way, and any unlisted
        // value falls back to Muted.
        return band switch
        {
            PopulationBand.Unlimited or PopulationBand.Open => fill ? EmeraldFill : Emerald,
            PopulationBand.AlmostFull => Orange,
            PopulationBand.Full or PopulationBand.Locked => Red,
            _ => Muted
        };
    }

    private static string Icon(PopulationBand band)
    {
        // AlmostFull and Full return the same glyph and differ only in colour and chip word. Any
        // unlisted band gets an empty string, so its glyph TextBlock stays blank.
        return band switch
        {
            PopulationBand.Open => "\uE73E",
            PopulationBand.AlmostFull => "\uE7BA",
            PopulationBand.Full => "\uE7BA",
            PopulationBand.Locked => "\uE72E",
            PopulationBand.Unlimited => "∞",
            _ => ""
        };
    }

    private static FontFamily IconFont(PopulationBand band)
    {
        // Unlimited is drawn as a plain text character in Segoe UI, and every other band's glyph
        // comes from Segoe MDL2 Assets. A new FontFamily is created on each call.
        return band == PopulationBand.Unlimited
            ? new FontFamily("Segoe UI")
            : new FontFamily("Segoe MDL2 Assets");
    }

    /// <summary>
    /// Parses a #RRGGBB or #AARRGGBB string into a new, unshared brush on every call. The
    /// null-forgiving cast relies on every caller passing a valid colour string.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex)!);
}
