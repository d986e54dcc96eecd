/*
 * Builds one hexagonal badge as a stack of WPF shapes on a Canvas, all in the constructor: dark
 * halo hexagons, a tinted base, a clipped gradient fill, dot grain, a sheen, a clipped level line,
 * a mitred rim and a thin inner outline, then a centred icon or letter above a shadowed value.
 * After construction, Set drives the badge by resizing the two clip rectangles and rewriting both
 * value texts, so no shape or brush is rebuilt. Stale state is held in one property, which sets
 * Root's opacity, while Set picks the value colour. Hexagon supplies every outline, with its inset
 * measured at right angles to the sides.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// One hexagonal HUD badge — stat fill, icon or letter, and value — built in code
/// from WPF primitives.
/// </summary>
internal sealed class StatusHudBadge
{
    /// <summary>The whole badge renders at this opacity while its feed is stale.</summary>
    internal const double StaleOpacity = 0.45;

    /// <summary>
    /// Clip for the fill layer. Its top edge is the fill level; it starts with zero height at the
    /// bottom, so the badge shows empty until Set runs.
    /// </summary>
    private readonly RectangleGeometry _levelClip;
    /// <summary>
    /// Clip for the level line. It starts as Rect.Empty, so the line is hidden; Set turns it into a
    /// thin band at the fill edge.
    /// </summary>
    private readonly RectangleGeometry _lineClip;
    private readonly TextBlock _value;
    private readonly TextBlock _valueShadow;
    /// <summary>
    /// Only vital badges (those built without a letter) switch the value to the low colour at 25
    /// percent or less.
    /// </summary>
    private readonly bool _vital;

    public Canvas Root { get; }

    /// <summary>Badge content wrapper sized to the badge.</summary>
    public Grid Content { get; }

    public double Width { get; }

    public double Height { get; }

    /// <summary>The value text as currently drawn.</summary>
    public string ValueText => _value.Text;

    /// <summary>
    /// Shows or hides the value text — figure and shadow together.
    /// </summary>
    public bool ShowValue
    {
        get => _value.Visibility == Visibility.Visible;
        // Both blocks are collapsed together so the offset shadow never shows on its own; the
        // getter reads only the figure.
        set => _value.Visibility = _valueShadow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public StatusHudBadge(HexSize size, StatusHudStyle.Tone tone, string? icon = null, string? letter = null)
    {
        Width = StatusHudGeometry.Width(size);
        Height = StatusHudGeometry.Height(size);
        _vital = letter is null;

        // Rim thickness per size. It is also the inset of the inner hexagon, so the fill stops
        // exactly at the rim's inner edge, because the rim is stroked on a path inset by half this
        // width.
        var border = size switch
        {
            HexSize.Primary => 4.6,
            HexSize.Secondary => 3.4,
            HexSize.Tertiary => 3.0,
            _ => 2.6,
        };

        var inner = Hexagon(Width, Height, border);
        _levelClip = new RectangleGeometry(new Rect(0, Height, Width, 0));
        _lineClip = new RectangleGeometry(Rect.Empty);

        Root = new Canvas { Width = Width, Height = Height, IsHitTestVisible = false };
        // Negative insets grow the hexagon outward by 5 and 2.5, giving two layers of dark halo
        // behind the badge.
        Root.Children.Add(new Path { Data = Hexagon(Width, Height, -5.0), Fill = StatusHudStyle.BrushOf("#000000", 0.18) });
        Root.Children.Add(new Path { Data = Hexagon(Width, Height, -2.5), Fill = StatusHudStyle.BrushOf("#000000", 0.34) });

        Root.Children.Add(new Path { Data = inner, Fill = StatusHudStyle.Frozen(new SolidColorBrush(StatusHudStyle.Tint(tone.Rim, 0.13, 0.94))) });

        // Fill level — one rect bound to one number.
        Root.Children.Add(new Path
        {
            Data = inner,
            Clip = _levelClip,
            Fill = StatusHudStyle.Frozen(new LinearGradientBrush(
                StatusHudStyle.ColorOf(tone.Rim, 0.30), StatusHudStyle.ColorOf(tone.Rim, 0.40), 90)),
        });
        Root.Children.Add(new Path { Data = inner, Fill = DotGrain(tone.Rim, size == HexSize.Primary ? 9 : 7) });
        // Top-down sheen: faint white over the upper 42 percent of the box, then fully
        // transparent. The stops at 0.42 and 0.43 make a hard edge instead of a fade.
        Root.Children.Add(new Path
        {
            Data = inner,
            Fill = StatusHudStyle.Frozen(new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromArgb(36, 255, 255, 255), 0.0),
                    new(Color.FromArgb(18, 255, 255, 255), 0.42),
                    new(Color.FromArgb(0, 255, 255, 255), 0.43),
                    new(Color.FromArgb(0, 255, 255, 255), 1.0),
                }, 90)),
        });
        // The level LINE at the top of the fill, clipped to a thin band at the fill's top edge.
        Root.Children.Add(new Path { Data = inner, Clip = _lineClip, Fill = StatusHudStyle.BrushOf(tone.Icon, 0.75) });

        // Rim — the engine's stroke joins into a miter at the vertices, not a flat cut.
        Root.Children.Add(new Path
        {
            Data = Hexagon(Width, Height, border / 2),
            StrokeThickness = border,
            StrokeLineJoin = PenLineJoin.Miter,
            Stroke = StatusHudStyle.Frozen(new LinearGradientBrush(
                StatusHudStyle.ColorOf(tone.Rim), StatusHudStyle.Tint(tone.Rim, 0.82), 90)),
        });
        // Thin dark outline on the inner edge. It reuses StaleOpacity as its alpha.
        Root.Children.Add(new Path
        {
            Data = inner,
            Stroke = StatusHudStyle.BrushOf("#000000", StaleOpacity),
            StrokeThickness = 0.9,
        });

        // Icon / letter.
        var content = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (icon is not null)
        {
            var iconSize = size switch { HexSize.Primary => 32.0, HexSize.Secondary => 22, _ => 19.0 };
            content.Children.Add(new Path
            {
                Data = Geometry.Parse(icon),
                Fill = StatusHudStyle.BrushOf(tone.Icon),
                Stretch = Stretch.Uniform,
                Width = iconSize,
                Height = iconSize,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
        }
        else
        {
            content.Children.Add(new TextBlock
            {
                Text = letter,
                FontFamily = LetterFont,
                FontWeight = FontWeights.Bold,
                FontSize = 21,
                Foreground = StatusHudStyle.BrushOf(tone.Icon),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, -3, 0, -5),
            });
        }

        // Value — a 1px lower shadow for legibility, rendered under the light figure.
        var valueSize = size switch
        {
            HexSize.Primary => 21.0,
            HexSize.Secondary => 15,
            HexSize.Tertiary => 13.5,
            _ => 12.5,
        };
        // Added to the grid before _value so it draws underneath, shifted down 1px. The dash is
        // the placeholder that Set also restores for a missing value.
        _valueShadow = new TextBlock
        {
            Text = "–",
            FontFamily = ValueFont,
            FontSize = valueSize,
            Foreground = ShadowBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            RenderTransform = StatusHudStyle.Frozen(new TranslateTransform(0, 1)),
        };
        _value = new TextBlock
        {
            Text = "–",
            FontFamily = ValueFont,
            FontSize = valueSize,
            Foreground = TextBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        var valueStack = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, size == HexSize.Primary ? 3 : 1, 0, 0),
        };
        valueStack.Children.Add(_valueShadow);
        valueStack.Children.Add(_value);
        content.Children.Add(valueStack);

        // Sized to the badge so the centred StackPanel lands in the middle of the hexagon's box.
        Content = new Grid { Width = Width, Height = Height, IsHitTestVisible = false };
        Content.Children.Add(content);
        Root.Children.Add(Content);
    }

    /// <summary>A dot-grain fill, tiled.</summary>
    private static Brush DotGrain(string hex, double spacing)
    {
        // One dot of radius 0.95 centred in a spacing×spacing tile. Absolute viewbox and viewport
        // units keep the pitch fixed whatever the size of the path it fills.
        var brush = new DrawingBrush(new GeometryDrawing(
            StatusHudStyle.BrushOf(hex, StaleOpacity), null, new EllipseGeometry(new Point(spacing / 2, spacing / 2), 0.95, 0.95)))
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, spacing, spacing),
            Viewport = new Rect(0, 0, spacing, spacing),
        };
        return StatusHudStyle.Frozen(brush);
    }

    /// <summary>
    /// Whether the badge is currently dimmed as stale.
    /// </summary>
    public bool Stale { get; private set; }

    /// <summary>Sets the fill level, the level line and the value (0-100), and dims the badge
    /// while its feed is stale.</summary>
    public void Set(double? percent, bool stale = false)
    {
        // A null, NaN or infinite value resets the badge: it clears the stale state, shows the
        // dash, empties the fill and hides the line. This branch always writes and skips the
        // change check below.
        if (percent is not { } value || !double.IsFinite(value))
        {
            SetStale(false);
            _value.Text = _valueShadow.Text = "–";
            _value.Foreground = TextBrush;
            _levelClip.Rect = new Rect(0, Height, Width, 0);
            _lineClip.Rect = Rect.Empty;
            return;
        }

        // Out-of-range input is clamped before formatting, for example 130 becomes 100 and -5
        // becomes 0.
        var p = System.Math.Clamp(value, 0.0, 100.0);
        var text = Alvefen.Overlay.Services.VitalPercent.Format(p);
        // Render only a real change.
        if (stale == Stale && text == _value.Text &&
            _levelClip.Rect.Height > 0 == p > 0 &&
            System.Math.Abs(_levelClip.Rect.Height - Height * p / 100.0) < 0.05) return;

        // Reached only when something differs. The check above returns early when the stale flag,
        // the formatted text and the empty-or-not fill all match and the fill height is within
        // 0.05 of the target.
        SetStale(stale);
        _value.Text = _valueShadow.Text = text;
        // Stale grey takes precedence; otherwise a vital badge at 25 or below uses the low colour.
        _value.Foreground = stale ? StaleBrush : _vital && p <= 25 ? LowBrush : TextBrush;
        // Example: a Primary badge is 116·2/√3 ≈ 133.95 tall, so p = 40 gives fillY ≈ 133.95 −
        // 53.58 = 80.37, and the clip covers the bottom 53.58.
        var fillY = Height - Height * p / 100.0;
        _levelClip.Rect = new Rect(0, fillY, Width, Height - fillY);
        // The line is drawn only strictly between 0 and 100, as a 1.5-tall band centred on fillY.
        _lineClip.Rect = p > 0 && p < 100 ? new Rect(0, fillY - 0.75, Width, 1.5) : Rect.Empty;
    }

    private void SetStale(bool stale)
    {
        // Repeated calls with the same flag do nothing, so Root.Opacity is only written on a real
        // change.
        if (stale == Stale) return;
        Stale = stale;
        Root.Opacity = stale ? StaleOpacity : 1;
    }

    /// <summary>
    /// A hexagon with a vertex at the top, centred in a <paramref name="w"/> × <paramref name="h"/> box,
    /// inset by <paramref name="inset"/>.
    /// </summary>
    internal static Geometry Hexagon(double w, double h, double inset)
    {
        const double deg = System.Math.PI / 180;
        var cx = w / 2;
        var cy = h / 2;
        // r is the circumradius. Moving each side inward by inset shrinks it by inset / cos 30° =
        // inset·2/√3, for example h = 133.95 and inset 4.6 give r ≈ 66.98 − 5.31 = 61.67.
        var r = h / 2 - inset * 2 / System.Math.Sqrt(3);

        var figure = new PathFigure { IsClosed = true, IsFilled = true };
        for (var i = 0; i < 6; i++)
        {
            // i = 0 gives −90°, which is the top vertex because WPF's y axis points down; each
            // further step of 60° goes clockwise.
            var angle = deg * (60 * i - 90);
            var point = new Point(cx + r * System.Math.Cos(angle), cy + r * System.Math.Sin(angle));
            if (i == 0) figure.StartPoint = point;
            else figure.Segments.Add(new LineSegment(point, true));
        }
        var geometry = new PathGeometry(new[] { figure });
        // The geometry is frozen because the inner hexagon is shared as Data by several paths.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Comma-separated family lists: WPF falls back to the next family when one is not installed.
    /// </summary>
    private static readonly FontFamily ValueFont = new("Bahnschrift SemiBold, Bahnschrift, Segoe UI");
    private static readonly FontFamily LetterFont = new("Cambria, Georgia, Times New Roman");
    private static readonly Brush TextBrush = StatusHudStyle.BrushOf("#F2F1EE");
    private static readonly Brush LowBrush = StatusHudStyle.BrushOf("#FF8E86");
    private static readonly Brush ShadowBrush = StatusHudStyle.BrushOf("#000000", 0.55);
    private static readonly Brush StaleBrush = StatusHudStyle.BrushOf("#A7ADB4");
}
