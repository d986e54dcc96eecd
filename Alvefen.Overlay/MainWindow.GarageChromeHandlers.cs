/*
 * Builds parts of the overlay window: a custom drag slider, colour and number helpers, the
 * park/restore/swap garage calls, window chrome handlers and one dashboard card. The garage calls
 * snapshot `StorageStateKey` (and, for parking, the slot ids) before calling the API. They then
 * poll `GetGarageAsync`, replacing the shared `_storage` until the snapshot differs, and finish
 * with a wallet and full refresh. Unconfirmed server outcomes start a background watch instead of
 * waiting. `SafeAction` lets only one wrapped action run at a time through `_actionInFlight`.
 * Resize, drag and toggle handlers change the window geometry or `_leftVisible`/`_rightVisible`,
 * then reapply the column layout and, for resize and drag, save the bounds.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Modules;
using Alvefen.Overlay.Modules.Wydalanie;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using WydalanieTone = Alvefen.Overlay.Modules.Wydalanie.WydalanieTone;
using UIElement = System.Windows.UIElement;
using Cursors = System.Windows.Input.Cursors;
using NumberStyles = System.Globalization.NumberStyles;
namespace Alvefen.Overlay
{
public partial class MainWindow
{
/// <summary>
/// Returns a Grid holding a track, a fill and a thumb, with `value` kept in the closure in the
/// range 0..1. `onChanged` receives the new value on every click or drag. Example: width 220 and
/// thumb 20 give usable 200, so value 0.25 puts the thumb's left margin at 50 and the fill width at
/// 60.
/// </summary>
private FrameworkElement NxDragSlider(double value, Action<double> onChanged)
{
    // Clamping here keeps an out-of-range starting value from placing the thumb outside the track.
    value = Math.Clamp(value, 0, 1);
    var root = new Grid
    {
        Height = ShopRowPreviewSize,
        Margin = new Thickness(0, 8, 0, 12),
        Cursor = Cursors.Hand
    };
    var track = new Border
    {
        Height = 7,
        CornerRadius = new CornerRadius(7),
        Background = Brush("#66151C21"),
        VerticalAlignment = VerticalAlignment.Center
    };
    var fill = new Border
    {
        Height = 7,
        CornerRadius = new CornerRadius(7),
        Background = Brush("#30F7FF"),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 0
    };
    var thumb = new Thumb
    {
        Width = 20,
        Height = 20,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Cursor = Cursors.Hand
    };
    // Replaces the Thumb's default look with the two-ellipse tree from `ThumbTemplateFactory`.
    thumb.Template = new ControlTemplate(typeof(Thumb))
    {
        VisualTree = ThumbTemplateFactory()
    };
    // Children added later draw on top, so the thumb sits above the fill, which sits above the
    // track.
    root.Children.Add(track);
    root.Children.Add(fill);
    root.Children.Add(thumb);
    void Layout()
    {
        // Subtracting the thumb width keeps the thumb inside the track at value 1. The floor of 1
        // also stops `Apply` from dividing by zero before the grid has been measured.
        double usable = Math.Max(1, root.ActualWidth - thumb.Width);
        thumb.Margin = new Thickness(value * usable, 0, 0, 0);
        // The fill ends at the thumb's centre, not at its left edge.
        fill.Width = Math.Max(0, thumb.Margin.Left + thumb.Width * 0.5);
    }
    void Apply(Point point)
    {
        double usable = Math.Max(1, root.ActualWidth - thumb.Width);
        // Maps the pointer so the thumb's centre follows the cursor. With usable 200 and thumb 20,
        // X = 110 gives (110 - 10) / 200 = 0.5, and X below 10 clamps to 0.
        value = Math.Clamp((point.X - thumb.Width * 0.5) / usable, 0, 1);
        Layout();
        onChanged(value);
    }
    // ActualWidth is only known after layout, so positions are recomputed on load and on every
    // resize.
    root.Loaded += (_, _) => Layout();
    root.SizeChanged += (_, _) => Layout();
    // A click anywhere on the track jumps the value there. Capturing the mouse lets the button-up
    // arrive even when it is released outside the slider.
    root.MouseLeftButtonDown += (_, e) =>
    {
        root.CaptureMouse();
        Apply(e.GetPosition(root));
    };
    root.MouseLeftButtonUp += (_, _) => root.ReleaseMouseCapture();
    // The drag delta itself is ignored; the absolute pointer position is read instead, so the
    // thumb tracks the cursor without accumulating deltas.
    thumb.DragDelta += (_, _) => Apply(Mouse.GetPosition(root));
    return root;
}
/// <summary>
/// Produces a Grid with a full-size ellipse and a second ellipse inset 3 px with a 1 px stroke. It
/// is built as a factory because `ControlTemplate.VisualTree` takes one.
/// </summary>
private FrameworkElementFactory ThumbTemplateFactory()
{
    var root = new FrameworkElementFactory(typeof(Grid));
    var aura = new FrameworkElementFactory(typeof(Ellipse));
    aura.SetValue(Shape.FillProperty, Brush("#3530F7FF"));
    root.AppendChild(aura);
    var core = new FrameworkElementFactory(typeof(Ellipse));
    core.SetValue(MarginProperty, new Thickness(3));
    core.SetValue(Shape.FillProperty, Brush("#30F7FF"));
    core.SetValue(Shape.StrokeProperty, Brush("#E9FBFF"));
    core.SetValue(Shape.StrokeThicknessProperty, 1.0);
    root.AppendChild(core);
    return root;
}
/// <summary>
/// Accepts only the trimmed `#` plus six hex digits form. " #1A2B3C " passes, while "#FFF" and an
/// eight-digit colour fail the length check.
/// </summary>
private bool IsHex(string value) =>
    !string.IsNullOrWhiteSpace(value) &&
    value.Trim().StartsWith("#") &&
    value.Trim().Length == 7 &&
    int.TryParse(value.Trim()[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
/// <summary>
/// Each channel is its byte divided by 255 and rounded to four decimals, with no other curve
/// applied. "#FF8000" gives [1, 0.502, 0]. Input that `IsHex` rejects returns null.
/// </summary>
private double[]? HexToLinearRgb(string value)
{
    if (!IsHex(value)) return null;
    string hex = value.Trim()[1..];
    double r = int.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
    double g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
    double b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
    return new[] { Math.Round(r, 4), Math.Round(g, 4), Math.Round(b, 4) };
}
/// <summary>
/// `BrushConverter` parses colour strings; in an eight-digit value the first pair is alpha. A
/// string it cannot parse makes it throw.
/// </summary>
private Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
/// <summary>
/// N0 with the German culture rounds to whole numbers and uses dots as group separators: 1234567.6
/// becomes "1.234.568".
/// </summary>
private string FormatNumber(double n) =>
    n.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));
/// <summary>
/// While an action is running, a second call returns at once without running anything. Failures
/// show a notice dialog only if the exception is not a `GarageReportedException` and the window is
/// loaded and visible. A success is followed by a forced full refresh whose errors are swallowed.
/// </summary>
private async Task SafeAction(Func<Task> action)
{
    if (_actionInFlight) return;

    _actionInFlight = true;
    try
    {
        await action();
    }
    catch (Exception ex)
    {
        // A GarageReportedException has already been shown to the user.
        if (ex is not GarageReportedException && IsLoaded && IsVisible)
            NoticeDialogWindow.ShowMessage(this, "Alvefen Overlay", UserFacingError(ex));
        // The flag must be cleared here because the `finally` below only covers the refresh.
        _actionInFlight = false;
        return;
    }

    try
    {
        // The action already succeeded. Refreshing the rest of the
        // overlay afterwards must never re-announce it as a failure.
        await RefreshAllAsync(forceRender: true);
    }
    catch
    {
    }
    finally
    {
        // Clears the flag whether the refresh succeeds or throws, so later actions are not
        // blocked.
        _actionInFlight = false;
    }
}
/// <summary>
/// Snapshots the state key and the slot ids before the API call so later comparisons can detect the
/// change. On error it starts the unconfirmed-outcome watch and then throws. On success it clears
/// the issue, notifies, polls until the garage state changes, then refreshes the wallet and the
/// view.
/// </summary>
private async Task ParkCurrentDinoAsync()
{
    if (App.AlvefenApi == null) throw new InvalidOperationException(Loc.T("Ov_Garage_NotConnected"));

    string previousStateKey = StorageStateKey();
    IReadOnlySet<string> slotsBefore = GarageSlotIds();

    // When the garage rules carry a park delay, a hint with that duration is shown before the
    // request, because the call may take that long.
    if (GarageRule("parkDelaySec") is { } buildSeconds)
    {
        if (IsLoaded && IsVisible)
            ToastWindow.ShowMessage(this,
                $"{GarageErrorText.ActionLabel(GarageAction.Pack)}: {Loc.F("Ov_Garage_ParkDelayHint", GarageErrorText.Duration(buildSeconds))}");
    }

    var result = await App.AlvefenApi.ParkGarageAsync(CancellationToken.None);

    if (result.Error is { } error)
    {
        WatchUnconfirmedGarage(error, previousStateKey, GarageAction.Pack, slotsBefore);
        // The watch is started before throwing, so it keeps running in the background while the
        // caller handles the failure.
        throw GarageWriteFailure(error, GarageAction.Pack);
    }

    ClearGarageIssue();
    PublishGarageNotification("park", Loc.T("Notify_GarageParked"), Loc.T("Notify_ServerConfirmed"));
    await RefreshGarageUntilChangedAsync(previousStateKey);
    await AfterGameStateChangedAsync();
}
/// <summary>
/// A wallet refresh failure is ignored. The full render is started but not awaited, so callers
/// continue before it finishes.
/// </summary>
private async Task AfterGameStateChangedAsync()
{
    try { await RefreshWalletAsync(); } catch { }
    _ = RefreshAllAsync(forceRender: true);
}
/// <summary>
/// Same flow as parking but without a slot snapshot, so an unconfirmed result falls back to the
/// short change poll.
/// </summary>
private async Task RestoreGarageDinoAsync(string garageDinoId)
{
    if (App.AlvefenApi == null) throw new InvalidOperationException(Loc.T("Ov_Garage_NotConnected"));
    string previousStateKey = StorageStateKey();
    var result = await App.AlvefenApi.RestoreGarageAsync(garageDinoId, CancellationToken.None);

    if (result.Error is { } error)
    {
        WatchUnconfirmedGarage(error, previousStateKey, GarageAction.Unpack);
        throw GarageWriteFailure(error, GarageAction.Unpack);
    }

    ClearGarageIssue();
    PublishGarageNotification("unpack", Loc.T("Notify_GarageUnpacked"), Loc.T("Notify_ServerConfirmed"));
    await RefreshGarageUntilChangedAsync(previousStateKey);
    await AfterGameStateChangedAsync();
}
/// <summary>
/// Does nothing unless the error kind is "unconfirmed". A park with a reported delay and a slot
/// snapshot is watched for min(delay + 20, `MaxLateWatchSeconds`) seconds; a 30 s delay gives 50 s
/// when the cap is higher. Either watch runs without being awaited.
/// </summary>
private void WatchUnconfirmedGarage(ApiError error, string previousStateKey,
    GarageAction action, IReadOnlySet<string>? slotsBefore = null)
{
    if (error.Garage?.Kind != "unconfirmed") return;

    if (action == GarageAction.Pack && error.Garage.ParkDelaySeconds is { } buildSeconds
        && slotsBefore != null)
    {
        // Server is still building the dossier: watch until a new park slot appears.
        WatchLateParkAsync(slotsBefore,
            TimeSpan.FromSeconds(Math.Min(buildSeconds + 20, MaxLateWatchSeconds)));
    }
    else
    {
        _ = RefreshGarageUntilChangedAsync(previousStateKey);
    }
}
/// <summary>Currently known garage slot ids.</summary>
private IReadOnlySet<string> GarageSlotIds()
{
    // A null `_storage` or a missing entries array yields an empty set. Entries without a string
    // id are dropped, and ids are compared ordinally.
    JsonArray? entries = _storage?["entries"] as JsonArray;
    return entries?.Select(e => e?["id"]?.GetValue<string>()).OfType<string>()
        .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);
}
/// <summary>
/// Polls the garage while the server is still finishing a dossier build. Reports
/// success only when a new park slot shows up.
/// </summary>
private async Task WatchLateParkAsync(IReadOnlySet<string> slotsBefore, TimeSpan watchFor)
{
    if (App.AlvefenApi == null) return;
    // If `GarageCooldownScope` returns a different value on a later pass, the watch stops without
    // reporting anything.
    string scope = GarageCooldownScope();
    DateTime until = DateTime.UtcNow + watchFor;
    OverlayRuntimeLog.Live("garage-late-watch", $"seconds={(int)watchFor.TotalSeconds}");

    while (DateTime.UtcNow < until)
    {
        // Each poll waits 3 s first, so a 50 s window allows about 16 fetches.
        await Task.Delay(3000);
        if (!string.Equals(GarageCooldownScope(), scope, StringComparison.Ordinal)) return;

        try
        {
            var result = await App.AlvefenApi.GetGarageAsync(CancellationToken.None);
            // A null value or a failed fetch simply moves on to the next poll. A successful one
            // replaces the shared `_storage` that the rest of the window reads.
            if (result.Value == null) continue;
            _storage = AlvefenGarageAdapter.Build(result.Value);
        }
        catch
        {
            continue;
        }

        // Only an id absent from the earlier snapshot counts as confirmation; slots that disappear
        // do not.
        if (GarageSlotIds().Any(id => !slotsBefore.Contains(id)))
        {
            ClearGarageIssue();
            OverlayRuntimeLog.Live("garage-late-watch", "confirmed");
            PublishGarageNotification("park", Loc.T("Notify_GarageParked"), Loc.T("Notify_ServerConfirmed"));
            if (IsLoaded && IsVisible)
                ToastWindow.ShowMessage(this,
                    $"{GarageErrorText.ActionLabel(GarageAction.Pack)}: {Loc.T("Ov_Garage_LateConfirmed")}");
            // The storage tab is re-rendered only when it is the one currently shown.
            if (_tab == "storage") RenderCurrentTab();
            await AfterGameStateChangedAsync();
            return;
        }
    }

    // Never appeared inside the watch window. The unknown-outcome warning stays.
    OverlayRuntimeLog.Live("garage-late-watch", "not-seen");
}
/// <summary>
/// Makes up to five fetches 500 ms apart and returns as soon as the state key differs from the
/// snapshot. Any exception ends the loop early. With no change it also waits after the fifth fetch,
/// about 2.5 s of delay in total plus request time.
/// </summary>
private async Task RefreshGarageUntilChangedAsync(string previousStateKey)
{
    if (App.AlvefenApi == null) return;
    for (int attempt = 0; attempt < 5; attempt++)
    {
        try { _storage = AlvefenGarageAdapter.Build((await App.AlvefenApi.GetGarageAsync(CancellationToken.None)).Value); }
        catch { break; }
        if (StorageStateKey() != previousStateKey) return;
        await Task.Delay(500);
    }
}
/// <summary>
/// Uses the same `RestoreGarageAsync` call as a restore. It differs only in the action label, the
/// error text built around the target species, and the notification.
/// </summary>
private async Task SwapGarageDinoAsync(string garageDinoId, string targetSpecies)
{
    if (App.AlvefenApi == null) throw new InvalidOperationException(Loc.T("Ov_Garage_NotConnected"));
    string previousStateKey = StorageStateKey();
    var result = await App.AlvefenApi.RestoreGarageAsync(garageDinoId, CancellationToken.None);

    if (result.Error is { } error)
    {
        WatchUnconfirmedGarage(error, previousStateKey, GarageAction.Swap);
        // Wraps the server's failure message in a text that names the target species.
        throw GarageWriteFailure(error, GarageAction.Swap,
            message => Loc.F("Ov_Garage_SwapFailed", targetSpecies, message));
    }

    ClearGarageIssue();
    PublishGarageNotification("swap", Loc.T("Notify_GarageSwapped"), Loc.F("Notify_GarageSwappedTo", targetSpecies));
    await RefreshGarageUntilChangedAsync(previousStateKey);
    await AfterGameStateChangedAsync();
}
/// <summary>
/// Applies every settings-dependent piece in turn, from widgets, performance, voice and visuals
/// through layout, timers and hotkeys. Rendering and widget updates come last, after the
/// settings-derived state is in place.
/// </summary>
public void ApplySettingsFromExternal()
{
    SyncGenericWidgetsFromSettings();
    ApplyPerformanceSettings();
    SyncStatusHud();
    // The voice configuration task is neither awaited nor observed.
    App.Voice?.ConfigureAsync();
    ApplySettingsVisuals();
    ApplyLayoutModeFromSettings();
    ApplyRefreshTimerState();
    ApplyUpdateTimerState();
    RestartHotkeys();
    RenderSidebars();
    RenderCurrentTab();
    UpdateWidgets();
}
private void ApplyRefreshTimerState()
{
    // Precedence: standalone skin editor first; then gate inactive or owner preview open gives the
    // waiting interval; otherwise the performance-mode profile.
    var interval = _standaloneSkinEditor
        ? StandaloneSkinEditorRefresh
        : !IsGateActive || _ownerPreviewOpen
            ? WaitingRefreshInterval
            : PerformanceProfiles.RefreshInterval(App.Settings.PerformanceMode);

    // The interval and `_lastRefreshTickAt` are reset only on a real change, so repeated calls do
    // not restart tick timing.
    if (_refreshTimer.Interval != interval)
    {
        _refreshTimer.Interval = interval;
        _lastRefreshTickAt = DateTime.UtcNow;
    }

    // Only starts the timer when it is stopped; this method never stops it.
    if (!_refreshTimer.IsEnabled)
    {
        _refreshTimer.Start();
    }
}
private void ApplyUpdateTimerState()
{
    // The check period is clamped to 5..180 minutes, so 2 becomes 5 and 600 becomes 180. It is set
    // even when the timer is about to be stopped.
    _updateTimer.Interval = TimeSpan.FromMinutes(Math.Clamp(App.Settings.AutoUpdateCheckMinutes, 5, 180));
    if (_standaloneSkinEditor)
    {
        _updateTimer.Stop();
        return;
    }
    if (App.Settings.AutoUpdateEnabled)
    {
        if (!_updateTimer.IsEnabled) _updateTimer.Start();
        // Every call with auto-update enabled also fires an immediate, unawaited check.
        _ = CheckForAutoUpdateAsync(false);
    }
    else
    {
        _updateTimer.Stop();
    }
}
/// <summary>
/// In the standalone skin editor only the centre column remains and the side panels and toggles
/// collapse. Otherwise column widths come from `Shell`, and hidden panels use Hidden so their
/// columns keep their size. The toggle arrows flip with each side's state.
/// </summary>
private void ApplyPanelVisibility()
{
    if (_standaloneSkinEditor)
    {
        LeftCol.Width = new GridLength(0);
        LeftToggleCol.Width = new GridLength(0);
        CenterCol.Width = new GridLength(1, GridUnitType.Star);
        RightToggleCol.Width = new GridLength(0);
        RightCol.Width = new GridLength(0);
        LeftPanel.Visibility = Visibility.Collapsed;
        LeftToggle.Visibility = Visibility.Collapsed;
        RightToggle.Visibility = Visibility.Collapsed;
        RightPanel.Visibility = Visibility.Collapsed;
        return;
    }

    var shell = Shell;

    LeftCol.Width = new GridLength(shell.LeftWidth);
    CenterCol.Width = ShellCenterWidth(shell);
    RightCol.Width = new GridLength(shell.RightWidth);
    LeftToggleCol.Width = new GridLength(shell.ToggleWidth);
    RightToggleCol.Width = new GridLength(shell.ToggleWidth);

    LeftPanel.Visibility = _leftVisible ? Visibility.Visible : Visibility.Hidden;
    RightPanel.Visibility = _rightVisible ? Visibility.Visible : Visibility.Hidden;
    LeftToggle.Content = _leftVisible ? "‹" : "›";
    RightToggle.Content = _rightVisible ? "›" : "‹";
    ApplyMapBoardLayout();
    ApplyExpandedBackdrop();
}
/// <summary>
/// Grows or shrinks from the corner. `Math.Max` keeps each maximum at or above the minimum, because
/// `Math.Clamp` throws when the bounds are reversed. Bounds are saved on every drag step.
/// </summary>
private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
{
    (double maxWidth, double maxHeight) = _standaloneSkinEditor
        ? (Math.Max(MinWidth, SystemParameters.WorkArea.Width - 8), Math.Max(MinHeight, SystemParameters.WorkArea.Height - 8))
        : Shell.MaxResize(MinWidth, MinHeight,
            SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

    Width = Math.Clamp(Width + e.HorizontalChange, MinWidth, maxWidth);
    Height = Math.Clamp(Height + e.VerticalChange, MinHeight, maxHeight);
    ApplyPanelVisibility();
    SaveBounds();
}
/// <summary>
/// The thumb's Tag decides the edges, so a tag containing both "Top" and "Left" moves both. Right
/// and bottom change only the size. Left and top move the origin so the opposite edge stays fixed:
/// Left 100 and Width 400 give right 500, and a -50 drag yields Width 450 and Left 50.
/// </summary>
private void EdgeResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
{
    if (sender is not Thumb thumb) return;
    string tag = thumb.Tag?.ToString() ?? "";
    (double maxWidth, double maxHeight) = _standaloneSkinEditor
        ? (Math.Max(MinWidth, SystemParameters.WorkArea.Width - 8), Math.Max(MinHeight, SystemParameters.WorkArea.Height - 8))
        : Shell.MaxResize(MinWidth, MinHeight,
            SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
    double right = Left + Width;
    double bottom = Top + Height;

    if (tag.Contains("Right", StringComparison.OrdinalIgnoreCase))
        Width = Math.Clamp(Width + e.HorizontalChange, MinWidth, maxWidth);

    if (tag.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
        Height = Math.Clamp(Height + e.VerticalChange, MinHeight, maxHeight);

    if (tag.Contains("Left", StringComparison.OrdinalIgnoreCase))
    {
        double nextWidth = Math.Clamp(Width - e.HorizontalChange, MinWidth, maxWidth);
        Width = nextWidth;
        Left = right - nextWidth;
    }

    if (tag.Contains("Top", StringComparison.OrdinalIgnoreCase))
    {
        double nextHeight = Math.Clamp(Height - e.VerticalChange, MinHeight, maxHeight);
        Height = nextHeight;
        Top = bottom - nextHeight;
    }

    // Finally keeps the window inside the work area. If the window is wider than the work area,
    // the upper bound falls back to the left edge so the clamp stays valid.
    Left = Math.Clamp(Left, SystemParameters.WorkArea.Left,
        Math.Max(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Right - Width));
    Top = Math.Clamp(Top, SystemParameters.WorkArea.Top,
        Math.Max(SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Bottom - Height));
    ApplyPanelVisibility();
}
/// <summary>
/// Edge drags save bounds once at the end, unlike the corner thumb, which saves on every delta.
/// </summary>
private void EdgeResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
{
    SaveBounds();
}
/// <summary>
/// `DragMove` returns only after the mouse button is released, so the bounds are saved at the final
/// position.
/// </summary>
private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
    if (e.ButtonState == MouseButtonState.Pressed)
    {
        DragMove();
        SaveBounds();
    }
}
private void Dashboard_Click(object sender, RoutedEventArgs e) => SetTab("dashboard");
private void Storage_Click(object sender, RoutedEventArgs e) => SetTab("storage");
private void Shop_Click(object sender, RoutedEventArgs e) => SetTab("shop");
private void Map_Click(object sender, RoutedEventArgs e) => SetTab("map");
private void Skin_Click(object sender, RoutedEventArgs e) => SetTab("skin");
private void Voice_Click(object sender, RoutedEventArgs e) => ToggleVoiceWidget();
/// <summary>
/// Keeps a single settings window. An open one is brought forward; on close the reference is
/// cleared and the entitlement refresh is started with `true`.
/// </summary>
private void Settings_Click(object sender, RoutedEventArgs e)
{
    if (_settingsWindow is { IsLoaded: true })
    {
        _settingsWindow.Activate();
        return;
    }

    _settingsWindow = new SettingsWindow(this) { Owner = this };
    _settingsWindow.Closed += (_, _) =>
    {
        _settingsWindow = null;
        _ = App.PlayerWebsite.RefreshEntitlementAsync(true);
    };
    _settingsWindow.Show();
    _settingsWindow.Activate();
}
/// <summary>
/// An async void handler is required by the event signature; exceptions from the check are not
/// caught here.
/// </summary>
private async void Update_Click(object sender, RoutedEventArgs e)
{
    await CheckForUpdatesManuallyAsync();
}
public Task CheckForUpdatesManuallyAsync()
    => OverlayUpdateUi.CheckAsync(this, manual: true);
private Task CheckForAutoUpdateAsync(bool startup)
    => App.Settings.AutoUpdateEnabled
        ? OverlayUpdateUi.CheckAsync(this, manual: false)
        : Task.CompletedTask;
private void Minimize_Click(object sender, RoutedEventArgs e)
{
    HideOverlay();
}
private void Max_Click(object sender, RoutedEventArgs e)
{
    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
/// <summary>
/// In the standalone skin editor only this window closes; otherwise the whole app shuts down with a
/// reason tag.
/// </summary>
private void Close_Click(object sender, RoutedEventArgs e)
{
    if (_standaloneSkinEditor)
    {
        Close();
        return;
    }

    App.RequestShutdown("close-button");
}
private void LeftToggle_Click(object sender, RoutedEventArgs e)
{
    _leftVisible = !_leftVisible;
    ApplyPanelVisibility();
}
private void RightToggle_Click(object sender, RoutedEventArgs e)
{
    _rightVisible = !_rightVisible;
    ApplyPanelVisibility();
}
private void AddWydalanieCard()
{
    var card = WydalanieCard();
    if (card != null) ContentRoot.Children.Add(card);
}
/// <summary>
/// Clears `_wydalanieCountdownLine` on every build so no line from an earlier card is kept. A null
/// model stops the timer and no card is added. Otherwise the caption, stomach row, buttons,
/// countdown and status are stacked in that order.
/// </summary>
private Border? WydalanieCard()
{
    _wydalanieCountdownLine = null;
    var model = _wydalanie.Build(_currentPlayer.Wydalanie, _currentPlayer.WydalanieReceivedAt);
    if (model == null)
    {
        _wydalanieTimer?.Stop();
        return null;
    }

    var stack = new StackPanel();
    stack.Children.Add(DashCaption(Loc.T("Wyd_Title")));
    if (model.StomachPercent is { } percent)
        stack.Children.Add(DashVitalRow(Loc.T("Wyd_Stomach"), VitalPercent.Format(percent),
            percent, WydalanieStomachColor));

    if (model.ShowPoop || model.ShowStop)
        stack.Children.Add(WydalanieButtons(model));

    if (model.CountdownText is { } countdown)
    {
        _wydalanieCountdownLine = new TextBlock
        {
            Text = countdown, FontFamily = DashFont, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Foreground = DashBrush("NxTextPrimary"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        };
        AutomationProperties.SetAutomationId(_wydalanieCountdownLine, "WydalanieCountdown");
        stack.Children.Add(_wydalanieCountdownLine);
    }

    if (model.StatusText is { } status)
    {
        // Maps the tone to a brush key; any other tone uses the muted text brush.
        var tone = model.Tone switch
        {
            WydalanieTone.Success => "NxSuccess",
            WydalanieTone.Warning => "NxWarning",
            _ => "NxTextMuted"
        };
        var line = new TextBlock
        {
            Text = status, FontFamily = DashFont, FontSize = 11.5,
            Foreground = DashBrush(tone), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        AutomationProperties.SetAutomationId(line, "WydalanieStatus");
        stack.Children.Add(line);
    }

    // The caption is always first, so a count above 1 means content follows. A trailing non-text
    // element, such as the button row or vital row, loses its margin so the card has no extra
    // bottom gap.
    if (stack.Children.Count > 1
        && stack.Children[^1] is FrameworkElement last
        && last is not TextBlock)
    {
        last.Margin = new Thickness(0);
    }

    // Runs after `_wydalanieCountdownLine` has been set, or left null, for this model.
    UpdateWydalanieTimer(model);
    var card = DashSection(stack);
    AutomationProperties.SetAutomationId(card, "WydalanieCard");
    return card;
}
/// <summary>
/// One equal-width column per shown button, with 4 px on each side between neighbours. Two buttons
/// get margins (0,0,4,0) and (4,0,0,0); a single button gets none. A 2 px top gap is added only
/// below a stomach row.
/// </summary>
private Grid WydalanieButtons(WydalanieCardModel model)
{
    var row = new Grid
    {
        Margin = new Thickness(0, model.StomachPercent == null ? 0 : 2, 0, 0)
    };

    var buttons = new List<Button>(2);
    if (model.ShowPoop)
        buttons.Add(WydalanieButton("Wyd_Poop", "poop", "WydalaniePoop",
            model.PoopEnabled, primary: true));
    if (model.ShowStop)
        buttons.Add(WydalanieButton("Wyd_Stop", "stop", "WydalanieStop",
            model.StopEnabled, primary: false));

    for (int i = 0; i < buttons.Count; i++)
    {
        row.ColumnDefinitions.Add(new ColumnDefinition());
        buttons[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == buttons.Count - 1 ? 0 : 4, 0);
        Grid.SetColumn(buttons[i], i);
        row.Children.Add(buttons[i]);
    }
    return row;
}
}
}
