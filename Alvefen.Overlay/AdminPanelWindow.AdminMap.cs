/*
 * Builds and refreshes the admin panel's map tab, which holds a fixed-size map surface with
 * basemap, trail and marker layers, plus a side column on the right. RenderAdminMap wires a
 * polling timer once and starts it. It requests the basemap once, draws right away, then starts
 * loading data. LoadAdminMapAsync stores the server snapshot in _mapData or _mapError and can also
 * fetch the selected player's trail into _trail, redrawing only while the Map tab is active. Pan
 * and zoom live in _adminMapView, and ApplyAdminMapView copies them onto the surface transforms.
 * Drawing always runs in this order: ensure the shell exists, repaint the layers, then render the
 * side column.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    // 卡内标签→值的进度条。
    private void VitalMeter(Panel target, string name, double value, double max)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 0, S4, 8) };
        var head = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = name, Style = Res("AdminLabelStyle") });
        var meterValue = new TextBlock
        {
            Text = VitalMeterText(value, max),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResBrush("AdminHeadingTextBrush")
        };
        Grid.SetColumn(meterValue, 1);
        head.Children.Add(meterValue);
        wrap.Children.Add(head);
        // The ratio sets the star widths of the two bar columns. For example, value 30 and max 120
        // gives 0.25, so the filled border takes a quarter of the width and the empty column takes
        // 0.75.
        var ratio = Math.Clamp(value / max, 0, 1);
        var bar = new Border
        {
            Height = 4, CornerRadius = new CornerRadius(2),
            Background = ResBrush("AdminCardBrush")
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - ratio, GridUnitType.Star) });
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = (Brush)Resources["AdminAccent"] });
        bar.Child = grid;
        wrap.Children.Add(bar);
        target.Children.Add(wrap);
    }

    // 服务器地图正在游玩的玩家。
    private void RenderAdminMap()
    {
        // The timer and close handlers are attached only once, so calling RenderAdminMap again
        // does not stack duplicate Tick handlers. After switching away from the Map tab, the next
        // tick stops the timer instead of refreshing.
        if (!_mapTimerHooked)
        {
            _mapTimerHooked = true;
            _mapTimer.Tick += async delegate
            {
                if (_tab == "Map") await LoadAdminMapAsync(true);
                else _mapTimer.Stop();
            };
            // 面板关闭后停表，不再轮询残留控件。
            Closed += delegate { _mapTimer.Stop(); };
        }
        _mapTimer.Start();
        EnsureAdminBasemap();
        DrawAdminMap();
        // The load runs fire-and-forget, so the first frame is drawn from cached data before the
        // snapshot arrives.
        _ = LoadAdminMapAsync(true);
    }

    // 地形底图只请求一次，后续按标记不再重试。
    private void EnsureAdminBasemap()
    {
        // The flag is set before the request starts and is never reset, so a failed basemap fetch
        // is not retried for this window.
        if (_adminBasemapRequested) return;
        _adminBasemapRequested = true;
        _ = Task.Run(async () =>
        {
            AldaDexMapAssets.Result assets;
            try
            {
                assets = await new AldaDexMapAssets().EnsureAsync(_closed.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 底图失败不影响看板。
                OverlayRuntimeLog.Lifetime("map.basemap.admin_failed", ex.GetType().Name + ": " + ex.Message);
                return;
            }
            // The asset fetch runs on a worker thread, so applying the result is marshalled back
            // onto the UI thread.
            Dispatcher.Invoke(new BasemapLoad { assets = assets, window = this }.Apply);
        });
    }

    // 轮询面板后台，选中玩家时一并取轨迹。
    // withTrail=true 才拉轨迹。
    private async Task LoadAdminMapAsync(bool withTrail)
    {
        // This guard makes an overlapping timer tick skip its refresh rather than queue a second
        // request. The flag is cleared in finally, so a failed request does not block later ticks.
        if (_mapLoading || _closed.IsCancellationRequested) return;
        _mapLoading = true;
        try
        {
            var snapshot = await _api.GetAdminMapAsync(_closed.Token);
            if (snapshot.Ok && snapshot.Value is not null)
            {
                _mapData = snapshot.Value;
                _mapError = null;
            }
            else
            {
                // On error, _mapData is left as it was. A transient error while older data exists
                // shows the short refresh-failed text over the stale map; any other error shows
                // the access-error description.
                _mapError = AdminRequestRules.IsTransient(snapshot.Error?.Code) && _mapData is not null
                    ? Loc.T("Admin_RefreshFailed")
                    : MainWindow.DescribeAdminAccessError(snapshot.Error);
            }

            // The trail load sits inside the same try, so a cancellation there is also swallowed
            // and skips the redraw.
            if (withTrail) await LoadAdminTrailAsync();
        }
        catch (OperationCanceledException)
        {
            // 窗口关闭后的延迟回调，静默丢弃。
            return;
        }
        finally { _mapLoading = false; }
        // Drawing happens only after the loading flag is cleared, and only if the user is still on
        // the Map tab.
        if (_tab == "Map") DrawAdminMap();
    }

    // 选中玩家的服务器历史轨迹；取新值，同一玩家时旧值保留。
    private async Task LoadAdminTrailAsync()
    {
        // The selected id is captured before the await, so the response is checked against the
        // player it was requested for, even if the selection changes in the meantime.
        var trailId = Selected;
        if (trailId is null)
        {
            _trail = null;
            return;
        }

        var trail = await _api.GetAdminTrailAsync(trailId, _trailMinutes, _closed.Token);
        // A response is accepted only when its SteamId matches the requested player. If the
        // request fails, the old trail is kept only when it already belongs to that player;
        // otherwise it is cleared.
        if (trail.Ok && trail.Value?.SteamId == trailId) _trail = trail.Value;
        else if (_trail?.SteamId != trailId) _trail = null;
    }

    // 选中变化后先用缓存轨迹立即重绘，再异步补新轨迹。
    private void OnAdminMapSelectionChanged()
    {
        // 新选中者且本地无轨迹时先清空，绝不复用先前那名玩家的足迹。
        if (_trail?.SteamId != Selected) _trail = null;
        DrawAdminMap();
        // The trail fetch is queued on the dispatcher so the immediate redraw above is not
        // delayed. A second redraw follows only if the Map tab is still shown.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await LoadAdminTrailAsync();
            if (_tab == "Map") DrawAdminMap();
        });
    }

    private void DrawAdminMap()
    {
        EnsureAdminMapShell();
        RepaintAdminMapLayers();
        RenderAdminMapSide();
    }

    private void EnsureAdminMapShell()
    {
        // The shell is reused while its root is still attached to _workspace. If another tab has
        // replaced the workspace content, the whole layout is rebuilt. The new transforms are
        // seeded from _adminMapView, so the pan and zoom survive the rebuild.
        if (_adminMapRoot is not null && _adminMapRoot.Parent == _workspace) return;

        _workspace.Children.Clear();
        _workspace.ColumnDefinitions.Clear();
        _workspace.RowDefinitions.Clear();
        // 地图列占满剩余宽度；右栏保持稳定列宽。
        _workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

        const double Surface = MapSurface;
        // Frame and surface share one size, so at zoom 1 with zero offsets the surface exactly
        // fills the frame.
        const double side = Surface;
        var aspect = AldaDexMapDefinition.AspectRatio;
        // 地图本体：固定 1000×aspect 表面，平移/缩放落在 MapViewport 上。
        var frame = new Grid
        {
            Width = side,
            Height = Surface * aspect,
            Background = ResBrush("AdminCardBrush"),
            ClipToBounds = true,
            Focusable = true
        };
        // Scale is applied before translate around origin 0,0, so the offsets are in frame pixels
        // after zooming.
        _adminMapScale = new ScaleTransform(_adminMapView.Zoom, _adminMapView.Zoom);
        _adminMapTranslate = new TranslateTransform(_adminMapView.OffsetX, _adminMapView.OffsetY);
        var transform = new TransformGroup();
        transform.Children.Add(_adminMapScale);
        transform.Children.Add(_adminMapTranslate);

        var surface = new Grid
        {
            Width = Surface,
            Height = Surface * aspect,
            RenderTransformOrigin = new Point(0, 0),
            RenderTransform = transform
        };
        // The basemap and trail layers ignore hit testing, so clicks pass through to the markers
        // on top or to the frame.
        _adminBasemapImage = new Image { Source = _adminBasemap, Stretch = Stretch.Fill, IsHitTestVisible = false };
        _adminTrailLayer = new Canvas { IsHitTestVisible = false };
        _adminMarkerLayer = new Canvas();
        surface.Children.Add(_adminBasemapImage);
        surface.Children.Add(_adminTrailLayer);
        surface.Children.Add(_adminMarkerLayer);
        frame.Children.Add(surface);
        // 滚轮/左键拖拽只改变视口。
        frame.MouseWheel += delegate(object _, MouseWheelEventArgs e)
        {
            var p = e.GetPosition(frame);
            // The cursor position is taken in frame coordinates, so it is unaffected by the
            // Viewbox scaling. Marking the event handled keeps an enclosing scroller from also
            // scrolling.
            if (_adminMapView.Wheel(p.X, p.Y, e.Delta)) ApplyAdminMapView();
            e.Handled = true;
        };
        frame.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(frame);
            _adminMapView.BeginPress(p.X, p.Y);
            frame.Focus();
        };
        frame.MouseMove += delegate(object _, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(frame);
            // The mouse is captured only once DragTo reports a real drag, so a plain click on a
            // marker is not captured.
            if (!_adminMapView.DragTo(p.X, p.Y)) return;
            if (!frame.IsMouseCaptured) frame.CaptureMouse();
            ApplyAdminMapView();
        };
        frame.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs e)
        {
            // 拖过不当成点选。
            if (_adminMapView.EndPress()) e.Handled = true;
            if (frame.IsMouseCaptured) frame.ReleaseMouseCapture();
        };
        // Ending the press on a lost capture prevents a stuck drag state, for example when focus
        // is lost mid-drag.
        frame.LostMouseCapture += delegate { _adminMapView.EndPress(); };

        var shell = new Grid();
        // The Uniform Viewbox scales the fixed-size frame to fit the available space without
        // distorting the map's aspect ratio.
        shell.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            BorderBrush = ResBrush("AdminCardBorderBrush"),
            BorderThickness = new Thickness(1),
            Background = ResBrush("AdminCardBrush"),
            Child = new Viewbox
            {
                Child = frame,
                Stretch = Stretch.Uniform
            }
        });
        var zoomTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0)
        };
        zoomTools.Children.Add(AdminMapButton(Loc.T("AdminMap_MeButton"), Loc.T("AdminMap_CenterMe"), CenterAdminMapOnMe));
        zoomTools.Children.Add(AdminMapButton("1:1", Loc.T("AdminMap_ResetView"), delegate { _adminMapView.Reset(1); ApplyAdminMapView(); }));
        shell.Children.Add(zoomTools);
        shell.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminMap_ZoomHint"),
            FontSize = 10.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12, 0, 0, 8)
        });

        _adminMapRoot = new Grid { Margin = new Thickness(20, 18, 12, 18) };
        _adminMapRoot.Children.Add(shell);
        _workspace.Children.Add(_adminMapRoot);

        _adminMapSide = new StackPanel { Margin = new Thickness(4, 18, 20, 18) };
        var sideScroll = new ScrollViewer
        {
            Content = _adminMapSide,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(sideScroll, 1);
        _workspace.Children.Add(sideScroll);

        // This first apply syncs the new transforms and the marker counter-scale with the current
        // view.
        ApplyAdminMapView();
    }

    private Button AdminMapButton(string text, string tooltip, Action click)
    {
        var b = new Button
        {
            Content = text,
            ToolTip = tooltip,
            Style = Res("AdminSecondaryButtonStyle"),
            Height = 28,
            MinWidth = 40,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(10, 0, 10, 0)
        };
        b.Click += delegate { click(); };
        return b;
    }

    private void ApplyAdminMapView()
    {
        // The transforms do not exist until the shell has been built, so an early call does
        // nothing.
        if (_adminMapScale is null || _adminMapTranslate is null) return;
        _adminMapScale.ScaleX = _adminMapScale.ScaleY = _adminMapView.Zoom;
        _adminMapTranslate.X = _adminMapView.OffsetX;
        _adminMapTranslate.Y = _adminMapView.OffsetY;
        // Markers get the inverse of the zoom so they keep a constant size on screen. For example,
        // zoom 2 gives a marker scale of 0.5.
        _adminMarkerScale.ScaleX = _adminMarkerScale.ScaleY = 1.0 / _adminMapView.Zoom;
        // 轨迹线随缩放保持视觉 3px。
        if (_adminTrailLayer is null) return;
        // At zoom 4 the stroke becomes 0.75 surface units, which the scale transform renders back
        // as 3 pixels.
        foreach (var line in _adminTrailLayer.Children.OfType<Line>())
            line.StrokeThickness = 3.0 / _adminMapView.Zoom;
    }

    private void CenterAdminMapOnMe()
    {
        var me = App.Settings.SteamId;
        // Only a player matching the configured SteamId and reporting a position can be centred
        // on. A blank SteamId, no data, or no match shows a toast instead.
        var mine = string.IsNullOrWhiteSpace(me)
            ? null
            : _mapData?.Players.FirstOrDefault(p => p.SteamId == me && p.Position is not null);
        var pos = mine?.Position;
        if (pos is null) { ToastWindow.ShowMessage(this, Loc.T("AdminMap_MeUnknown"), false); return; }
        // The player's position is converted by ToSurface into surface coordinates, the space that
        // CenterOn works in.
        var surface = ToSurface(pos.X, pos.Y);
        _adminMapView.CenterOn(surface.X, surface.Y, 2);
        ApplyAdminMapView();
    }

    private void RepaintAdminMapLayers()
    {
        // The layers are null until EnsureAdminMapShell has run.
        if (_adminMarkerLayer is null || _adminTrailLayer is null) return;
        _adminTrailLayer.Children.Clear();
        _adminMarkerLayer.Children.Clear();

        var selected = Selected;
        DrawTrail(_adminTrailLayer, selected);

        // Players without a position are skipped, and null map data counts as an empty list.
        // Ordering by a boolean puts false first, so the selected player's marker is added last
        // and drawn above the others.
        foreach (var player in (_mapData?.Players ?? Array.Empty<OverlayAdminMapPlayerDto>()).Where(p => p.Position is not null).OrderBy(p => p.SteamId == selected))
            _adminMarkerLayer!.Children.Add(Marker(player, player.SteamId == selected));

        // Reapplying the view sets the zoom-adjusted thickness on the trail lines just created.
        ApplyAdminMapView();
    }
}
