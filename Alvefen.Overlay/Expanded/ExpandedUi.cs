/*
 * Builds fresh WPF element trees for the expanded view: cards, a dino preview, percentage bars,
 * tab pills, buttons and loading, empty and error blocks. Every brush, style, font and corner
 * radius is looked up by key through the injected resolver, and each lookup is cast to the
 * expected type, so a resource of the wrong type throws InvalidCastException when the element is
 * built. The object keeps no mutable state, and each call returns new elements. The loading, empty
 * and error blocks all go through one builder, which reuses the secondary button for the retry
 * action.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Expanded;

/// <summary>Bloques visuales <c>.nx-*</c> del design system sobre clases WPF: card, preview de dino, status,
/// tabs, botón primario/secundario y estados de lista. Sin estado: cada ventana que lo usa construye lo suyo
/// encima; acentos fijos porque el expandido va siempre en lila.</summary>
internal sealed class ExpandedUi
{
    /// <summary>
    /// Any key-to-object function works here, so the class reaches Application.Current only when it
    /// is created through ForApp.
    /// </summary>
    private readonly Func<string, object?> _find;

    public ExpandedUi(Func<string, object?> find) => _find = find;

    /// <summary>
    /// The lambda is deferred, so Application.Current and its resources are first touched when a
    /// builder method resolves a key, not when ForApp runs.
    /// </summary>
    public static ExpandedUi ForApp() => new(key => System.Windows.Application.Current.FindResource(key));

    private Brush B(string key) => (Brush)_find(key)!;

    private Style S(string key) => (Style)_find(key)!;

    private FontFamily Font => (FontFamily)_find("NxFont")!;

    /// <summary>Card con título en lila (clase <c>.nx-card*</c>). Envuelve contenido arbitrario.</summary>
    public Border Card(string title, UIElement content)
    {
        var stack = new StackPanel();
        // A null, empty or whitespace title adds no header, and the card holds only the content.
        if (!string.IsNullOrWhiteSpace(title))
        {
            // Uppercasing uses Loc.Culture, so casing rules follow that culture rather than the
            // thread culture.
            stack.Children.Add(new TextBlock { Text = title.ToUpper(Loc.Culture), Style = S("NxExpandedCardTitleStyle") });
        }
        stack.Children.Add(content);

        return new Border { Style = S("NxExpandedCardStyle"), Child = stack };
    }

    /// <summary>Preview de dino (<c>.nx-right-pane__card</c>): imagen o letra inicial sobre el glow lila.</summary>
    public Border DinoPreview(ImageSource? image, string species, double height)
    {
        // The fixed height sets both the clip area and the fallback letter size, and ClipToBounds
        // keeps the image inside it.
        var grid = new Grid { Height = height, ClipToBounds = true };
        // The glow is the first child, so the image or letter added after it draws on top in the
        // same grid cell.
        grid.Children.Add(new Border { Background = B("NxExpandedPreviewGlow"), CornerRadius = (CornerRadius)_find("NxExpandedRadius")! });

        if (image is not null)
        {
            grid.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(8), SnapsToDevicePixels = true });
        }
        else
        {
            // The fallback is the first character of the trimmed species, uppercased, so " rex"
            // shows "R" and a blank species shows "?". With height 120, the letter is 40 high.
            grid.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(species) ? "?" : species.Trim().Substring(0, 1).ToUpper(Loc.Culture),
                FontFamily = Font,
                FontSize = height / 3,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("NxTextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        return new Border
        {
            Child = grid,
            CornerRadius = (CornerRadius)_find("NxExpandedRadius")!,
            BorderBrush = B("NxExpandedEdge"),
            BorderThickness = new Thickness(1),
            Background = B("NxExpandedCardRaised"),
        };
    }

    /// <summary>Barra de status con label/% y track (<c>.nx-status</c>). <paramref name="fill"/> decide el
    /// color del relleno: el color nunca se hardcodea acá.</summary>
    public FrameworkElement StatusBar(string label, double? percent, Brush fill)
    {
        // A null result stands for an unknown value: the text uses the muted brush and the track
        // stays empty.
        var clamped = VitalPercent.Clamp(percent);

        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = label, FontFamily = Font, FontSize = 12.0, Foreground = B("NxTextSecondary") });
        var pct = new TextBlock { Text = VitalPercent.Format(clamped), FontFamily = Font, FontSize = 12.0, FontWeight = FontWeights.SemiBold, Foreground = B(clamped.HasValue ? "NxTextPrimary" : "NxTextMuted") };
        Grid.SetColumn(pct, 1);
        head.Children.Add(pct);
        panel.Children.Add(head);

        var track = new Grid { Height = 6, Margin = new Thickness(0, 5, 0, 0) };
        var fillValue = clamped ?? 0;
        // The two star columns split the track as fill to 100 minus fill, so 30 gives 30* and 70*,
        // and the bar covers 30%. The 0.0001 floor keeps both stars positive at 0 or 100.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(fillValue, 0.0001), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - fillValue, 0.0001), GridUnitType.Star) });

        var base_ = new Border { CornerRadius = new CornerRadius(3), Background = B("NxExpandedTrack") };
        Grid.SetColumnSpan(base_, 2);
        track.Children.Add(base_);

        // The fill border has no column set, so it sits in column 0 and covers only the filled
        // share. The base border spans both columns.
        if (fillValue > 0)
        {
            track.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = fill });
        }

        panel.Children.Add(track);
        return panel;
    }

    /// <summary>Pills (<c>.nx-tabs</c>): una pastilla por pestaña, la activa marcada con Tag "Active".
    /// Cada tab lleva un AutomationId para testers; con más de una pestaña, cada pastilla lleva su número delante.</summary>
    public FrameworkElement TabStrip(IEnumerable<(string Key, string Label)> tabs, string activeKey, Action<string> select)
    {
        // An existing read-only list is reused. Any other sequence is enumerated once, so Count
        // and indexing do not re-run it.
        var list = tabs as IReadOnlyList<(string, string)> ?? tabs.ToList();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 6) };
        for (var i = 0; i < list.Count; i++)
        {
            (var key, var label) = list[i];
            // With several tabs, the labels read like "1 · Stats" and "2 · Map". A single tab
            // shows its bare label.
            var text = list.Count > 1 ? $"{i + 1} · {label}" : label;
            // The active tab is the one whose key equals activeKey, with an ordinal string
            // comparison. The strip never changes Tag later, so the caller must rebuild it to move
            // the highlight.
            var button = new Button
            {
                Content = text,
                Style = S("NxExpandedTabStyle"),
                Tag = key == activeKey ? "Active" : null,
            };
            // The id comes from the key, so duplicate keys give duplicate automation ids.
            AutomationProperties.SetAutomationId(button, $"ExpandedTab_{key}");
            // key is declared inside the loop body, so each handler captures its own tab's key.
            button.Click += (_, _) => select(key);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Botón primario: el CTA grande lila.</summary>
    public Button PrimaryButton(string text, Action click) => MakeButton(text, "NxPrimaryButtonStyle", click);

    /// <summary>Botón secundario: borde lila, fondo oscuro.</summary>
    public Button SecondaryButton(string text, Action click) => MakeButton(text, "NxSecondaryButtonStyle", click);

    /// <summary>
    /// Height, MinWidth, Padding and FontSize are local values, so in WPF they override any setters
    /// in the named style.
    /// </summary>
    private Button MakeButton(string text, string style, Action click)
    {
        var button = new Button
        {
            Content = text,
            Style = S(style),
            Height = 32,
            MinWidth = 110,
            Padding = new Thickness(14, 0, 14, 0),
            FontSize = 12.5,
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Estados de las listas: carga + vacío en la card lila.</summary>
    public FrameworkElement Loading(string text) => StateBlock(text, null, null, titleBrush: "NxTextMuted");

    /// <summary>
    /// Loading and Empty differ only in the title brush, and neither has a detail line or an
    /// action.
    /// </summary>
    public FrameworkElement Empty(string text) => StateBlock(text, null, null, titleBrush: "NxTextSecondary");

    /// <summary>Estado de error con acción de reintento (<c>.nx-error</c>).</summary>
    public FrameworkElement Error(string title, string detail, Action? retry, string retryText) =>
        StateBlock(title, detail, retry is null ? null : (retryText, retry), titleBrush: "NxWarning");

    /// <summary>
    /// Error passes a null action when retry is null, so retryText is then ignored and no button is
    /// shown.
    /// </summary>
    private FrameworkElement StateBlock(string title, string? detail, (string, Action)? action, string titleBrush)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 36, 24, 36) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Font,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = B(titleBrush),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        // A null or whitespace detail adds no second line.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            panel.Children.Add(new TextBlock
            {
                Text = detail,
                FontFamily = Font,
                FontSize = 12,
                Foreground = B("NxTextMuted"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        if (action is { } pair)
        {
            var (label, onClick) = pair;
            // The retry button gets the same sizing as other secondary buttons, and only its
            // alignment and top margin are changed afterwards.
            var button = SecondaryButton(label, onClick);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(button);
        }

        // The block uses the same card style as Card, but without a title header.
        return new Border { Style = S("NxExpandedCardStyle"), Child = panel };
    }
}
