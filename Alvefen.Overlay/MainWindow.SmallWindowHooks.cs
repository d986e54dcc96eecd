using Alvefen.Overlay.Preferences;

namespace Alvefen.Overlay;

// Members the small windows call on MainWindow: the settings window's live preview of the
// widgets and the mini map, and the admin hotkey dialog's reading and setting of the admin key.
public partial class MainWindow
{
    /// <summary>Opens or closes a widget for the settings preview without persisting it;
    /// closing the settings unsaved rolls back through ApplyPersistedPanelVisibility.</summary>
    internal void PreviewWidgetVisible(string key, bool visible) => ApplyWidgetWindowVisible(key, visible);

    /// <summary>Shows or hides the mini map for the settings preview without persisting it.</summary>
    internal void PreviewMiniMapVisible(bool visible) => ApplyMiniMapWindowVisible(visible);

    /// <summary>The admin key as registered right now ("NONE" when none could be).</summary>
    internal string AdminHotkeyEffective => _hotkeys?.AdminHotkeyEffective ?? "NONE";

    /// <summary>Stores the admin key, re-registers the hotkeys and returns the key that took.</summary>
    internal string ApplyAdminHotkey(string chord)
    {
        App.Settings.AdminHotkey = HotkeyRules.EffectiveAdmin(chord);
        App.SaveSettings();
        RestartHotkeys();
        return AdminHotkeyEffective;
    }
}
