namespace Alvefen.Overlay.Preferences;

/// <summary>An action that a hotkey can be bound to; the tab actions stand together in the order of <see cref="HotkeyRules.TabKeys"/>.</summary>
public enum HotkeyAction
{
    ToggleOverlay,
    MiniMap,
    Exit,
    PlayerWheel,
    WydalaniePoop,
    WydalanieStop,
    TabDashboard,
    TabStorage,
    TabShop,
    TabMap,
    TabQuests,
    TabGroups,
}
