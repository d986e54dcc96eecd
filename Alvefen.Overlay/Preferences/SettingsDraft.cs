/*
 * Holds an editable working copy of the overlay settings and moves it between the stored
 * AppSettings and the settings panel. Capture reads AppSettings, clamping or normalizing each
 * value on the way in, and Clone gives the panel an independent copy to change. SameAs compares
 * two drafts field by field to tell whether anything differs. ApplyTo writes the values back,
 * normalized again, but changes the layout mode only when it differs from the baseline draft.
 * Fixed hotkey actions have their own properties, while every other action is stored in TabHotkeys
 * under HotkeyRules.TabKey.
 */
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;
using Alvefen.Overlay.StatusHud;

namespace Alvefen.Overlay.Preferences;

/// <summary>
/// Ein bearbeitbarer Arbeitsstand der Ingame-Einstellungen.
/// Änderungen hier werden erst beim Klick auf „Anwenden“ in die echte
/// Konfiguration übernommen — das Panel zeigt ausschließlich diesen Stand.
/// </summary>
public sealed class SettingsDraft
{
    /// <summary>
    /// Grenzen der bedienbaren Regler.
    /// </summary>
    public const double PanelOpacityMin = 0.55;

    /// <summary>
    /// Capture and ApplyTo both clamp PanelOpacity to 0.55–1.0, so a value set by the panel outside
    /// this range is pulled back when it is applied.
    /// </summary>
    public const double PanelOpacityMax = 1.0;

    /// <summary>
    /// These opacity bounds apply to the widget entries and to MiniMapOpacity.
    /// </summary>
    public const double WidgetOpacityMin = 0.30;

    public const double WidgetOpacityMax = 1.0;

    /// <summary>
    /// Scale is clamped only in Capture. ApplyTo never writes it back.
    /// </summary>
    public const double WidgetScaleMin = 0.7;

    public const double WidgetScaleMax = 1.6;

    public const double MiniMapSizeMin = 180.0;

    public const double MiniMapSizeMax = 600.0;

    /// <summary>
    /// Capture replaces this default with the currentLanguage argument, not with a value read from
    /// AppSettings.
    /// </summary>
    public string Language { get; set; } = "de";

    public bool AutoUpdateEnabled { get; set; }

    /// <summary>
    /// Clamped to 5–180 in both directions. For example, a stored 2 becomes 5 and 500 becomes 180.
    /// </summary>
    public int AutoUpdateCheckMinutes { get; set; }

    /// <summary>
    /// Has no initializer, so a draft built with new rather than Capture holds 0 here until it is
    /// set. ApplyTo would then store 0.55.
    /// </summary>
    public double PanelOpacity { get; set; }

    /// <summary>UI-/Bildrate-Profil.</summary>
    public string PerformanceProfile { get; set; } = "balanced";

    public string DinoRenderMode { get; set; } = "3d";

    public int Dino3DFps { get; set; } = 30;

    public string UiAnimations { get; set; } = "reduced";

    public bool PerformanceMode { get; set; }

    public bool StatusHudEnabled { get; set; } = true;

    public string StatusHudSize { get; set; } = "normal";

    public bool StatusHudShowValues { get; set; } = true;

    /// <summary>
    /// Get-only, so Clone's reflection pass skips it and copies the entries one by one. Keys are
    /// compared case-insensitively.
    /// </summary>
    public Dictionary<string, bool> StatusHudItemsVisible { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string ToggleOverlayHotkey { get; set; } = "";

    /// <summary>Frei belegbares Tastenkürzel für die Minikarte.</summary>
    public string MiniMapHotkey { get; set; } = "";

    public string ExitHotkey { get; set; } = "";

    /// <summary>Tab-Schlüssel (HotkeyRules.TabKey) → Kürzel.</summary>
    public Dictionary<string, string> TabHotkeys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kürzel des Spieler-Aktionsrads.</summary>
    public string PlayerWheelHotkey { get; set; } = "";

    /// <summary>
    /// Starts as the normalized profile for null. Clone replaces the reference copied by reflection
    /// with Wheel.Clone(), so the two drafts do not share one wheel.
    /// </summary>
    public ActionWheelProfile Wheel { get; set; } = ActionWheelRules.Normalize((ActionWheelProfile?)null);

    public string WydalaniePoopHotkey { get; set; } = "";

    public string WydalanieStopHotkey { get; set; } = "";

    public bool OverlayTakesInputFocus { get; set; } = true;

    /// <summary>
    /// Kept as the key text produced by OverlayLayout. ApplyTo parses it again before comparing it
    /// with the baseline.
    /// </summary>
    public string LayoutMode { get; set; } = "expanded";

    /// <summary>
    /// Capture and ApplyTo both pass this through ExpandedBackdrop.Clamp.
    /// </summary>
    public int ExpandedBackgroundIntensity { get; set; } = 60;

    /// <summary>
    /// Any value other than exactly "open" (case-sensitive) is stored as "ptt".
    /// </summary>
    public string VoiceMode { get; set; } = "ptt";

    /// <summary>
    /// A blank or whitespace-only key falls back to "KeyC" in both Capture and ApplyTo.
    /// </summary>
    public string PushToTalkKey { get; set; } = "KeyC";

    public double VoiceVolume { get; set; } = 0.65;

    public string VoiceDeviceId { get; set; } = "";

    /// <summary>
    /// Trimmed and may stay empty. SameAs compares it as raw text, ignoring case, not through
    /// DisplayKey.
    /// </summary>
    public string GroupPushToTalkKey { get; set; } = "";

    public double VoiceGroupVolume { get; set; } = 1.0;

    /// <summary>Anzeigemodus der Sprechnamen (VoiceNames-Schlüssel).</summary>
    public string VoiceNameMode { get; set; } = "real";

    /// <summary>
    /// Capture takes this from its miniMapVisible argument, not from AppSettings, although ApplyTo
    /// writes it to s.MiniMapVisible.
    /// </summary>
    public bool MiniMapVisible { get; set; }

    public double MiniMapSize { get; set; }

    public double MiniMapOpacity { get; set; }

    public bool MiniMapClickThroughWhenLocked { get; set; }

    public bool MiniMapRotateWithHeading { get; set; }

    /// <summary>
    /// Capture fills one entry per WidgetKeys item. ApplyTo writes every entry present, whether or
    /// not its key is in WidgetKeys.
    /// </summary>
    public Dictionary<string, WidgetDraft> Widgets { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fixes which widgets Capture creates and which ones SameAs compares.
    /// </summary>
    public static readonly IReadOnlyList<string> WidgetKeys =
    [
        "mutations", "prime", "navigation", "voice", "groups",
    ];

    /// <summary>
    /// Choices for the update interval. The clamp elsewhere still accepts any value from 5 to 180.
    /// </summary>
    public static readonly IReadOnlyList<int> UpdateIntervals = [5, 10, 15, 30];

    /// <summary>Nimmt den aktuellen Stand der Konfiguration als Entwurf auf.</summary>
    public static SettingsDraft Capture(
        AppSettings s, bool miniMapVisible, Func<string, double> widgetScale, string currentLanguage)
    {
        // Each value is normalized as it is read, so a draft captured from stored settings that
        // were never edited compares equal to itself after a round trip.
        var draft = new SettingsDraft
        {
            Language = currentLanguage,
            AutoUpdateEnabled = s.AutoUpdateEnabled,
            AutoUpdateCheckMinutes = Math.Clamp(s.AutoUpdateCheckMinutes, 5, 180),
            PanelOpacity = Math.Clamp(s.PanelOpacity, PanelOpacityMin, PanelOpacityMax),
            PerformanceMode = s.PerformanceMode,
            PerformanceProfile = PerformanceProfiles.NormalizeProfile(s.PerformanceProfile),
            DinoRenderMode = PerformanceProfiles.NormalizeRenderMode(s.DinoRenderMode),
            Dino3DFps = PerformanceProfiles.NormalizeFps(s.Dino3DFps),
            UiAnimations = PerformanceProfiles.NormalizeAnimations(s.UiAnimations),
            StatusHudEnabled = s.StatusHudEnabled,
            StatusHudSize = StatusHudLayout.NormalizeSize(s.StatusHudSize),
            StatusHudShowValues = s.StatusHudShowValues,
            ToggleOverlayHotkey = s.ToggleOverlayHotkey ?? "",
            MiniMapHotkey = s.MiniMapHotkey ?? "",
            ExitHotkey = s.ExitHotkey ?? "",
            PlayerWheelHotkey = s.PlayerWheelHotkey ?? "",
            Wheel = ActionWheelRules.Normalize(s.ActionWheel),
            WydalaniePoopHotkey = s.WydalaniePoopHotkey ?? "",
            WydalanieStopHotkey = s.WydalanieStopHotkey ?? "",
            OverlayTakesInputFocus = s.OverlayTakesInputFocus,
            LayoutMode = OverlayLayout.Key(OverlayLayout.Parse(s.LayoutMode)),
            ExpandedBackgroundIntensity = ExpandedBackdrop.Clamp(s.ExpandedBackgroundIntensity),
            VoiceMode = s.VoiceMode == "open" ? "open" : "ptt",
            PushToTalkKey = string.IsNullOrWhiteSpace(s.PushToTalkKey) ? "KeyC" : s.PushToTalkKey,
            VoiceVolume = Math.Clamp(s.VoiceVolume, 0.0, 1.0),
            VoiceDeviceId = s.VoiceDeviceId ?? "",
            GroupPushToTalkKey = s.GroupPushToTalkKey?.Trim() ?? "",
            VoiceGroupVolume = Math.Clamp(s.VoiceGroupVolume, 0.0, 1.0),
            VoiceNameMode = VoiceNames.Normalize(s.VoiceNameMode),
            MiniMapVisible = miniMapVisible,
            MiniMapSize = Math.Clamp(s.MiniMapSize, MiniMapSizeMin, MiniMapSizeMax),
            MiniMapOpacity = Math.Clamp(s.MiniMapOpacity, WidgetOpacityMin, WidgetOpacityMax),
            MiniMapClickThroughWhenLocked = s.MiniMapClickThroughWhenLocked,
            MiniMapRotateWithHeading = s.MiniMapRotateWithHeading,
        };
        // Status-Felder sind ein eigener Zustandsraum (Baugruppe "StatusHud") —
        // der Entwurf trägt davon nur die Sichtbarkeit, nichts Abgeleitetes.
        foreach (string key in StatusHudItems.Keys)
        {
            // An item with no stored state counts as visible. For example, a missing key gives
            // true, and a stored state with Visible false gives false.
            draft.StatusHudItemsVisible[key] = !s.StatusHudItems.TryGetValue(key, out var state) || state.Visible;
        }
        // NormalizeTabs decides which tab entries survive. The draft only copies its result.
        foreach (var (action, key) in HotkeyProfiles.NormalizeTabs(s.TabHotkeys))
        {
            draft.TabHotkeys[action] = key;
        }
        foreach (var key in WidgetKeys)
        {
            // Leaves layout null when the key is missing. That case yields Visible false and
            // Opacity 1.0.
            s.WidgetLayouts.TryGetValue(key, out var layout);
            // The scale comes from the caller's callback and is clamped. For example, 2.0 becomes
            // 1.6 and 0.5 becomes 0.7.
            draft.Widgets[key] = new WidgetDraft
            {
                Visible = layout?.Visible ?? false,
                Opacity = Math.Clamp(layout?.Opacity ?? 1.0, WidgetOpacityMin, WidgetOpacityMax),
                Scale = Math.Clamp(widgetScale(key), WidgetScaleMin, WidgetScaleMax),
            };
        }
        return draft;
    }

    /// <summary>Tiefe Kopie — das Panel verändert den Entwurf an Ort und Stelle.</summary>
    public SettingsDraft Clone()
    {
        // The copy starts with the defaults of a new draft. The get-only dictionaries are filled
        // separately below.
        var copy = new SettingsDraft();
        // Copies every property that has a setter by assignment, which is enough for strings,
        // numbers and booleans. Reference values such as Wheel are then replaced below.
        foreach (var property in GetType().GetProperties().Where(p => p.CanWrite))
        {
            property.SetValue(copy, property.GetValue(this));
        }
        foreach (var (key, widget) in Widgets)
        {
            // Each WidgetDraft is cloned so that editing the copy leaves this draft's widgets
            // unchanged.
            copy.Widgets[key] = widget.Clone();
        }
        foreach (var (key, visible) in StatusHudItemsVisible)
        {
            copy.StatusHudItemsVisible[key] = visible;
        }
        foreach (var (action, key) in TabHotkeys)
        {
            copy.TabHotkeys[action] = key;
        }
        // Must come after the reflection pass, which assigned the same Wheel instance to both
        // drafts.
        copy.Wheel = Wheel.Clone();
        return copy;
    }

    /// <summary>
    /// Wendet den Entwurf an. Der Bereichs-Modus wird NUR bei einer
    /// tatsächlichen Benutzer-Änderung gesetzt (<paramref name="baseline"/>
    /// = Entwurfsstand beim Öffnen) — jedes andere Speichern lässt die im
    /// Spiel gewählte Fensterbreite unangetastet: alles was nur als
    /// Speicher-Nebeneffekt im Entwurf liegt, baut sonst das Fenster um.
    /// </summary>
    public void ApplyTo(AppSettings s, SettingsDraft? baseline = null)
    {
        // Every value is normalized or clamped again, because the panel may have set the draft's
        // properties to anything.
        s.Language = Language;
        s.AutoUpdateEnabled = AutoUpdateEnabled;
        s.AutoUpdateCheckMinutes = Math.Clamp(AutoUpdateCheckMinutes, 5, 180);
        s.PanelOpacity = Math.Clamp(PanelOpacity, PanelOpacityMin, PanelOpacityMax);
        s.PerformanceMode = PerformanceMode;
        s.PerformanceProfile = PerformanceProfiles.NormalizeProfile(PerformanceProfile);
        s.DinoRenderMode = PerformanceProfiles.NormalizeRenderMode(DinoRenderMode);
        s.Dino3DFps = PerformanceProfiles.NormalizeFps(Dino3DFps);
        s.UiAnimations = PerformanceProfiles.NormalizeAnimations(UiAnimations);
        s.StatusHudEnabled = StatusHudEnabled;
        s.StatusHudSize = StatusHudLayout.NormalizeSize(StatusHudSize);
        s.StatusHudShowValues = StatusHudShowValues;
        foreach (var (key, visible) in StatusHudItemsVisible)
        {
            // Creates a StatusHudItemState for a key that has none. Only Visible is set, so any
            // other fields of an existing state are left as they were.
            var state = s.StatusHudItems.TryGetValue(key, out var existing)
                ? existing
                : s.StatusHudItems[key] = new StatusHudItemState();
            state.Visible = visible;
        }
        // Trim is called directly on these hotkey strings, so they must not be null. Their
        // defaults and Capture keep them as strings.
        s.ToggleOverlayHotkey = ToggleOverlayHotkey.Trim();
        s.MiniMapHotkey = MiniMapHotkey.Trim();
        s.ExitHotkey = ExitHotkey.Trim();
        // Replaces the stored tab map with the normalized result rather than merging into it.
        s.TabHotkeys = HotkeyProfiles.NormalizeTabs(TabHotkeys);
        s.PlayerWheelHotkey = PlayerWheelHotkey.Trim();
        s.ActionWheel = ActionWheelRules.Normalize(Wheel);
        s.WydalaniePoopHotkey = WydalaniePoopHotkey.Trim();
        s.WydalanieStopHotkey = WydalanieStopHotkey.Trim();
        s.OverlayTakesInputFocus = OverlayTakesInputFocus;
        // Parsing and then keying folds spellings that differ in form, such as case, into the same
        // key before the comparison.
        var layout = OverlayLayout.Key(OverlayLayout.Parse(LayoutMode));
        // With no baseline, the layout is always written. With a baseline, an unchanged layout
        // leaves s.LayoutMode as it is. For example, if the baseline and the draft are both
        // "expanded" while s holds another mode set in game, that mode is kept.
        if (baseline == null
            || layout != OverlayLayout.Key(OverlayLayout.Parse(baseline.LayoutMode)))
        {
            // Bewusste Änderung → ab jetzt als gewählt markiert.
            if (layout != s.LayoutMode)
            {
                // LayoutModeChosen is only ever set to true here, never cleared, and only when the
                // new key differs from the stored one.
                s.LayoutModeChosen = true;
            }
            s.LayoutMode = layout;
        }
        s.ExpandedBackgroundIntensity = ExpandedBackdrop.Clamp(ExpandedBackgroundIntensity);
        s.VoiceMode = VoiceMode == "open" ? "open" : "ptt";
        s.PushToTalkKey = string.IsNullOrWhiteSpace(PushToTalkKey) ? "KeyC" : PushToTalkKey.Trim();
        s.VoiceVolume = Math.Clamp(VoiceVolume, 0.0, 1.0);
        // Null becomes an empty string, the same as in Capture.
        s.VoiceDeviceId = VoiceDeviceId ?? "";
        s.GroupPushToTalkKey = GroupPushToTalkKey?.Trim() ?? "";
        s.VoiceGroupVolume = Math.Clamp(VoiceGroupVolume, 0.0, 1.0);
        s.VoiceNameMode = VoiceNames.Normalize(VoiceNameMode);
        s.MiniMapSize = Math.Clamp(MiniMapSize, MiniMapSizeMin, MiniMapSizeMax);
        s.MiniMapOpacity = Math.Clamp(MiniMapOpacity, WidgetOpacityMin, WidgetOpacityMax);
        s.MiniMapClickThroughWhenLocked = MiniMapClickThroughWhenLocked;
        s.MiniMapRotateWithHeading = MiniMapRotateWithHeading;
        s.MiniMapVisible = MiniMapVisible;
        foreach (var (key, widget) in Widgets)
        {
            // Creates a layout state for a widget key that has none yet.
            if (!s.WidgetLayouts.TryGetValue(key, out var layout0))
            {
                layout0 = s.WidgetLayouts[key] = new WidgetLayoutState();
            }
            // Only Visible and a clamped Opacity are stored. The widget's Scale is not written.
            layout0.Visible = widget.Visible;
            layout0.Opacity = Math.Clamp(widget.Opacity, WidgetOpacityMin, WidgetOpacityMax);
            // Skalierung wird per-Seite angewendet (nicht im Snapshot).
        }
    }

    // === Leistung =======================================================

    /// <summary>Die aktuellen Leistungswerte des Entwurfs.</summary>
    public PerformanceValues GetPerformanceValues() =>
        new PerformanceValues(DinoRenderMode, Dino3DFps, UiAnimations, PerformanceMode);

    /// <summary>Setzt ein Profil und übernimmt dessen Werte, sofern bekannt.</summary>
    public void ApplyProfile(string profile)
    {
        // The profile name is normalized before its values are looked up, so the lookup uses the
        // same spelling that is stored.
        PerformanceProfile = PerformanceProfiles.NormalizeProfile(profile);
        var values = PerformanceProfiles.ValuesOf(PerformanceProfile);
        // For a profile with no known values, only the name changes and the four performance
        // values stay as they are.
        if (values is null)
        {
            return;
        }
        DinoRenderMode = values.RenderMode;
        Dino3DFps = values.Dino3DFps;
        UiAnimations = values.Animations;
        PerformanceMode = values.EconomyRefresh;
    }

    /// <summary>Nach einer Einzeländerung das passende Profil neu ermitteln.</summary>
    public void PerformanceValueChanged()
    {
        // Derives the profile name from the four current values. Changing one value after
        // ApplyProfile can therefore switch the name to whatever Detect returns for the new
        // combination.
        PerformanceProfile = PerformanceProfiles.Detect(GetPerformanceValues());
    }

    // === Hotkeys ========================================================
    // Je Aktion ein Kürzel; leer = unbelegt. Die übrigen Aktionen liegen
    // in TabHotkeys.

    /// <summary>Kürzel einer Aktion; Bahn ohne Eintrag/Kürzel = unbelegt.</summary>
    public string Hotkey(HotkeyAction action) => action switch
    {
        HotkeyAction.ToggleOverlay => ToggleOverlayHotkey,
        HotkeyAction.MiniMap => MiniMapHotkey,
        HotkeyAction.Exit => ExitHotkey,
        HotkeyAction.PlayerWheel => PlayerWheelHotkey,
        HotkeyAction.WydalaniePoop => WydalaniePoopHotkey,
        HotkeyAction.WydalanieStop => WydalanieStopHotkey,
        _ => TabHotkeys.GetValueOrDefault(HotkeyRules.TabKey(action)) ?? "",
    };

    /// <summary>
    /// Fixed actions store the value exactly as given, including blank or untrimmed text. ApplyTo
    /// trims it later.
    /// </summary>
    public void SetHotkey(HotkeyAction action, string value)
    {
        switch (action)
        {
            case HotkeyAction.ToggleOverlay:
                ToggleOverlayHotkey = value;
                break;
            case HotkeyAction.MiniMap:
                MiniMapHotkey = value;
                break;
            case HotkeyAction.Exit:
                ExitHotkey = value;
                break;
            case HotkeyAction.PlayerWheel:
                PlayerWheelHotkey = value;
                break;
            case HotkeyAction.WydalaniePoop:
                WydalaniePoopHotkey = value;
                break;
            case HotkeyAction.WydalanieStop:
                WydalanieStopHotkey = value;
                break;
            default:
                // Freie Bahnen: unbelegt = Eintrag entfernen, nicht leerer Text.
                var key = HotkeyRules.TabKey(action);
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A blank value removes the tab entry. Hotkey then reports "" for it through
                    // GetValueOrDefault.
                    TabHotkeys.Remove(key);
                }
                else
                {
                    TabHotkeys[key] = value;
                }
                break;
        }
    }

    /// <summary>Alle Kürzel je Aktion.</summary>
    public IReadOnlyDictionary<HotkeyAction, string> Hotkeys() =>
        HotkeyRules.Actions.ToDictionary(a => a, a => Hotkey(a));

    /// <summary>
    /// Gleichheit der einstellbaren Felder; Kommazahlen mit kleiner Toleranz.
    /// </summary>
    public bool SameAs(SettingsDraft other)
    {
        // Treats doubles as equal when they differ by less than 0.0005. For example, 0.65 and
        // 0.6504 match, while 0.65 and 0.651 do not.
        static bool Near(double a, double b) => Math.Abs(a - b) < 0.0005;

        // Kürzel kanonisch bzw. gekürzt vergleichen, sonst zählt ein
        // überflüssiges Leerzeichen als ungespeicherte Änderung.
        static bool SameKey(string a, string b) => string.Equals(
            HotkeyChord.Parse(a)?.Canonical ?? a.Trim(),
            HotkeyChord.Parse(b)?.Canonical ?? b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Most text fields are compared ordinally and case-sensitively. LayoutMode and
        // GroupPushToTalkKey ignore case, PushToTalkKey is compared through VoiceRules.DisplayKey,
        // and hotkeys are compared through SameKey. The wheel is compared by slot sequence, mode,
        // scale and opacity rather than by reference.
        if (Language != other.Language
            || AutoUpdateEnabled != other.AutoUpdateEnabled
            || AutoUpdateCheckMinutes != other.AutoUpdateCheckMinutes
            || !Near(PanelOpacity, other.PanelOpacity)
            || PerformanceMode != other.PerformanceMode
            || PerformanceProfile != other.PerformanceProfile
            || DinoRenderMode != other.DinoRenderMode || Dino3DFps != other.Dino3DFps
            || UiAnimations != other.UiAnimations
            || StatusHudEnabled != other.StatusHudEnabled
            || StatusHudSize != other.StatusHudSize
            || StatusHudShowValues != other.StatusHudShowValues
            || !SameKey(ToggleOverlayHotkey, other.ToggleOverlayHotkey)
            || !SameKey(MiniMapHotkey, other.MiniMapHotkey)
            || !SameKey(ExitHotkey, other.ExitHotkey)
            || !SameKey(PlayerWheelHotkey, other.PlayerWheelHotkey)
            || !SameKey(WydalaniePoopHotkey, other.WydalaniePoopHotkey)
            || !SameKey(WydalanieStopHotkey, other.WydalanieStopHotkey)
            || !Wheel.Slots.SequenceEqual(other.Wheel.Slots)
            || Wheel.Mode != other.Wheel.Mode
            || !Near(Wheel.Scale, other.Wheel.Scale)
            || !Near(Wheel.Opacity, other.Wheel.Opacity)
            || OverlayTakesInputFocus != other.OverlayTakesInputFocus
            || !string.Equals(LayoutMode, other.LayoutMode, StringComparison.OrdinalIgnoreCase)
            || ExpandedBackgroundIntensity != other.ExpandedBackgroundIntensity
            || MiniMapVisible != other.MiniMapVisible
            || !Near(MiniMapSize, other.MiniMapSize)
            || !Near(MiniMapOpacity, other.MiniMapOpacity)
            || MiniMapClickThroughWhenLocked != other.MiniMapClickThroughWhenLocked
            || MiniMapRotateWithHeading != other.MiniMapRotateWithHeading
            || VoiceMode != other.VoiceMode
            || !string.Equals(
                VoiceRules.DisplayKey(PushToTalkKey),
                VoiceRules.DisplayKey(other.PushToTalkKey), StringComparison.OrdinalIgnoreCase)
            || !Near(VoiceVolume, other.VoiceVolume)
            || VoiceDeviceId != other.VoiceDeviceId
            || !string.Equals(GroupPushToTalkKey, other.GroupPushToTalkKey, StringComparison.OrdinalIgnoreCase)
            || !Near(VoiceGroupVolume, other.VoiceGroupVolume)
            || VoiceNameMode != other.VoiceNameMode)
        {
            return false;
        }
        // A missing key counts as visible on both sides, matching Capture's default. An absent
        // entry and a true entry therefore compare equal.
        foreach (var key in StatusHudItems.Keys)
        {
            if (StatusHudItemsVisible.GetValueOrDefault(key, true)
                != other.StatusHudItemsVisible.GetValueOrDefault(key, true))
            {
                return false;
            }
        }
        // Goes through Hotkey, so a tab action with no entry and one holding "" both yield "" and
        // compare equal.
        foreach (var action in HotkeyRules.TabActions)
        {
            if (!SameKey(Hotkey(action), other.Hotkey(action)))
            {
                return false;
            }
        }
        foreach (var key in WidgetKeys)
        {
            // GetValueOrDefault returns null for a widget key that is not in the dictionary.
            var a = Widgets.GetValueOrDefault(key);
            var b = other.Widgets.GetValueOrDefault(key);
            // When exactly one side lacks the widget, the drafts differ. When both lack it, the
            // key is skipped.
            if (a == null || b == null)
            {
                if (!ReferenceEquals(a, b))
                {
                    return false;
                }
                continue;
            }
            // Visible must match exactly, while Opacity and Scale only need to lie within the Near
            // tolerance.
            if (a.Visible != b.Visible || !Near(a.Opacity, b.Opacity) || !Near(a.Scale, b.Scale))
            {
                return false;
            }
        }
        return true;
    }
}
