/*
 * Builds the WPF pieces the admin panel's sections are assembled from: hints, status badges,
 * pills, metric rows, empty, error and loading states, form fields, segment bars, nav
 * highlighting, tables and cells. It also holds a few pure string formatters for relative time and
 * percentages. The void helpers append straight to CurrentTarget.Children, so a caller must point
 * CurrentTarget at the right container before calling them, and the order of calls is the visual
 * order. Helpers that return an element leave placement to the caller, except TableRow, which both
 * appends and returns. Colours, fonts and styles are looked up by resource key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Overlay.UpdateCore;
using MediaColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    // Beschreibungszeile unter dem Bereichs-Titel ("Brainstorm #VFBhC", Schicht 4)
    private void Hint(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // SetResourceReference keeps the foreground tied to the resource key, so a later
        // replacement of "AdminMutedTextBrush" reaches this hint; the other helpers assign a brush
        // value once at creation.
        t.SetResourceReference(TextBlock.ForegroundProperty, "AdminMutedTextBrush");
        CurrentTarget.Children.Add(t);
    }

    // ── Primitiven (§5) ──────────────────────────────────────────────────────

    /// <summary>Bullet- und Textfarbe der Status-Badges je Art.</summary>
    private (Brush Bg, Brush Fg) BadgeColors(BadgeKind kind) => kind switch
    {
        BadgeKind.Online or BadgeKind.Enabled => (ResBrush("AdminOnlineBrush"), ResBrush("AdminHeadingTextBrush")),
        BadgeKind.Warning => (ResBrush("AdminWarningBrush"), ResBrush("AdminWarningBrush")),
        BadgeKind.Danger => (ResBrush("AdminDangerBrush"), ResBrush("AdminDangerHoverBrush")),
        BadgeKind.Accent => ((Brush)Resources["AdminAccent"], ResBrush("AdminHeadingTextBrush")),
        _ => (ResBrush("AdminOfflineBrush"), ResBrush("AdminMutedTextBrush"))
    };

    private Border StatusBadge(BadgeKind kind, string text)
    {
        // Bg fills the small dot and Fg colours the text; for Warning both come from the same
        // brush, while Accent is read from the window's own Resources rather than through
        // ResBrush.
        var (bg, fg) = BadgeColors(kind);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = bg, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = fg,
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Left alignment lets the border size to its content instead of stretching across the
        // parent, so each badge stays a separate pill whose width follows its text.
        return new Border
        {
            Child = panel, Background = ResBrush("AdminCardBrush"), CornerRadius = new CornerRadius(10),
            // Forms: Status-Leseanzeigen im Detailpanel shrink/wachsen 1:1 zum Text statt als fixer
            // 12er-Padding-Raster; so steht "DBSCR_TimeCycle" neben "+ DBSCR_ParticleUpgrade" als
            // eigenstaendige Pille
            Padding = new Thickness(8, 2, 10, 2),
            Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    /// <summary>Einfache Pille (kleiner Zeichensatz, getönte Fläche) mit auto-Ellipsis.</summary>
    private Border Pill(string text, Brush foreground, Brush background = null)
    {
        return new Border
        {
            Background = background ?? ResBrush("AdminCardBrush"), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 4), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis }
        };
    }

    /// <summary>
    /// Lays out one label/value pair in a two-column grid: a fixed 150-pixel label column and a
    /// value column that takes the rest. The value is chosen in three cases: null value shows the
    /// muted placeholder (missing, or "—" when that is null too); a badge kind wraps the value in
    /// StatusBadge; otherwise it is plain text, trimmed with an ellipsis and repeated in the
    /// tooltip so the full text can still be read.
    /// </summary>
    private void MetricRow(string label, string value, BadgeKind? badge = null, string missing = null, bool mono = false)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8), MinHeight = S5 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) });
        // Forms-konform – fehlende Werte bleiben leise Text; Badge nur fuer Status-/Zustandswerte.
        FrameworkElement value_el = value != null
            ? badge.HasValue
                ? StatusBadge(badge.Value, value)
                : new TextBlock { Text = value, Style = Res("AdminValueStyle"), TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = mono ? (FontFamily)FindResource("AdminMonoFont") : FontFamily, ToolTip = value }
            : new TextBlock { Text = missing ?? "—", FontSize = 12.5, Foreground = ResBrush("AdminMutedTextBrush") };
        value_el.VerticalAlignment = VerticalAlignment.Center;
        // StatusBadge adds a right/bottom margin meant for flowing pills; inside this grid cell it
        // is reset to zero so the badge lines up with the label.
        if (value_el is Border bd) { bd.Margin = new Thickness(0); }
        Grid.SetColumn(value_el, 1);
        row.Children.Add(value_el);
        CurrentTarget.Children.Add(row);
    }

    /// <summary>Hinweisbox mit linker Akzentlinie (Status warning).</summary>
    private Border WarningBox(string text)
    {
        return new Border
        {
            BorderBrush = ResBrush("AdminWarningBrush"), BorderThickness = new Thickness(2, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = ResBrush("AdminWarningBrush") }
        };
    }

    /// <summary>
    /// A null glyph just skips the icon line; MaxWidth 360 keeps the centred title and subtitle
    /// wrapping in a narrow column even in a wide panel.
    /// </summary>
    private void EmptyState(string title, string subtitle, string glyph = null)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 48, 0, 48), MaxWidth = 360 };
        // Kleines Symbol oben, Titel, Untertitel - ein Muster fuer alle Leerzustande.
        if (glyph != null)
        {
            stack.Children.Add(new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("AdminIconFont"), FontSize = 26, Foreground = ResBrush("AdminMutedTextBrush"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        }
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ResBrush("AdminBodyTextBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = subtitle, Style = Res("AdminHelpStyle"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        CurrentTarget.Children.Add(stack);
    }

    /// <summary>
    /// With no actions the row is only the icon and the message; each action becomes a ghost button
    /// whose click calls that tuple's own delegate, because the foreach variables are fresh per
    /// iteration.
    /// </summary>
    private void InlineError(string message, params (string Label, Action Retry)[] actions)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 12) };
        // Forms: Fehlerliste im Kopf - kleines Warn-Symbol + Meldung + Aktionslinks, kompakt.
        panel.Children.Add(new TextBlock { Text = "\uE7BA", FontFamily = (FontFamily)FindResource("AdminIconFont"), FontSize = 12, Foreground = ResBrush("AdminWarningBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(new TextBlock { Text = message, FontSize = 12.5, Foreground = ResBrush("AdminBodyTextBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), TextWrapping = TextWrapping.Wrap });
        foreach (var (label, action) in actions)
        {
            var btn = new Button { Content = label, Style = Res("AdminGhostButtonStyle"), Height = 28, Foreground = (Brush)Resources["AdminAccent"] };
            btn.Click += (_, _) => action();
            panel.Children.Add(btn);
        }
        CurrentTarget.Children.Add(panel);
    }

    /// <summary>
    /// Draws count skeleton placeholder rows; zero or a negative count adds nothing.
    /// </summary>
    private void LoadingRows(int count, double height = 38)
    {
        for (var i = 0; i < count; i++)
        {
            // Opacity fades by 0.12 per row, so row 0 is fully opaque and row 5 is at 0.4.
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Opacity = 1.0 - i * 0.12 };
            // The modulo gives fixed but uneven bar widths: the first bar is 120, 157, 194, 141
            // for i = 0..3, and it always stays between 120 and 209.
            row.Children.Add(new Border { Height = 10, Width = 120 + (i * 37 % 90), CornerRadius = new CornerRadius(4), Background = ResBrush("AdminCardBrush"), HorizontalAlignment = HorizontalAlignment.Left });
            // Same scheme for the second bar: 180, 233, 286, 229 for i = 0..3, always between 180
            // and 289.
            row.Children.Add(new Border { Height = 8, Width = 180 + (i * 53 % 110), CornerRadius = new CornerRadius(4), Background = ResBrush("AdminCardBrushAlt"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) });
            // MinHeight is height minus 12 because the inner row already carries a 12-pixel bottom
            // margin; with the default 38 each placeholder takes about 38 pixels.
            CurrentTarget.Children.Add(new Border { Child = row, MinHeight = height - 12 });
        }
    }

    /// <summary>Formularfeld mit Label ueber dem Steuerelement und optionalem Hilfetext darunter.</summary>
    private FrameworkElement Field(string label, FrameworkElement control, string help = null)
    {
        // Returns a stack of label, control, optional help and error line without adding it to
        // CurrentTarget; FieldRow is the helper that places several of these side by side.
        var panel = new StackPanel { Margin = new Thickness(0, 0, S4, 12) };
        panel.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle"), Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(control);
        if (help != null)
        {
            // Hilfetext auf die Feld-Unterlinie begrenzen (Palette-Forms 2026-07-15): die Hilfe
            // steht unter dem Steuerelement und soll sich nur so breit umbrechen wie das Feld –
            // sonst kollidieren die Hilfe- und die Fehlerzeile bei schmalem Detailpanel.
            panel.Children.Add(new TextBlock { Text = help, Style = Res("AdminHelpStyle"), Margin = new Thickness(0, 4, 0, 0), MaxWidth = Math.Max(180, control.Width > 0 ? control.Width + 80 : PaletteFieldWidth) });
        }

        // Obligatorische Fehlerzeile direkt unter dem Feld, auf Unterlinie-Breite begrenzt
        // ("Fehler via Text UNTER der Unterlinie"): bleibt sonst ein
        // Card-Breiten-Balken. Versteckt bis die Validierung eine Meldung setzt.
        var field_error = new TextBlock { Style = Res("AdminFieldErrorStyle"), Visibility = Visibility.Collapsed, MaxWidth = Math.Max(180, control.Width > 0 ? control.Width + 80 : PaletteFieldWidth) };
        // The collapsed error line is handed to AdminFieldError.SetErrorText together with its
        // control; nothing here makes it visible.
        AdminFieldError.SetErrorText(control, field_error);
        panel.Children.Add(field_error);
        return panel;
    }

    /// <summary>Reihe aus Formularfeldern, die bei Platzmangel umbricht.</summary>
    private void FieldRow(params FrameworkElement[] fields)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var field in fields) { row.Children.Add(field); }
        CurrentTarget.Children.Add(row);
    }

    /// <summary>
    /// Builds a segmented selector; wrap switches from a single horizontal StackPanel to a
    /// WrapPanel so long option sets can break onto further lines.
    /// </summary>
    private Border Segments(IEnumerable<(string Key, string Label)> items, string active, Action<string> select, bool wrap = false)
    {
        Panel panel = wrap ? new WrapPanel { Orientation = Orientation.Horizontal } : new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (key, label) in items)
        {
            // Tag "active" is the only per-button difference between the selected segment and the
            // others; every item whose key equals active gets it.
            var button = new Button { Content = label, Style = Res("AdminSegmentStyle"), Tag = key == active ? "active" : null };
            // Clicking only reports the key to select; no Tag is changed here, so the highlight
            // moves only when the caller rebuilds the bar with the new active key.
            button.Click += (_, _) => select(key);
            panel.Children.Add(button);
        }
        return new Border { Child = panel, Background = ResBrush("AdminInputBrush"), BorderBrush = ResBrush("AdminCardBorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, S4) };
    }

    /// <summary>Aktiver Seitennav: Akzentrahmen + Auswahlfläche + Akzenttext; inaktiv dezent.</summary>
    private void SetNavActive(Button button, bool active)
    {
        // Inactive buttons get transparent border and background rather than null, so they keep a
        // background brush without drawing anything.
        button.BorderBrush = active ? (Brush)Resources["AdminAccent"] : Brushes.Transparent;
        button.Background = active ? ResBrush("AdminAccentSelectedBrush") : Brushes.Transparent;
        button.Foreground = active ? (Brush)Resources["AdminAccent"] : ResBrush("AdminMutedTextBrush");
    }

    /// <summary>Zahlenfeld im Admin-Look (AdminInputStyle ist auf TextBox per impliziten Style
    /// gebunden, also erbt jede normale TextBox den Look automatisch).</summary>
    private TextBox InputBox(string initialValue, double width = 96)
    {
        // No Style is set here; the look comes from the implicit TextBox style, and the small
        // bottom margin leaves room above the field's error line.
        var box = new TextBox { Width = width, Text = initialValue, Margin = new Thickness(0, 0, 0, 2) };
        return box;
    }

    /// <summary>mehrzeiliges Textfeld (Recent-Events-Summary) im Admin-Look.</summary>
    private TextBox TextArea(string text, double width = double.NaN, double height = 72)
    {
        // Width NaN means auto width, so with Stretch the box fills the available space up to
        // MaxWidth 640. Returns add new lines, and the vertical scrollbar appears only when the
        // text exceeds the height.
        var box = new TextBox { Text = text, Width = width, MaxWidth = 640, Height = height, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(8, 6, 8, 6), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 2), HorizontalAlignment = HorizontalAlignment.Stretch };
        return box;
    }

    /// <summary>Auswahlliste im Admin-Look.</summary>
    private AdminSelect Select(IEnumerable<AdminOption> options, string selectedValue, double width = 180)
    {
        return new AdminSelect(options, selectedValue) { Width = width };
    }

    /// <summary>Auswahlliste aus (Wert, Label)-Paaren.</summary>
    private AdminSelect Select(IEnumerable<(string Value, string Label)> options, string selectedValue, double width = 180)
    {
        // Converts each (Value, Label) pair to an AdminOption and then uses the AdminOption
        // overload, so both overloads end in the same constructor call.
        return Select(options.Select(o => new AdminOption(o.Value, o.Label)), selectedValue, width);
    }

    /// <summary>Suchbare Master-Liste im Admin-Look.</summary>
    private AdminSearchableSelect SearchSelect(IEnumerable<AdminOption> options, string selectedValue, double width = 220)
    {
        // The third constructor argument is passed as null; only the options, the selected value
        // and the width come from the caller.
        return new AdminSearchableSelect(options, selectedValue, null) { Width = width };
    }

    /// <summary>Tabellenkopf (Forms-Vorbild Benutzerliste, 2026-07-14): Spaltenkopf in kleiner
    /// Caption-Schrift UEBER den Feldzeilen, je Spalte mit Titel-Tooltip.</summary>
    private void TableHeader(IReadOnlyList<(string Title, GridLength Width)> columns)
    {
        // The 12-pixel side margins match the 12-pixel horizontal padding of non-clickable
        // TableRow borders, so header captions line up with the cell columns.
        var row = TableGrid(columns); row.Margin = new Thickness(12, 0, 12, 8);
        for (var i = 0; i < columns.Count; i++)
        {
            // Captions are uppercased with Loc.Culture while the tooltip keeps the original
            // casing; an empty or null title gets no tooltip.
            var cell = new TextBlock { Text = columns[i].Title.ToUpper(Loc.Culture), Style = Res("AdminCaptionStyle"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = string.IsNullOrEmpty(columns[i].Title) ? null : columns[i].Title };
            Grid.SetColumn(cell, i); row.Children.Add(cell);
        }
        CurrentTarget.Children.Add(row);
        Divider(bottom: 0, top: 0);
    }

    /// <summary>Tabellenzeile. <paramref name="onClick"/> macht die Zeile zum echten Button
    /// (Master-Klick); ohne Klick-Aktion eine Zeile mit Trennlinie unten. Die Spaltenbreiten
    /// kommen aus der Tabelle, damit Zeilen untereinander fluchten.</summary>
    private FrameworkElement TableRow(IReadOnlyList<(string Title, GridLength Width)> columns, IReadOnlyList<UIElement> cells, Action onClick = null, bool selected = false)
    {
        // Only min(cells.Count, columns.Count) cells are placed: extra cells are dropped and a
        // null cell leaves its column empty.
        var grid = TableGrid(columns);
        for (var i = 0; i < cells.Count && i < columns.Count; i++)
        {
            var cell = cells[i]; if (cell == null) { continue; }
            // Controls get a 12-pixel right gap here; TextBlocks from Cell already carry that
            // margin themselves.
            if (cell is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; if (fe is Control) { fe.Margin = new Thickness(0, 0, 12, 0); } }
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        FrameworkElement rowControl;
        if (onClick != null)
        {
            // Tag "selected" marks the highlighted row for AdminRowButtonStyle, and the whole grid
            // becomes the button's content, so a click anywhere on the row runs onClick.
            var button = new Button { Content = grid, Style = Res("AdminRowButtonStyle"), Tag = selected ? "selected" : null };
            button.Click += (_, _) => onClick();
            rowControl = button;
        }
        else
        {
            var border = new Border { Child = grid, BorderBrush = ResBrush("AdminDividerBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 6, 12, 6) };
            rowControl = border;
        }
        // The row is already in CurrentTarget when it is returned; adding it to another panel as
        // well would throw, because a WPF element can have only one logical parent.
        CurrentTarget.Children.Add(rowControl);
        return rowControl;
    }

    private static Grid TableGrid(IReadOnlyList<(string Title, GridLength Width)> columns)
    {
        var grid = new Grid();
        // Every header and row builds its grid from the same column list, so identical GridLength
        // values keep the columns aligned from row to row.
        foreach (var (_, width) in columns) { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width }); }
        return grid;
    }

    /// <summary>
    /// A null text shows "—" in the muted colour. muted beats strong for colour, but strong still
    /// sets SemiBold, and mono drops the size from 13 to 12.
    /// </summary>
    private TextBlock Cell(string text, bool strong = false, bool mono = false, bool muted = false) =>
        new()
        {
            Text = text ?? "—", FontSize = mono ? 12 : 13, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = mono ? (FontFamily)FindResource("AdminMonoFont") : FontFamily,
            Foreground = muted || text == null ? ResBrush("AdminMutedTextBrush") : strong ? ResBrush("AdminHeadingTextBrush") : ResBrush("AdminBodyTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = text,
            Margin = new Thickness(0, 0, 12, 0)
        };

    /// <summary>
    /// Icon glyph in AdminIconFont; without a brush it uses the muted text colour, and it is
    /// centred vertically for use inside rows.
    /// </summary>
    private TextBlock Glyph(string glyph, double size = 14, Brush brush = null) =>
        new() { Text = glyph, FontFamily = (FontFamily)FindResource("AdminIconFont"), FontSize = size, Foreground = brush ?? ResBrush("AdminMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center };

    // ── Pure Helfer (xUnit, AdminPanelWindowTests.cs) ─────────────────────

    /// <summary>ISO-Zeit als relative Angabe (Forms RelativeTool).</summary>
    internal static string RelativeTime(string iso, DateTimeOffset? now = null)
    {
        // Null gives an empty string and unparseable text is returned unchanged, so a bad
        // timestamp shows as its raw text rather than failing.
        if (iso == null || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var moment))
            return iso ?? "";
        // A moment in the future makes the span negative, which lands in the "just now" branch.
        var span = (now ?? DateTimeOffset.UtcNow) - moment;
        if (span.TotalSeconds < 60) { return Loc.T("AdminUi_Time_JustNow"); }
        // Thresholds use truncating casts: 90 seconds gives 1 minute, 59.9 minutes gives 59, 25
        // hours gives 1 day, and from 7 days on the absolute date is shown instead.
        if (span.TotalMinutes < 60) { return Loc.F("AdminUi_Time_MinutesAgo", (int)span.TotalMinutes); }
        if (span.TotalHours < 24) { return Loc.F("AdminUi_Time_HoursAgo", (int)span.TotalHours); }
        if (span.TotalDays < 7) { return Loc.Plural("AdminUi_Time_DaysAgo", (int)span.TotalDays); }
        // Older moments are converted to local time and always use the dd.MM.yyyy pattern with
        // de-DE, whatever Loc.Culture is.
        return moment.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));
    }

    /// <summary>Forms-Percent-Format: eine Dezimale, Dezimaltrennzeichen der Kultur, im Englischen
    /// ohne Leerzeichen ("97.5%", Forms HealthMeterTool), sonst mit Leerzeichen.</summary>
    internal static string PercentText(double value)
    {
        // "0.#" keeps at most one decimal and drops a zero one: 97.54 gives "97.5%" in English,
        // 97.0 gives "97", and a comma-decimal culture gives something like "97,5 %".
        return value.ToString("0.#", Loc.Culture) + (Loc.Language == "en" ? "%" : " %");
    }

    /// <summary>Einzelne Vital-Meter-Zahl (Forms HealthMeterTool): ganzzahliger Prozentwert im
    /// Percent-Format neben dem Balken; ist das Maximum unbekannt oder 0, steht der Strich.</summary>
    internal static string VitalMeterText(double value, double max)
    {
        // VitalPercentWhole returns a nullable value; when it is null the text is an en dash, not
        // the em dash that MetricRow and Cell use for missing values.
        var percent = Services.AldaDexAdmin.PlayerCharacterRules.VitalPercentWhole(value, max);
        return percent is { } p ? PercentText(p) : "–";
    }

}
