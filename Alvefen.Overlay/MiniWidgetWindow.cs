using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Alvefen.Overlay.Models;

namespace Alvefen.Overlay;

/// <summary>
/// A small transparent, topmost widget window (mutations, prime, navigation, voice, groups).
/// MainWindow fills <see cref="ContentHost"/>; the window keeps its place, size and opacity in
/// <c>App.Settings.WidgetLayouts[key]</c>. Outside edit mode it is click-through; in edit mode
/// it shows a dashed frame and can be dragged (double-click puts it back at its default spot).
/// </summary>
public sealed class MiniWidgetWindow : Window
{
    private const double ScaleMin = 0.7, ScaleMax = 1.6;
    private const double EdgeMargin = 24, TopMargin = 120;

    private readonly string _key;
    private readonly double _baseWidth;
    private readonly double _baseHeight;
    private readonly Point _defaultOffset;
    private readonly bool _fitHeight;
    private readonly TextBlock _title;
    private readonly Border _frame;
    private readonly Rectangle _editFrame;
    private readonly Grid _scaled;
    private readonly ScaleTransform _scale = new(1, 1);
    private bool _editMode;
    private bool _placing;

    public StackPanel ContentHost { get; }

    public MiniWidgetWindow(string key, string title, double width, double height, Point defaultOffset, bool fitHeightToContent)
    {
        _key = key;
        _baseWidth = width;
        _baseHeight = height;
        _defaultOffset = defaultOffset;
        _fitHeight = fitHeightToContent;

        Title = "Alvefen – " + title;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.Manual;
        FontFamily = TryFindResource("NxFont") as FontFamily ?? FontFamily;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        _title = new TextBlock
        {
            Text = title,
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = WidgetVisuals.Brush(WidgetVisuals.MutedColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 4)
        };
        ContentHost = new StackPanel();
        var body = new StackPanel();
        body.Children.Add(_title);
        body.Children.Add(ContentHost);

        _frame = new Border
        {
            Background = TryFindResource("NxOverlayPanelBackground") as Brush ?? WidgetVisuals.Brush("#D90B1820"),
            BorderBrush = TryFindResource("NxBorderSubtle") as Brush ?? WidgetVisuals.Brush("#33FFFFFF"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Child = body
        };
        _editFrame = new Rectangle
        {
            Stroke = WidgetVisuals.Brush("#E650F6FF"),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 8,
            RadiusY = 8,
            Fill = WidgetVisuals.Brush("#0F50F6FF"),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _scaled = new Grid { Width = width, LayoutTransform = _scale, VerticalAlignment = VerticalAlignment.Top };
        if (!fitHeightToContent)
            _scaled.Height = height;
        _scaled.Children.Add(_frame);
        _scaled.Children.Add(_editFrame);
        Content = _scaled;

        var layout = Layout();
        var scale = layout.Width > 0 && width > 0 ? layout.Width / width : 1.0;
        SetScale(scale);

        SourceInitialized += (_, _) =>
        {
            Place();
            ApplyWindowStyle();
        };
        MouseLeftButtonDown += OnMouseDown;
        LocationChanged += (_, _) => Remember();
    }

    public void SetTitle(string title) => _title.Text = title;

    public void ApplyOpacity(double opacity) => Opacity = Math.Clamp(opacity, 0.2, 1.0);

    /// <summary>Resizes the widget to its default size times <paramref name="scale"/> and keeps it.</summary>
    public void ApplyScale(double scale)
    {
        SetScale(scale);
        var layout = Layout();
        layout.Width = _baseWidth * _scale.ScaleX;
        layout.Height = _baseHeight * _scale.ScaleY;
        App.SaveSettings();
        if (_fitHeight)
            FitHeightToContent();
    }

    /// <summary>Grows or shrinks the window to the height its current content needs.</summary>
    public void FitHeightToContent()
    {
        _scaled.Measure(new Size(_baseWidth * _scale.ScaleX, double.PositiveInfinity));
        var needed = Math.Ceiling(_scaled.DesiredSize.Height);
        if (needed > 0 && Math.Abs(needed - Height) > 0.5)
            Height = needed;
    }

    public void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        _editFrame.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        Cursor = enabled ? Cursors.SizeAll : null;
        ApplyWindowStyle();
    }

    /// <summary>Forgets the saved place and puts the widget back at its default spot.</summary>
    public void ResetPosition()
    {
        var layout = Layout();
        layout.X = -1;
        layout.Y = -1;
        App.SaveSettings();
        Place();
    }

    private WidgetLayoutState Layout()
    {
        if (!App.Settings.WidgetLayouts.TryGetValue(_key, out var layout))
        {
            layout = new WidgetLayoutState();
            App.Settings.WidgetLayouts[_key] = layout;
        }
        return layout;
    }

    private void SetScale(double scale)
    {
        var clamped = double.IsFinite(scale) ? Math.Clamp(scale, ScaleMin, ScaleMax) : 1.0;
        _scale.ScaleX = _scale.ScaleY = clamped;
        Width = Math.Ceiling(_baseWidth * clamped);
        if (!_fitHeight)
            Height = Math.Ceiling(_baseHeight * clamped);
        else
            FitHeightToContent();
    }

    // A saved place wins when it is still on a screen; otherwise the default stack position
    // below the top-right corner of the work area.
    private void Place()
    {
        var layout = Layout();
        var area = SystemParameters.WorkArea;
        var width = Width > 0 ? Width : _baseWidth;
        var height = Height > 0 ? Height : _baseHeight;
        double left, top;
        if (layout.X != -1 || layout.Y != -1)
        {
            (left, top) = OnVirtualScreen(layout.X, layout.Y, width, height);
        }
        else
        {
            left = area.Right - width - EdgeMargin + _defaultOffset.X;
            top = Math.Min(area.Top + TopMargin + _defaultOffset.Y, Math.Max(area.Top, area.Bottom - height));
        }
        _placing = true;
        Left = left;
        Top = top;
        _placing = false;
    }

    /// <summary>A saved position pulled back so the whole window stays on the virtual screen.</summary>
    internal static (double Left, double Top) OnVirtualScreen(double left, double top, double width, double height) =>
        (Math.Clamp(left, SystemParameters.VirtualScreenLeft,
            Math.Max(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - width)),
         Math.Clamp(top, SystemParameters.VirtualScreenTop,
            Math.Max(SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - height)));

    private void Remember()
    {
        if (_placing || !_editMode || !IsLoaded)
            return;
        var layout = Layout();
        layout.X = Left;
        layout.Y = Top;
    }

    private void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (!_editMode)
            return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            ResetPosition();
            return;
        }
        try { DragMove(); }
        catch (InvalidOperationException) { return; }
        Remember();
        App.SaveSettings();
    }

    private void ApplyWindowStyle() => StatusHud.StatusHudItemWindow.ApplyOverlayWindowStyle(this, _editMode);
}
