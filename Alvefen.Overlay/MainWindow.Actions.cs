using System.Windows.Controls;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    // The garage's refresh button: a fresh read regardless of the minimum age, then the tab again.
    private async Task RefreshStorageNow()
    {
        _garageLastFetchedAt = null;
        await RefreshGarageAsync();
        RenderCurrentTab();
    }

    // The group voice switch writes the leader's choice, then the groups context reloads.
    private async Task ToggleGroupVoiceAsync(CheckBox box, Action afterwards)
    {
        await SetOwnGroupVoiceAsync(box.IsChecked == true);
        afterwards();
    }

    // The panel opacity setting: the overlay's panels, then the mini windows (UpdateWidgets).
    private void ApplySettingsVisuals()
    {
        RootGrid.Opacity = Math.Clamp(App.Settings.PanelOpacity, 0.55, 1.0);
        UpdateWidgets();
    }
}
