using System.Windows;
using Alvefen.Overlay.Models;

namespace Alvefen.Overlay;

// The mini widgets' persisted layout and whether they take the mouse (edit mode or unlocked).
public partial class MainWindow
{
    private WidgetLayoutState GetOrCreateWidgetLayout(string key)
    {
        if (!App.Settings.WidgetLayouts.TryGetValue(key, out var layout))
        {
            layout = new WidgetLayoutState();
            App.Settings.WidgetLayouts[key] = layout;
        }
        return layout;
    }

    internal void SetWidgetVisible(string key, bool visible)
    {
        var layout = GetOrCreateWidgetLayout(key);
        if (layout.Visible != visible)
        {
            layout.Visible = visible;
            App.SaveSettings();
        }
        ApplyWidgetWindowVisible(key, visible);
    }

    // A never-placed widget starts below the ones defined before it.
    private static Point DefaultStackOffset(int index)
        => new(0, GenericWidgetDefinitions.Take(Math.Max(0, index)).Sum(d => d.H + 8));

    private bool WidgetsShouldBeInteractive() => _widgetsLayoutEditMode || !App.Settings.WidgetsLocked;

    private void ApplyWidgetInteraction(MiniWidgetWindow window) => window.SetEditMode(WidgetsShouldBeInteractive());

    private void SyncWidgetInteraction()
    {
        SyncMiniMapInteraction();
        foreach (var window in _widgets.Values) ApplyWidgetInteraction(window);
    }

    private void LockAllWidgetInteraction() => SyncWidgetInteraction();
}
