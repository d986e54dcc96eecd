using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

// Showing/hiding the overlay, its bounds, and the tab lookups the hotkeys and wheel use.
public partial class MainWindow
{
    private static TimeSpan OverlayMePollInterval(string? milliseconds)
        => int.TryParse(milliseconds, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) && ms > 0
            ? TimeSpan.FromMilliseconds(ms)
            : PerformanceProfiles.DefaultOverlayMeInterval;

    private static IEnumerable<T> VisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var nested in VisualDescendants<T>(child)) yield return nested;
        }
    }

    internal void ShowOverlay()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal void HideOverlay()
    {
        SaveBounds();
        Hide();
    }

    internal void ToggleOverlay()
    {
        if (IsVisible && WindowState != WindowState.Minimized) HideOverlay();
        else ShowOverlay();
    }

    private void SaveBounds()
    {
        if (_standaloneSkinEditor || WindowState != WindowState.Normal) return;
        App.Settings.SetWindowBounds(_appliedLayoutMode, Left, Top, Width, Height);
        App.SaveSettings();
    }

    private Button? TabButtonOf(string key) => key switch
    {
        "dashboard" => DashboardTab,
        "storage" => StorageTab,
        "shop" => ShopTab,
        "map" => MapTab,
        "quests" => QuestsTab,
        "groups" => GroupsTab,
        _ => null,
    };

    internal bool IsTabAvailable(string key) => TabButtonOf(key) is { Visibility: Visibility.Visible };

    private void OnTabHotkey(string tab)
    {
        if (!IsTabAvailable(tab)) return;
        ShowOverlay();
        if (tab == "dashboard" || IsGateActive) SetTab(tab);
    }

    private void UpdateShopStatus(string key) => SetSkinStatus(Loc.T(key));

    // The support panel slides in over a scrim; closing animates out, then closes the popup
    // unless it was reopened meanwhile (SupportPanelCloseState).
    private void SetSupportPanelOpen(bool open)
    {
        open = open && !_standaloneSkinEditor && IsVisible && WindowState != WindowState.Minimized;
        if (open == _supportPanelOpen) return;
        _supportPanelOpen = open;
        var generation = ++_supportPanelGeneration;
        if (open)
        {
            if (_notifyPanelOpen) SetNotificationPanelOpen(false);
            EnsureSupportPolling();
            RenderSupportPanel(true);
            SupportPanelPopup.IsOpen = true;
            AnimateSupportPanel(1, 0, SupportPanelOpenDuration, null);
            return;
        }
        var close = new SupportPanelCloseState { generation = generation, window = this };
        AnimateSupportPanel(0, 16, SupportPanelCloseDuration, new CompletionCallback { completed = close.OnCloseFinished });
    }

    private void AnimateSupportPanel(double opacity, double offsetY, Duration duration, CompletionCallback? done)
    {
        var fade = new DoubleAnimation(opacity, duration);
        if (done != null) fade.Completed += done.OnCompleted;
        SupportPanel.BeginAnimation(UIElement.OpacityProperty, fade);
        SupportPanelScrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, duration));
        SupportPanelSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offsetY, duration));
    }

    // Hidden, minimized or closed window: the panel goes away without animation.
    private void CloseSupportPanelNow()
    {
        _supportPanelOpen = false;
        _supportPanelGeneration++;
        SupportPanelPopup.IsOpen = false;
        SupportPanelSlide.BeginAnimation(TranslateTransform.YProperty, null);
        SupportPanel.BeginAnimation(UIElement.OpacityProperty, null);
        SupportPanelScrim.BeginAnimation(UIElement.OpacityProperty, null);
    }

    private void SupportPanelScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SetSupportPanelOpen(false);
        e.Handled = true;
    }

    private void SupportPanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        SetSupportPanelOpen(false);
        e.Handled = true;
    }

    private async void PreJoinRetry_Click(object sender, RoutedEventArgs e)
    {
        _lastRefreshTickAt = DateTime.UtcNow;
        await RefreshAllAsync(forceRender: true);
    }

    // The standalone skin editor follows website sign-in changes (OverlayWindowHooks).
    private void OnStandaloneSkinWebsiteStateChanged() => new OverlayWindowHooks { window = this }.OnWebsiteChanged();
}
