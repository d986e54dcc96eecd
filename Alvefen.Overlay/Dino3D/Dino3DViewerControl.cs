using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Dino3D;

/// <summary>
/// The dino preview of the dashboard, storage, skin editor and shop: the species'
/// picture (from <see cref="DinosaurAssetService"/>) on a turntable over an optional
/// scene backdrop, with the skin palette's regions beneath it. A render loop turns
/// the model at most at the set frame rate; interactive viewers are turned by drag,
/// read-only ones forward the mouse wheel to the page around them.
/// </summary>
public sealed class Dino3DViewerControl : UserControl, IDisposable
{
    private static readonly DinosaurAssetService Assets = new();
    private const double TurnDegreesPerSecond = 24;

    private readonly Grid _root = new() { ClipToBounds = true };
    private readonly ContentPresenter _backdrop = new();
    private readonly Image _model = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5), Margin = new Thickness(12, 12, 12, 28) };
    private readonly ScaleTransform _turn = new();
    private readonly UniformGrid _swatches = new() { Rows = 1, Height = 8, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 24, 10) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16) };
    private readonly DispatcherTimer _loop = new(DispatcherPriority.Render);
    private readonly DispatcherTimer _paletteDebounce = new();
    private DateTime _lastFrame = DateTime.UtcNow;
    private SkinPalette? _pendingPalette;
    private double _yaw;
    private bool _interactive = true;
    private bool _paused;
    private bool _dragging;
    private double _dragStartX;
    private double _dragStartYaw;
    private bool _disposed;

    public Dino3DViewerControl()
    {
        _model.RenderTransform = _turn;
        _message.SetResourceReference(TextBlock.ForegroundProperty, "NxTextMuted");
        _root.Children.Add(_backdrop);
        _root.Children.Add(_model);
        _root.Children.Add(_swatches);
        _root.Children.Add(_message);
        _root.Background = Brushes.Transparent;
        Content = _root;
        SetMaxFps(30);
        _loop.Tick += (_, _) => RenderFrame();
        _paletteDebounce.Tick += (_, _) =>
        {
            _paletteDebounce.Stop();
            if (_pendingPalette is { } palette) ShowPalette(palette);
        };
        MouseLeftButtonDown += OnDragStart;
        MouseMove += OnDrag;
        MouseLeftButtonUp += (_, _) => EndDrag();
        LostMouseCapture += (_, _) => _dragging = false;
        PreviewMouseWheel += OnWheel;
        Loaded += (_, _) => UpdateLoop();
        Unloaded += (_, _) => _loop.Stop();
        ShowEmpty("");
    }

    /// <summary>Raised by a read-only viewer for wheel input, in browser wheel units (line mode).</summary>
    public event EventHandler<Dino3DWheelEventArgs>? WheelForwarded;

    /// <summary>The species the viewer shows, or null while empty.</summary>
    public string? CurrentSpecies { get; private set; }

    public SkinPalette Palette { get; private set; } = SkinPalette.Default;

    public int? Pattern { get; private set; }

    public bool IsPaused => _paused;

    public bool IsDisposed => _disposed;

    public void ShowEmpty(string message)
    {
        CurrentSpecies = null;
        _model.Source = null;
        _model.Visibility = Visibility.Collapsed;
        _swatches.Visibility = Visibility.Collapsed;
        _message.Text = message;
        _message.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        UpdateLoop();
    }

    public Task LoadSpeciesAsync(string species, SkinPalette palette, CancellationToken ct)
        => LoadSpeciesAsync(species, palette, null, ct);

    public async Task LoadSpeciesAsync(string species, SkinPalette palette, int? pattern, CancellationToken ct = default)
    {
        var source = await Task.Run(() => Assets.Resolve(species), ct);
        ct.ThrowIfCancellationRequested();
        if (_disposed) return;
        if (source is null)
        {
            ShowEmpty(species);
            return;
        }

        CurrentSpecies = species;
        _model.Source = source;
        _model.Visibility = Visibility.Visible;
        _message.Visibility = Visibility.Collapsed;
        _yaw = 0;
        SetLook(palette, pattern);
        UpdateLoop();
    }

    /// <summary>Applies palette and pattern at once.</summary>
    public void SetLook(SkinPalette palette, int? pattern)
    {
        _paletteDebounce.Stop();
        Pattern = pattern;
        ShowPalette(palette);
    }

    /// <summary>Applies a palette after <paramref name="delayMs"/> without further changes (0 = now).</summary>
    public void SetPaletteDebounced(SkinPalette palette, int delayMs)
    {
        _paletteDebounce.Stop();
        if (delayMs <= 0)
        {
            ShowPalette(palette);
            return;
        }

        _pendingPalette = palette;
        _paletteDebounce.Interval = TimeSpan.FromMilliseconds(delayMs);
        _paletteDebounce.Start();
    }

    public void SetInteractive(bool interactive)
    {
        _interactive = interactive;
        Cursor = interactive ? Cursors.SizeWE : null;
        if (!interactive) EndDrag();
    }

    public void SetMaxFps(int fps) => _loop.Interval = TimeSpan.FromSeconds(1.0 / Math.Clamp(fps, 1, 240));

    /// <summary>A visual drawn behind the model (null removes it).</summary>
    public void SetSceneBackdrop(UIElement? backdrop) => _backdrop.Content = backdrop;

    public void Pause()
    {
        _paused = true;
        UpdateLoop();
    }

    public void Resume()
    {
        _paused = false;
        UpdateLoop();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _loop.Stop();
        _paletteDebounce.Stop();
        _model.Source = null;
        CurrentSpecies = null;
    }

    private void ShowPalette(SkinPalette palette)
    {
        Palette = palette;
        _swatches.Children.Clear();
        foreach (var hex in new[] { palette.Body, palette.Markings, palette.Flank, palette.Underbelly, palette.Detail,
                     palette.Display, palette.Eyes, palette.Teeth, palette.Mouth, palette.Claws })
        {
            _swatches.Children.Add(new Border { Background = BrushOf(hex), Margin = new Thickness(1, 0, 1, 0), CornerRadius = new CornerRadius(2) });
        }
        _swatches.Visibility = CurrentSpecies is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Brush BrushOf(string hex)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex));
        }
        catch (FormatException)
        {
            return Brushes.Gray;
        }
    }

    private void UpdateLoop()
    {
        var run = !_disposed && !_paused && IsLoaded && CurrentSpecies is not null;
        if (run && !_loop.IsEnabled)
        {
            _lastFrame = DateTime.UtcNow;
            _loop.Start();
        }
        else if (!run && _loop.IsEnabled)
        {
            _loop.Stop();
        }
    }

    private void RenderFrame()
    {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastFrame).TotalSeconds;
        _lastFrame = now;
        if (!_dragging) _yaw = (_yaw + TurnDegreesPerSecond * seconds) % 360;
        ApplyYaw();
    }

    private void ApplyYaw()
    {
        var scale = Math.Cos(_yaw * Math.PI / 180);
        _turn.ScaleX = Math.Abs(scale) < 0.05 ? 0.05 * Math.Sign(scale == 0 ? 1 : scale) : scale;
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (!_interactive || CurrentSpecies is null) return;
        _dragging = true;
        _dragStartX = e.GetPosition(this).X;
        _dragStartYaw = _yaw;
        CaptureMouse();
        e.Handled = true;
    }

    private void OnDrag(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var width = Math.Max(ActualWidth, 1);
        _yaw = _dragStartYaw + (e.GetPosition(this).X - _dragStartX) / width * 360;
        ApplyYaw();
    }

    private void EndDrag()
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_interactive) return;
        // browser convention: positive deltaY scrolls down; one notch = three lines
        WheelForwarded?.Invoke(this, new Dino3DWheelEventArgs(-e.Delta / 120.0 * 3, 1));
        e.Handled = true;
    }
}
