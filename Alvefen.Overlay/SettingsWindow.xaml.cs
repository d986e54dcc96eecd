/*
 * Builds the overlay's settings window entirely in code: a tab bar over one page, whose controls
 * are rebuilt on every render from a mutable draft of the settings. Each control writes into
 * _draft, then calls Changed or RerenderPage, which refresh the footer; Changed also pushes live
 * previews into MainWindow. The draft reaches App.Settings only through SaveDraft, while
 * DiscardDraft and closing the window roll the previews back to the persisted values. External
 * events (language, features, update client, player auth, voice, HUD layout) are marshalled onto
 * the dispatcher and trigger re-renders of the affected tab. Hotkey and push-to-talk capture take
 * over the window's preview keyboard and mouse handlers until a binding is accepted or cancelled.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.Voice;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay;

/// <summary>Settings as an Overlay-app window: a navigation tab bar above one content page, never a stack of accordions.</summary>
public partial class SettingsWindow
{
    /// <summary>
    /// Eight localisation keys indexed by wheel slot 0 to 7, running clockwise from the top;
    /// SlotRow reads SlotPositionKeys[index] to name each slot, so the array must stay eight long
    /// and in this order.
    /// </summary>
    internal static readonly string[] SlotPositionKeys = { "Wheel_Pos_Top", "Wheel_Pos_TopRight", "Wheel_Pos_Right", "Wheel_Pos_BottomRight", "Wheel_Pos_Bottom", "Wheel_Pos_BottomLeft", "Wheel_Pos_Left", "Wheel_Pos_TopLeft" };
    /// <summary>
    /// Order of the tab bar; Tabs[0] is the fallback whenever the current or remembered tab is not
    /// visible.
    /// </summary>
    internal static readonly string[] Tabs = { "general", "widgets", "hotkeys", "wheel", "voice", "performance", "account", "about" };
    /// <summary>
    /// Static, so it outlives a single window: a reopened settings window starts on the tab last
    /// chosen in SwitchTab, provided that tab is still in VisibleTabs.
    /// </summary>
    static string _lastTab = "general";

    /// <summary>
    /// Result of the last successful Discord link status call; null both before loading and when
    /// the call returned no value, which is why _discordStatusLoaded is kept separately.
    /// </summary>
    MeDiscordStatusDto? _discordStatus;
    /// <summary>
    /// Set once a status call has completed, even when it returned null; DiscordAccountRow starts a
    /// load only while this and _discordStatusLoading are both false.
    /// </summary>
    bool _discordStatusLoaded;
    /// <summary>
    /// Guards against overlapping status loads, since every render of the account page calls
    /// DiscordAccountRow.
    /// </summary>
    bool _discordStatusLoading;
    /// <summary>
    /// Channel whose push-to-talk key is being captured ("prox" or "group"), or null when no
    /// push-to-talk capture is running; _capturingPtt derives from it.
    /// </summary>
    string? _pttCapture;
    /// <summary>
    /// Localisation key of the error from the last rejected push-to-talk press; it is shown only
    /// under the row being captured.
    /// </summary>
    string? _pttCaptureError;
    /// <summary>
    /// Voice group state from the last load or group action; null until the user asks to show the
    /// group, which makes VoiceGroupBlock offer the Show button.
    /// </summary>
    VoiceGroupStatusDto? _voiceGroup;
    string? _voiceGroupError;
    /// <summary>
    /// Ensures the voice service's Changed event is subscribed once per window, although
    /// BuildVoicePage runs on every render of the voice tab.
    /// </summary>
    bool _voiceHooked;
    /// <summary>
    /// Fingerprint of the voice fields shown on the voice page at its last render;
    /// PreviewVoiceTokenChanged re-renders only when the fingerprint changes.
    /// </summary>
    string? _voiceRenderKey;
    readonly MainWindow _main;
    /// <summary>
    /// Baseline the draft is compared with for IsDirty; replaced by a clone of the draft after each
    /// successful save.
    /// </summary>
    SettingsDraft _saved;
    /// <summary>
    /// Working copy every control writes to; DiscardDraft replaces it with a fresh clone of _saved.
    /// </summary>
    SettingsDraft _draft;
    string _tab;
    /// <summary>
    /// Key of the widget row whose detail panel is open; a single field, so opening one row's
    /// options closes any other.
    /// </summary>
    string? _expandedWidget;
    /// <summary>
    /// Action whose hotkey is being captured; while set, key presses go to HandleCaptureKey instead
    /// of the window's shortcuts.
    /// </summary>
    HotkeyAction? _capturing;
    /// <summary>
    /// Localisation key of the current capture error and its optional argument; both are cleared
    /// whenever capture starts, ends or a modifier-only press is shown.
    /// </summary>
    string? _captureErrorKey;
    string? _captureErrorArg;
    /// <summary>
    /// Text of a modifier-only combination held during capture, such as a joined "… + …" prompt;
    /// null shows the default capture prompt.
    /// </summary>
    string? _capturePending;
    /// <summary>
    /// True for the few seconds after a save, so the footer shows the saved state until _flashTimer
    /// fires.
    /// </summary>
    bool _flashSaved;
    /// <summary>
    /// Lets OnClosing skip the unsaved-changes prompt; set only by the dialog's Discard or Save
    /// buttons and by Logout.
    /// </summary>
    bool _allowClose;
    /// <summary>
    /// One-shot timer: OnFlashTimerTick stops it, and SaveDraft stops and restarts it so repeated
    /// saves each get the full 2.5 seconds.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _flashTimer;

    public SettingsWindow(MainWindow main)
    {
        _flashTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _main = main;
        InitializeComponent();
        // The baseline counts the minimap as visible if either the stored setting says so or
        // MainWindow currently has it open, so an open minimap is not hidden by the first preview.
        _saved = SettingsDraft.Capture(App.Settings, App.Settings.MiniMapVisible || main.IsMiniMapOpen, main.CurrentWidgetScale, Loc.Language);
        // The draft starts as a clone so edits never alias the baseline; IsDirty is then false
        // until a control changes the draft.
        _draft = _saved.Clone();
        // _lastTab may name a tab that is hidden now, such as "voice" after the voice feature was
        // removed, so it is checked against VisibleTabs.
        _tab = VisibleTabs.Contains(_lastTab) ? _lastTab : Tabs[0];
        // Bounds are applied before the window is shown, so a restored size and position take
        // effect without a visible jump.
        LoadWindowBounds();
        _flashTimer.Tick += OnFlashTimerTick;
        // These app-wide subscriptions hold a reference to this window; OnClosed removes every one
        // of them.
        Loc.LanguageChanged += OnLanguageChanged;
        App.PlayerAuth.StateChanged += OnPlayerWebsiteChanged;
        App.UpdateService.Client.Changed += OnUpdateStateChanged;
        Closing += OnClosing;
        Closed += OnClosed;
        OverlayFeatureRegistry.Current.Changed += OnFeaturesChanged;
        _main.StatusHudLayoutChanged += OnStatusHudLayoutChanged;
        _main.WydalanieHotkeysAvailabilityChanged += OnWydalanieHotkeysAvailabilityChanged;
        // Preview events fire before focused controls see the input, which lets capture mode and
        // the Escape and Ctrl+S shortcuts intercept keys and clicks first.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += OnPreviewMouseDown;
        // Runs last, because building the pages reads _draft, _tab and the bounds set above.
        RenderAll();
    }

    bool _capturingPtt => _pttCapture is not null;

    /// <summary>
    /// Recomputed on each access by comparing the draft with the baseline; it decides the footer
    /// state, both footer buttons and whether closing prompts.
    /// </summary>
    bool IsDirty => !_draft.SameAs(_saved);

    /// <summary>
    /// Validates the hotkeys currently shown against the two admin hotkeys, then drops issues for
    /// actions that are hidden. It is recomputed on each access, so page builders read it once into
    /// a local.
    /// </summary>
    IReadOnlyList<HotkeyIssue> HotkeyIssues =>
        HotkeyRules.Validate(ShownHotkeys, App.Settings.AdminHotkey, App.Settings.AdminWheelHotkey).Where(i => IsActionShown(i.Action)).ToList();

    /// <summary>
    /// Draft hotkeys reduced to the actions currently shown, with MainWindow's Wydalanie
    /// availability deciding whether those actions count.
    /// </summary>
    IReadOnlyDictionary<HotkeyAction, string> ShownHotkeys => HotkeyRules.Shown(_draft.Hotkeys(), _main.WydalanieHotkeysAvailable);

    bool IsActionShown(HotkeyAction action)
    {
        // Non-tab actions are always shown, except Wydalanie actions, which need MainWindow to
        // report them available.
        if (!HotkeyRules.IsTab(action))
            return !HotkeyRules.IsWydalanie(action) || _main.WydalanieHotkeysAvailable;
        // Tab hotkeys are shown only for tabs MainWindow reports as available.
        return _main.IsTabAvailable(HotkeyRules.TabKey(action));
    }

    /// <summary>
    /// Any blocking hotkey issue or any push-to-talk issue disables Save; PTT issues have no
    /// non-blocking level, so every non-null one blocks.
    /// </summary>
    bool HasBlockingIssues => HotkeyIssues.Any(i => i.Blocking) || PttIssue != null || GroupPttIssue != null;

    /// <summary>
    /// The voice tab appears only while the feature registry has "voice"; the other tabs are always
    /// listed.
    /// </summary>
    internal static IEnumerable<string> VisibleTabs => Tabs.Where(t => t != "voice" || OverlayFeatureRegistry.Current.Has("voice"));

    /// <summary>
    /// Re-reads every localised string on the window chrome and rebuilds the tab bar, page and
    /// footer; runs at construction and after each language change.
    /// </summary>
    void RenderAll()
    {
        TitleText.Text = Loc.T("Settings_Title");
        CloseButton.ToolTip = Loc.T("Common_Close");
        AutomationProperties.SetName(CloseButton, Loc.T("Common_Close"));
        DiscardButton.Content = Loc.T("Common_Discard");
        SaveButton.Content = Loc.T("Common_Save");
        AutomationProperties.SetAutomationId(SaveButton, "SettingsSave");
        AutomationProperties.SetAutomationId(DiscardButton, "SettingsDiscard");
        RenderTabs();
        RenderPage();
        RenderFooter();
    }

    void PreviewVoiceTokenChanged()
    {
        // Skipped while a push-to-talk key is being captured, off the voice tab, or before the
        // window has loaded; _voiceRenderKey is left unchanged in these cases, so the next change
        // compares against the last rendered state.
        if (_tab != "voice" || _capturingPtt || !IsLoaded) return;
        var voice = App.Voice;
        var s = voice?.Snapshot ?? Overlay.Services.Voice.VoiceSnapshot.Initial;
        // Fingerprint of exactly the voice fields the page displays; for example, a move from
        // Connecting to Connected changes the first part and forces one re-render, while a
        // repeated Changed event with identical values does nothing.
        var key = $"{s.State}|{s.ErrorCode}|{s.HearingState}|{s.GroupInviteFrom}|{s.DeviceFallback}|{voice?.SelfTestRunning}|{voice?.Devices.Count}|{App.Settings.VoiceEnabled}|{s.NamesHidden}|{s.NearbyHidden}";
        if (key == _voiceRenderKey) return;
        _voiceRenderKey = key;
        RerenderPage();
    }

    /// <summary>
    /// Ends the saved flash: the footer falls back to its clean or dirty text on the next render.
    /// </summary>
    void OnFlashTimerTick(object? sender, EventArgs e)
    {
        _flashTimer.Stop();
        _flashSaved = false;
        RenderFooter();
    }

    void OnFeaturesChanged(FeatureChange change)
    {
        // Feature changes are marshalled to the dispatcher, so the handler works whichever thread
        // raises them.
        Dispatcher.BeginInvoke(() =>
        {
            // If the open tab was just hidden, switch to Tabs[0] and rebuild the page before the
            // tab bar, so the highlighted tab matches the page.
            if (!VisibleTabs.Contains(_tab)) { _tab = Tabs[0]; RenderPage(); }
            RenderTabs();
        });
    }

    void OnStatusHudLayoutChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Only the widgets tab shows HUD marker positions, so other tabs ignore layout
            // changes.
            if (_tab == "widgets") RerenderPage();
        });
    }

    void OnWydalanieHotkeysAvailabilityChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // If Wydalanie hotkeys become unavailable while one of them is being captured, capture
            // ends without its own re-render, because the lines below re-render anyway.
            if (_capturing is { } wCap && HotkeyRules.IsWydalanie(wCap) && !_main.WydalanieHotkeysAvailable)
                EndCapture(rerender: false);
            if (_tab == "hotkeys") RerenderPage();
            // The set of shown actions changes the hotkey issues, so the footer's blocked state is
            // refreshed on every tab.
            RenderFooter();
        });
    }

    void RenderTabs()
    {
        // The bar is rebuilt from scratch each time; Tag "Active" marks the current tab's button.
        TabBar.Children.Clear();
        foreach (var tab in VisibleTabs)
        {
            var button = new Button { Style = S("NxNavItemStyle"), Content = Loc.T("Settings_Tab_" + tab), Tag = tab == _tab ? "Active" : null };
            AutomationProperties.SetAutomationId(button, "SettingsTab_" + tab);
            // foreach gives each iteration its own tab variable, so every button switches to its
            // own tab.
            button.Click += (_, _) => SwitchTab(tab);
            TabBar.Children.Add(button);
        }
    }

    void SwitchTab(string tab)
    {
        // Leaving the page ends hotkey capture, which also resumes MainWindow's hotkeys, and drops
        // any push-to-talk capture without keeping its error.
        if (_capturing is not null) EndCapture(rerender: false);
        _pttCapture = null;
        // Also stored in the static _lastTab, so the next settings window opens here.
        _tab = _lastTab = tab;
        RenderTabs();
        RenderPage();
        // A new page starts at the top; same-page re-renders go through RerenderPage, which keeps
        // the scroll position instead.
        ContentScroller.ScrollToTop();
    }

    void RenderPage()
    {
        // Any unknown tab key falls through to the general page.
        PageHost.Child = _tab switch
        {
            "widgets" => BuildWidgetsPage(),
            "hotkeys" => BuildHotkeysPage(),
            "wheel" => BuildWheelPage(),
            "voice" => BuildVoicePage(),
            "performance" => BuildPerformancePage(),
            "account" => BuildAccountPage(),
            "about" => BuildAboutPage(),
            _ => BuildGeneralPage(),
        };
    }

    /// <summary>
    /// Rebuilds the current page after a change on it while keeping the scroll position, then
    /// refreshes the footer.
    /// </summary>
    void RerenderPage()
    {
        var offset = ContentScroller.VerticalOffset;
        RenderPage();
        // The new page must be measured before the offset is restored; otherwise the scroller
        // still has the old extent and may clamp the offset.
        ContentScroller.UpdateLayout();
        ContentScroller.ScrollToVerticalOffset(offset);
        RenderFooter();
    }

    void RenderFooter()
    {
        // Footer priority is blocked, then unsaved, then the saved flash, then clean; for example,
        // a save sets _flashSaved, but a later edit makes the footer show unsaved even before the
        // timer fires.
        var dirty = IsDirty;
        var blocked = HasBlockingIssues;
        // Save needs both unsaved changes and no blocking issue; Discard only needs unsaved
        // changes.
        SaveButton.IsEnabled = dirty && !blocked;
        DiscardButton.IsEnabled = dirty;
        string text; string dotKey;
        if (blocked) { text = Loc.T("Settings_Footer_Blocked"); dotKey = "NxDanger"; }
        else if (dirty) { text = Loc.T("Settings_Footer_Unsaved"); dotKey = "NxWarning"; }
        else if (_flashSaved) { text = Loc.T("Settings_Footer_Saved"); dotKey = "NxSuccess"; }
        else { text = Loc.T("Settings_Footer_Clean"); dotKey = "NxOffline"; }
        FooterText.Text = text;
        FooterText.Foreground = B(dirty || blocked ? "NxTextSecondary" : "NxTextMuted");
        FooterDot.Fill = B(dotKey);
    }

    /// <summary>Every change previews live first; nothing is persisted until Save.</summary>
    void Changed()
    {
        // The footer is refreshed before previews are pushed, so the dirty state appears even if a
        // preview call reaches a hidden panel.
        RenderFooter();
        PreviewPanels();
    }

    void PreviewPanels()
    {
        // Each standard widget's draft visibility is pushed to MainWindow as a preview; nothing
        // here writes App.Settings.
        foreach (var key in SettingsDraft.WidgetKeys) _main.PreviewWidgetVisible(key, _draft.Widgets[key].Visible);
        _main.PreviewMiniMapVisible(_draft.MiniMapVisible);
        // Show or hide the in-game HUD markers as they're edited; closing the window without saving rolls back via ApplyPersistedPanelVisibility.
        _main.PreviewStatusHudVisibility(_draft.StatusHudItemsVisible);
        // The background preview stays in force until SaveDraft, DiscardDraft or OnClosed clear it
        // by passing null.
        _main.PreviewExpandedBackground(_draft.ExpandedBackgroundIntensity);
    }

    // ----- General -----------------------------------------------------------

    FrameworkElement BuildGeneralPage()
    {
        var page = new StackPanel();
        page.Children.Add(Section("Settings_Section_Language", first: true)); // first tab, first section
        // Changing the language only edits the draft; the UI language switches through
        // Loc.SetLanguage when the draft is saved.
        page.Children.Add(Group(Row(Loc.T("Settings_Language"), Loc.T("Settings_Language_Desc"),
            Select(Loc.Supported.Select(code => (Loc.T("Language_Name_" + code), code)), _draft.Language, v => { _draft.Language = v; Changed(); }, "SettingsLanguage"))));

        page.Children.Add(Section("Settings_Section_Display"));
        // The stored layout mode is parsed and re-keyed, so an unrecognised stored value still
        // selects whichever option OverlayLayout.Parse maps it to.
        page.Children.Add(Group(
            Row(Loc.T("Settings_LayoutMode"), Loc.T("Settings_LayoutMode_Desc"),
                Select(new[] { (Loc.T("Layout_Compact"), "compact"), (Loc.T("Layout_Expanded"), "expanded") },
                    OverlayLayout.Key(OverlayLayout.Parse(_draft.LayoutMode)), v => { _draft.LayoutMode = v; Changed(); }, "SettingsLayoutMode")),
            Row(Loc.T("Settings_BackgroundIntensity"), Loc.T("Settings_BackgroundIntensity_Desc"),
                SliderControl(0, 100, _draft.ExpandedBackgroundIntensity, 1, v => Loc.Percent(v, 0), v => _draft.ExpandedBackgroundIntensity = (int)Math.Round(v))),
            Row(Loc.T("Settings_PanelOpacity"), Loc.T("Settings_PanelOpacity_Desc"),
                SliderControl(0.55, 1.0, _draft.PanelOpacity, 0.01, v => Loc.Percent(v * 100, 0), v => _draft.PanelOpacity = v)),
            Row(Loc.T("Settings_InputFocus"), Loc.T("Settings_InputFocus_Desc"),
                Switch(_draft.OverlayTakesInputFocus, v => { _draft.OverlayTakesInputFocus = v; Changed(); }, Loc.T("Settings_InputFocus")))));
        page.Children.Add(Help(Loc.T("Settings_WindowSize_Hint")));

        page.Children.Add(Section("Settings_Section_Updates"));
        // Shows the running build's version and the update channel as plain text.
        page.Children.Add(Help(Loc.T("Update_Version") + ": " + AlvefenUpdateService.BuildVersion + "    " + Loc.T("Update_Channel") + ": " + App.UpdateService.Channel));
        // Both this button and Install below call the same manual update check on MainWindow.
        page.Children.Add(ActionButton(Loc.T("Update_Check"), "NxSecondaryButtonStyle", async () => await _main.CheckForUpdatesManuallyAsync(), "SettingsCheckUpdates"));
        // Update status comes from the update client at render time; OnUpdateStateChanged
        // re-renders the general tab when it changes.
        var available = App.UpdateService.Client.Available;
        if (available is not null)
        {
            page.Children.Add(Help(Loc.T("Update_Available") + " " + available.Version));
            page.Children.Add(ActionButton(Loc.T("Update_Install"), "NxPrimaryButtonStyle", async () => await _main.CheckForUpdatesManuallyAsync(), "SettingsInstallUpdate"));
        }
        else if (App.UpdateService.Client.State == UpdateState.UpToDate) page.Children.Add(Help(Loc.T("Update_UpToDate")));
        else if (App.UpdateService.Client.State == UpdateState.Failed) page.Children.Add(Help(Loc.T("Update_CheckFailed")));

        // The current interval is added when it is not one of the standard choices, so the combo
        // can still select it; for example, a stored 45 with no 45 option becomes an extra entry
        // sorted among the others.
        var intervals = SettingsDraft.UpdateIntervals.ToList();
        if (!intervals.Contains(_draft.AutoUpdateCheckMinutes)) intervals.Add(_draft.AutoUpdateCheckMinutes);
        var intervalCombo = Select(intervals.OrderBy(m => m).Select(m => (Loc.Plural("Settings_EveryMinutes", m), m)),
            _draft.AutoUpdateCheckMinutes, v => { _draft.AutoUpdateCheckMinutes = v; Changed(); }, "SettingsUpdateInterval");
        // The interval stays visible but is disabled while automatic updates are off; the switch
        // re-renders the page to update it.
        intervalCombo.IsEnabled = _draft.AutoUpdateEnabled;
        page.Children.Add(Group(
            Row(Loc.T("Settings_AutoUpdate"), Loc.T("Settings_AutoUpdate_Desc"),
                Switch(_draft.AutoUpdateEnabled, v => { _draft.AutoUpdateEnabled = v; RerenderPage(); }, Loc.T("Settings_AutoUpdate"))),
            Row(Loc.T("Settings_UpdateInterval"), Loc.T("Settings_UpdateInterval_Desc"), intervalCombo)));
        return page;
    }

    // ----- Movable widgets ---------------------------------------------------

    FrameworkElement BuildWidgetsPage()
    {
        var page = new StackPanel();
        page.Children.Add(Section("Settings_Section_Widgets", first: true));
        page.Children.Add(Help(Loc.T("Settings_Widgets_Intro"), top: 0, bottom: 10));
        // The minimap description shows the draft's minimap hotkey, formatted for display.
        var hotkey = DisplayChord(_draft.MiniMapHotkey);
        // The minimap row comes first and has its own detail builder; the other widgets share
        // AddStandardWidgetDetails.
        var rows = new List<UIElement>
        {
            WidgetRow("minimap", Loc.T("Widget_MiniMap"), Loc.F("Widget_MiniMap_Desc", hotkey), _draft.MiniMapVisible,
                v => _draft.MiniMapVisible = v, BuildMiniMapDetails),
        };
        foreach (var key in SettingsDraft.WidgetKeys)
        {
            // The groups widget is listed only while MainWindow reports the groups feature usable.
            if (key == "groups" && !_main.IsGroupsFeatureUsable()) continue;
            var widget = _draft.Widgets[key];
            // The first character is upper-cased to form the keys: "groups" becomes "Groups",
            // giving "Widget_Groups" and "Widget_Groups_Desc". Keys must be non-empty for key[0].
            var label = char.ToUpperInvariant(key[0]) + key[1..];
            rows.Add(WidgetRow(key, Loc.T("Widget_" + label), Loc.T("Widget_" + label + "_Desc"), widget.Visible,
                v => widget.Visible = v, details => AddStandardWidgetDetails(details, key)));
        }
        page.Children.Add(Group(rows.ToArray()));

        page.Children.Add(Section("Settings_Section_StatusHud"));
        var hudSize = Select(new[] { (Loc.T("Settings_StatusHud_Size_normal"), "normal"), (Loc.T("Settings_StatusHud_Size_compact"), "compact") }, _draft.StatusHudSize, v => { _draft.StatusHudSize = v; Changed(); }, "SettingsStatusHudSize");
        var hudValues = Switch(_draft.StatusHudShowValues, v => { _draft.StatusHudShowValues = v; Changed(); }, Loc.T("Settings_StatusHud_Values"), "SettingsStatusHudValues");
        // Size and value options stay visible but are disabled while the HUD is off.
        hudSize.IsEnabled = hudValues.IsEnabled = _draft.StatusHudEnabled;
        page.Children.Add(Group(
            Row(Loc.T("Settings_StatusHud"), Loc.T("Settings_StatusHud_Desc"),
                Switch(_draft.StatusHudEnabled, v => { _draft.StatusHudEnabled = v; RerenderPage(); }, Loc.T("Settings_StatusHud"), "SettingsStatusHud")),
            Row(Loc.T("Settings_StatusHud_Size"), null, hudSize),
            Row(Loc.T("Settings_StatusHud_Values"), null, hudValues)));
        if (_draft.StatusHudEnabled) BuildStatusHudItems(page);
        page.Children.Add(Help(Loc.T("Settings_StatusHud_Note")));

        page.Children.Add(Section("Settings_Section_Layout"));
        // Layout editing, lock and reset act directly on MainWindow and are not part of the draft,
        // so Save and Discard do not affect them.
        bool editActive = _main.IsWidgetsLayoutEditModeActive;
        var editButton = ActionButton(Loc.T(editActive ? "Settings_LayoutEdit_Stop" : "Settings_LayoutEdit_Start"), editActive ? "NxPrimaryButtonStyle" : "NxSecondaryButtonStyle",
            () => { _main.SetWidgetsLayoutEditMode(!_main.IsWidgetsLayoutEditModeActive); RerenderPage(); }, "SettingsLayoutEdit");
        var lockButton = ActionButton(Loc.T("Settings_LockAll_Action"), "NxSecondaryButtonStyle", () => { _main.LockAllWidgets(); RerenderPage(); }, "SettingsLockAll");
        // The confirm dialog's Cancel does nothing; only the warning button resets every widget
        // position.
        var resetButton = ActionButton(Loc.T("Settings_ResetAll_Action"), "NxWarningButtonStyle", () => ShowConfirm(Loc.T("Settings_ResetAll_ConfirmTitle"), Loc.T("Settings_ResetAll_ConfirmMessage"), (Loc.T("Common_Cancel"), "NxSecondaryButtonStyle", () => { }), (Loc.T("Settings_ResetAll_Confirm"), "NxWarningButtonStyle", () => _main.ResetAllWidgetPositions())), "SettingsResetAll");
        page.Children.Add(Group(
            Row(Loc.T("Settings_LayoutEdit"), Loc.T(editActive ? "Settings_LayoutEdit_DescActive" : "Settings_LayoutEdit_Desc"), editButton),
            Row(Loc.T("Settings_LockAll"), Loc.T("Settings_LockAll_Desc"), lockButton),
            Row(Loc.T("Settings_ResetAll"), Loc.T("Settings_ResetAll_Desc"), resetButton)));
        return page;
    }

    /// <summary>Preview of the shown in-game HUD markers, one row per marker, and the layout edit and reset actions.</summary>
    void BuildStatusHudItems(StackPanel page)
    {
        // The preview arranges only markers that are visible in the draft; a marker without an
        // entry counts as visible. Each offset is clamped to the screen for the draft's HUD size.
        var screen = Alvefen.Overlay.StatusHud.StatusHudOverlay.Screen();
        var arrangement = Alvefen.Overlay.StatusHud.StatusHudPreview.Arrangement(Alvefen.Overlay.StatusHud.StatusHudItems.Keys
            .Where(item => _draft.StatusHudItemsVisible.GetValueOrDefault(item, true))
            .Select(item => (item, Alvefen.Overlay.StatusHud.StatusHudLayout.ClampOffset(screen, _draft.StatusHudSize, item, _main.StatusHudItemOffset(item)))).ToList(),
            Alvefen.Overlay.StatusHud.StatusHudPreview.Sample, _draft.StatusHudShowValues);
        var preview = new Grid();
        // A null arrangement means nothing is left to draw, so the empty text is shown; DownOnly
        // lets the Viewbox shrink the arrangement but never enlarge it.
        preview.Children.Add(arrangement is null
            ? new TextBlock { Text = Loc.T("Settings_StatusHud_PreviewEmpty"), Style = S("NxSecondaryStyle"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : new Viewbox { Child = arrangement, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(18, 26, 18, 14) });
        preview.Children.Add(new TextBlock { Text = Loc.T("Settings_StatusHud_Preview").ToUpper(Loc.Culture), Style = S("NxCaptionStyle"), Margin = new Thickness(12, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
        // Fixed 220-pixel preview area with its own gradient, independent of the theme brushes
        // around it.
        var previewPanel = new Border { Height = 220, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 10, 0, 0), ClipToBounds = true,
            Background = new LinearGradientBrush(Color.FromRgb(34, 46, 40), Color.FromRgb(11, 17, 15), 90),
            BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1), Child = preview };
        AutomationProperties.SetAutomationId(previewPanel, "SettingsStatusHudPreview");
        page.Children.Add(previewPanel);

        // Every marker gets a row, including hidden ones, so a hidden marker can be switched back
        // on.
        var itemGroup = Group(Alvefen.Overlay.StatusHud.StatusHudItems.Keys.Select(StatusHudItemRow).ToArray());
        itemGroup.Margin = new Thickness(0, 10, 0, 0);
        page.Children.Add(itemGroup);

        // Toggles the same layout edit mode as the button in the Layout section, so both buttons
        // always show the same state.
        bool editActive = _main.IsWidgetsLayoutEditModeActive;
        var editButton = ActionButton(Loc.T(editActive ? "Settings_StatusHud_EditStop" : "Settings_StatusHud_Edit"), editActive ? "NxPrimaryButtonStyle" : "NxSecondaryButtonStyle",
            () => { _main.SetWidgetsLayoutEditMode(!_main.IsWidgetsLayoutEditModeActive); RerenderPage(); }, "SettingsStatusHudEdit");
        var resetButton = ActionButton(Loc.T("Settings_StatusHud_ResetAll"), "NxWarningButtonStyle",
            () => ShowConfirm(Loc.T("Settings_StatusHud_ResetAll_ConfirmTitle"), Loc.T("Settings_StatusHud_ResetAll_ConfirmMessage"),
                (Loc.T("Common_Cancel"), "NxSecondaryButtonStyle", () => { }),
                (Loc.T("Settings_StatusHud_ResetAll"), "NxWarningButtonStyle", () =>
                {
                    // Resetting makes every marker visible again in the draft, while positions
                    // reset immediately in MainWindow; Changed then previews the visibility before
                    // the page is rebuilt.
                    foreach (var key in Alvefen.Overlay.StatusHud.StatusHudItems.Keys) _draft.StatusHudItemsVisible[key] = true;
                    _main.ResetStatusHudPositions();
                    Changed();
                    RerenderPage();
                })), "SettingsStatusHudResetAll");
        var editGroup = Group(
            Row(Loc.T("Settings_StatusHud_EditTitle"), Loc.T(editActive ? "Settings_StatusHud_EditDescActive" : "Settings_StatusHud_EditDesc"), editButton),
            Row(Loc.T("Settings_StatusHud_ResetTitle"), Loc.T("Settings_StatusHud_ResetDesc"), resetButton));
        editGroup.Margin = new Thickness(0, 10, 0, 0);
        page.Children.Add(editGroup);
    }

    /// <summary>One marker: its icon and state, a reset button for a moved marker and a visibility switch.</summary>
    UIElement StatusHudItemRow(string item)
    {
        // Markers missing from the draft map count as visible.
        var visible = _draft.StatusHudItemsVisible.GetValueOrDefault(item, true);
        var moved = _main.IsStatusHudItemMoved(item);
        var label = Loc.T("Settings_StatusHud_Item_" + item);
        var row = new Grid { Margin = new Thickness(16, 8, 16, 8), MinHeight = 36 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Alvefen.Overlay.StatusHud.StatusHudPreview.Icon(item, 30);
        icon.Opacity = visible ? 1 : 0.35;
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = label, Style = S("NxValueStyle") });
        // Status text priority: hidden, then in cluster when not moved, then moved.
        text.Children.Add(new TextBlock { Text = Loc.T(!visible ? "Settings_StatusHud_Hidden" : (!moved ? "Settings_StatusHud_InCluster" : "Settings_StatusHud_Moved")), Style = S("NxSecondaryStyle"), Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The reset button only works for a moved marker and is dimmed otherwise; its reset acts
        // on MainWindow at once, not through the draft.
        var reset = new Button { Style = S("NxIconButtonStyle"), Content = Glyph("\uE72C"), ToolTip = Loc.T("Settings_StatusHud_ResetItem"),
            Margin = new Thickness(0, 0, 12, 0), IsEnabled = moved, Opacity = moved ? 1 : 0.35 };
        AutomationProperties.SetAutomationId(reset, "StatusHudReset_" + item);
        AutomationProperties.SetName(reset, Loc.T("Settings_StatusHud_ResetItem") + " " + label);
        reset.Click += (_, _) => { _main.ResetStatusHudItem(item); RerenderPage(); };
        controls.Children.Add(reset);
        // Toggling both previews the change and re-renders, so the icon opacity, status text and
        // preview panel follow the switch.
        controls.Children.Add(Switch(visible, v => { _draft.StatusHudItemsVisible[item] = v; Changed(); RerenderPage(); }, label, "StatusHudShown_" + item));
        Grid.SetColumn(controls, 2);
        row.Children.Add(controls);
        return row;
    }

    UIElement WidgetRow(string key, string title, string description, bool visible, Action<bool> setVisible, Action<StackPanel> buildDetails)
    {
        // Expansion is read once at build time; the gear's click then uses this captured value to
        // open or close the row.
        var expanded = _expandedWidget == key;
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        var gear = new Button { Style = S("NxIconButtonStyle"), Content = Glyph("\uE713"), ToolTip = Loc.T("Settings_WidgetOptions"), Margin = new Thickness(0, 0, 12, 0) };
        // The gear of the open row takes the accent foreground as a dynamic resource reference.
        if (expanded) gear.SetResourceReference(Control.ForegroundProperty, "NxAccent");
        AutomationProperties.SetAutomationId(gear, "WidgetGear_" + key);
        AutomationProperties.SetName(gear, Loc.T("Settings_WidgetOptions") + " " + title);
        // Clicking the open row's gear closes it; clicking another row's gear opens that row
        // instead.
        gear.Click += (_, _) => { _expandedWidget = expanded ? null : key; RerenderPage(); };
        controls.Children.Add(gear);
        // The caller's setter writes the draft, then Changed previews the new visibility in
        // MainWindow.
        controls.Children.Add(Switch(visible, v => { setVisible(v); Changed(); }, title, "WidgetSwitch_" + key));
        var stack = new StackPanel();
        stack.Children.Add(Row(title, description, controls));
        if (expanded)
        {
            var details = new StackPanel();
            // The detail builder fills a fresh panel on each render, so sliders always show the
            // current draft values.
            buildDetails(details);
            stack.Children.Add(new Border
            {
                Background = B("NxCardBackgroundAlt"), BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Margin = new Thickness(16, 0, 16, 14), Padding = new Thickness(14, 8, 14, 8),
                Child = details,
            });
        }
        return stack;
    }

    /// <summary>Per-widget sliders inside the expanded row; nothing is kept until Save.</summary>
    void BuildMiniMapDetails(StackPanel details)
    {
        // Size runs from 180 to 600 pixels in steps of 10; the slider snaps to those ticks.
        details.Children.Add(DetailRow(Loc.T("Settings_Widget_Size"), SliderControl(180, 600, _draft.MiniMapSize, 10, v => $"{v:0} px", v => _draft.MiniMapSize = v, 240)));
        details.Children.Add(DetailRow(Loc.T("Settings_Widget_Opacity"), SliderControl(0.3, 1.0, _draft.MiniMapOpacity, 0.05, v => Loc.Percent(v * 100, 0), v => _draft.MiniMapOpacity = v, 240)));
        details.Children.Add(DetailRow(Loc.T("Settings_MiniMap_ClickThrough"), Switch(_draft.MiniMapClickThroughWhenLocked, v => { _draft.MiniMapClickThroughWhenLocked = v; Changed(); }, Loc.T("Settings_MiniMap_ClickThrough"))));
        details.Children.Add(DetailRow(Loc.T("Settings_MiniMap_Rotate"), Switch(_draft.MiniMapRotateWithHeading, v => { _draft.MiniMapRotateWithHeading = v; Changed(); }, Loc.T("Settings_MiniMap_Rotate"))));
        // Position reset acts on MainWindow immediately, unlike the other draft-backed options.
        details.Children.Add(DetailRow(string.Empty, ResetPositionButton("minimap")));
    }

    void AddStandardWidgetDetails(StackPanel details, string key)
    {
        // The sliders write straight into this draft widget object; SaveDraft later applies a
        // changed scale to MainWindow.
        var widget = _draft.Widgets[key];
        details.Children.Add(DetailRow(Loc.T("Settings_Widget_Opacity"), SliderControl(0.3, 1.0, widget.Opacity, 0.05, v => Loc.Percent(v * 100, 0), v => widget.Opacity = v, 240)));
        details.Children.Add(DetailRow(Loc.T("Settings_Widget_Size"), SliderControl(0.7, 1.6, widget.Scale, 0.05, v => Loc.Percent(v * 100, 0), v => widget.Scale = v, 240)));
        details.Children.Add(DetailRow(string.Empty, ResetPositionButton(key)));
    }

    Button ResetPositionButton(string key) =>
        ActionButton(Loc.T("Settings_ResetPosition"), "NxGhostButtonStyle", () => _main.ResetWidgetPosition(key), "ResetPosition_" + key, new Thickness(-8, 0, 0, 0));

    // ----- Hotkeys -----------------------------------------------------------

    FrameworkElement BuildHotkeysPage()
    {
        var page = new StackPanel();
        page.Children.Add(Section("Settings_Section_Hotkeys", first: true));
        page.Children.Add(Help(Loc.T("Settings_Hotkeys_Intro"), top: 0, bottom: 10));
        // Issues are computed once for the page and then filtered per row.
        var issues = HotkeyIssues;
        // The first group holds every action that is neither a tab nor a Wydalanie hotkey; those
        // two kinds get sections of their own below.
        var functionRows = HotkeyRules.Actions.Where(a => !HotkeyRules.IsTab(a) && !HotkeyRules.IsWydalanie(a)).Select(a => HotkeyRow(a, issues.Where(i => i.Action == a).ToList())).ToList();
        // Fixed keys are shown but not user-bindable.
        var skinKeys = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 36, 0) };
        // F7 and F6 are shown as fixed keys with a badge; they have no draft value and cannot be
        // changed here.
        skinKeys.Children.Add(Badges("F7"));
        skinKeys.Children.Add(Chip(Loc.T("Hotkey_Fixed"), "NxTextMuted", "NxBorderStrong", null, new Thickness(12, 0, 0, 0)));
        functionRows.Add(Row(Loc.T("Hotkey_SkinEditor"), Loc.T("Hotkey_SkinEditor_Desc"), skinKeys));
        var voiceKeys = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 36, 0) };
        voiceKeys.Children.Add(Badges("F6"));
        voiceKeys.Children.Add(Chip(Loc.T("Hotkey_Fixed"), "NxTextMuted", "NxBorderStrong", null, new Thickness(12, 0, 0, 0)));
        functionRows.Add(Row(Loc.T("Hotkey_Voice"), Loc.T("Hotkey_Voice_Desc"), voiceKeys));
        page.Children.Add(Group(functionRows.ToArray()));
        page.Children.Add(Section("Settings_Section_TabHotkeys"));
        page.Children.Add(Help(Loc.T("Settings_TabHotkeys_Intro"), top: 0, bottom: 10));
        // Tab hotkeys are listed only for tabs MainWindow reports available.
        page.Children.Add(Group(HotkeyRules.TabActions.Where(IsActionShown).Select(a => HotkeyRow(a, issues.Where(i => i.Action == a).ToList())).ToArray()));
        // The Wydalanie section appears only while MainWindow reports those hotkeys available; its
        // automation id marks the section.
        if (_main.WydalanieHotkeysAvailable)
        {
            var wydSection = Section("Settings_Section_WydHotkeys");
            AutomationProperties.SetAutomationId(wydSection, "SettingsWydalanieHotkeys");
            page.Children.Add(wydSection);
            page.Children.Add(Help(Loc.T("Settings_WydHotkeys_Intro"), top: 0, bottom: 10));
            page.Children.Add(Group(HotkeyRules.WydalanieHotkeyActions.Select(a => HotkeyRow(a, issues.Where(i => i.Action == a).ToList())).ToArray()));
        }
        return page;
    }

    UIElement HotkeyRow(HotkeyAction action, IReadOnlyList<HotkeyIssue> issues)
    {
        var name = action.ToString();
        // The row being captured shows the capture box and Cancel instead of the badges, Change
        // and reset.
        var capturing = _capturing == action;
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        if (capturing)
        {
            var box = new Border
            {
                Background = B("NxAccentSoft"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 6, 12, 6), MinWidth = 230,
                Child = new TextBlock { Text = _capturePending ?? Loc.T("Hotkey_Capture"), Style = S("NxValueStyle") },
            };
            box.SetResourceReference(Border.BorderBrushProperty, "NxAccent");
            AutomationProperties.SetAutomationId(box, "HotkeyCapture_" + name);
            controls.Children.Add(box);
            controls.Children.Add(ActionButton(Loc.T("Common_Cancel"), "NxGhostButtonStyle", () => EndCapture(), "HotkeyCancel_" + name, new Thickness(8, 0, 0, 0)));
        }
        else
        {
            controls.Children.Add(Badges(_draft.Hotkey(action)));
            controls.Children.Add(ActionButton(Loc.T("Hotkey_Change"), "NxSecondaryButtonStyle", () => StartCapture(action), "HotkeyChange_" + name, new Thickness(14, 0, 0, 0)));
            // The default may be empty, in which case the reset button clears the binding and its
            // tooltip says so.
            var defaultValue = HotkeyRules.DefaultOf(action);
            var reset = new Button { Style = S("NxIconButtonStyle"), Content = Glyph("\uE7A7"),
                ToolTip = defaultValue.Length > 0 ? Loc.F("Hotkey_ResetDefault", DisplayChord(defaultValue)) : Loc.T("Hotkey_Clear"),
                Visibility = SameChord(_draft.Hotkey(action), defaultValue) ? Visibility.Collapsed : Visibility.Visible, Margin = new Thickness(8, 0, 0, 0) };
            AutomationProperties.SetAutomationId(reset, "HotkeyReset_" + name);
            // Reset writes the draft and re-renders; the footer refresh inside RerenderPage picks
            // up any new or resolved issues.
            reset.Click += (_, _) => { _draft.SetHotkey(action, defaultValue); RerenderPage(); };
            controls.Children.Add(reset);
        }
        var stack = new StackPanel();
        stack.Children.Add(Row(Loc.T(HotkeyRules.LabelKey(action)), Loc.T(HotkeyRules.LabelKey(action) + "_Desc"), controls));
        var messages = new List<(string Text, bool Error)>();
        // During capture the row shows either the capture hint or the capture error as one
        // blocking message; otherwise it lists the row's validation issues.
        if (capturing) messages.Add((_captureErrorKey is null
            ? (Loc.T("Hotkey_CaptureHint"), false)
            : (IssueText(new HotkeyIssue(action, _captureErrorKey, true, _captureErrorArg)), true)));
        else messages.AddRange(issues.Select(i => (IssueText(i), i.Blocking)));
        foreach (var (text, error) in messages)
        {
            stack.Children.Add(new TextBlock
            {
                Text = text, Style = S("NxHelpStyle"),
                Foreground = B(capturing && !error ? "NxTextMuted" : error ? "NxDanger" : "NxWarning"),
                Margin = new Thickness(16, -6, 16, 12),
            });
        }
        return stack;
    }

    string IssueText(HotkeyIssue issue)
    {
        // An argument starting with "Hotkey_" is itself a localisation key; any other argument is
        // treated as a chord and formatted for display.
        var argument = issue.Argument is null ? "" : issue.Argument.StartsWith("Hotkey_", StringComparison.Ordinal) ? Loc.T(issue.Argument) : DisplayChord(issue.Argument);
        return Loc.F(issue.MessageKey, argument);
    }

    void StartCapture(HotkeyAction action)
    {
        // Starting capture clears the previous error and pending text, so each capture begins with
        // the plain prompt.
        _capturing = action;
        _captureErrorKey = null;
        _captureErrorArg = null;
        _capturePending = null;
        // MainWindow's hotkeys are suspended so pressing an existing binding during capture does
        // not fire its action.
        _main.SetHotkeysSuspended(true);
        RerenderPage();
        // Activating and focusing the window makes the next key press reach OnPreviewKeyDown.
        Activate();
        Focus();
    }

    void EndCapture(bool rerender = true)
    {
        // Returns at once when nothing is being captured, so callers may call it without checking
        // first.
        if (_capturing is null) return;
        _capturing = null;
        _captureErrorKey = null;
        _captureErrorArg = null;
        _capturePending = null;
        // Resumes MainWindow's hotkeys; OnClosed does the same if the window closes mid-capture.
        _main.SetHotkeysSuspended(false);
        if (rerender) RerenderPage();
    }

    void HandleCaptureKey(KeyEventArgs e)
    {
        // Every key is consumed while capturing, so no shortcut or control in the window reacts to
        // it.
        e.Handled = true;
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Escape alone cancels; Escape with a modifier is passed on and evaluated as a chord.
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            EndCapture();
            return;
        }
        var captured = HotkeyRules.FromKeyEvent(key, modifiers);
        // While only modifiers are held, the pending text shows them and capture continues.
        if (captured.ModifiersOnly)
        {
            // Show the in-progress combination.
            var parts = new HotkeyChord(modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Alt), modifiers.HasFlag(ModifierKeys.Shift), "")
                .Parts().Where(p => p.Length > 0).Select(DisplayPart).ToList();
            // When no modifier remains held, the prompt returns; otherwise the parts are joined
            // with " + " and a trailing " + …".
            _capturePending = parts.Count == 0 ? null : string.Join(" + ", parts) + " + …";
            RerenderPage();
            return;
        }
        AcceptCapture(captured);
    }

    /// <summary>Mouse buttons as a binding, only while a hotkey or push-to-talk key is being captured; the
    /// accepted press is consumed.</summary>
    void OnPreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // Push-to-talk capture is checked first and takes the press when it applies.
        if (HandlePttCaptureMouse(e)) return;
        // Clicks are ignored while no hotkey is being captured or while a dialog is open, so
        // dialog buttons keep working.
        if (_capturing is null || DialogLayer.Visibility == Visibility.Visible) return;
        var captured = HotkeyRules.FromMouseButton(e.ChangedButton, Keyboard.Modifiers);
        // A press that yields no binding is left unhandled, so it reaches the clicked control.
        if (captured.ModifiersOnly) return;
        e.Handled = true;
        AcceptCapture(captured);
    }

    void AcceptCapture(HotkeyCaptureResult result)
    {
        // Only called while an action is being captured, so _capturing has a value here.
        var action = _capturing!.Value;
        // A rejected key keeps capture open and shows the error; a result with neither error nor
        // chord is reported as unsupported.
        if (result.ErrorKey is not null || result.Chord is null)
        {
            _captureErrorKey = result.ErrorKey ?? "Hotkey_Error_Unsupported";
            _captureErrorArg = null;
            _capturePending = null;
            RerenderPage();
            return;
        }
        // Validate against the shown actions' values with this one read from the captured chord.
        var candidates = HotkeyRules.Shown(HotkeyRules.Actions.ToDictionary(a => a, a => a == action ? result.Chord.Canonical : _draft.Hotkey(a)), _main.WydalanieHotkeysAvailable);
        var issue = HotkeyRules.Validate(candidates, App.Settings.AdminHotkey, App.Settings.AdminWheelHotkey)
            .FirstOrDefault(i => i.Action == action && i.Blocking);
        if (issue is not null)
        {
            _captureErrorKey = issue.MessageKey;
            _captureErrorArg = issue.Argument;
            _capturePending = null;
            RerenderPage();
            return;
        }
        // The canonical chord is stored, then EndCapture resumes hotkeys and re-renders, which
        // also refreshes the footer.
        _draft.SetHotkey(action, result.Chord.Canonical);
        EndCapture();
    }

    static bool SameChord(string a, string b) =>
        string.Equals(HotkeyChord.Parse(a)?.Canonical ?? a, HotkeyChord.Parse(b)?.Canonical ?? b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Storage name ("mouse4", "wheelup") or canonical hotkey key ("9", "F6") to popup text.</summary>
    static string DisplayPart(string part)
    {
        var input = HotkeyRules.DisplayKey(part);
        // Parts without a display key are shown as their raw text.
        return input is null ? part : Loc.T(input);
    }

    static string DisplayChord(string value)
    {
        var chord = HotkeyChord.Parse(value);
        // A value that does not parse is returned unchanged; otherwise its parts are formatted and
        // joined with " + ".
        return chord is null ? value : string.Join(" + ", chord.Parts().Select(DisplayPart));
    }

    FrameworkElement Badges(string value)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var chord = HotkeyChord.Parse(value);
        // A value that does not parse, such as an empty binding, shows a single dash instead of
        // badges.
        if (chord is null)
        {
            panel.Children.Add(new TextBlock { Text = "—", Style = S("NxSecondaryStyle") });
            return panel;
        }
        bool first = true;
        foreach (var part in chord.Parts())
        {
            // A "+" separator goes between badges, never before the first one.
            if (!first)
                panel.Children.Add(new TextBlock { Text = "+", Style = S("NxSecondaryStyle"), Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            first = false;
            panel.Children.Add(new Border
            {
                Background = B("NxCardBackground"), BorderBrush = B("NxBorderStrong"), BorderThickness = new Thickness(1, 1, 1, 2),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 3), MinWidth = 28,
                Child = new TextBlock { Text = DisplayPart(part), Style = S("NxValueStyle"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
            });
        }
        return panel;
    }

    // ----- Voice -------------------------------------------------------------

    FrameworkElement BuildVoicePage()
    {
        var page = new StackPanel();
        var voice = App.Voice;
        // The voice service's Changed event is hooked once per window; the Closed lambda unhooks
        // the same service instance it subscribed to.
        if (voice is not null && !_voiceHooked)
        {
            _voiceHooked = true;
            voice.Changed += OnVoiceChanged;
            Closed += (_, _) => voice.Changed -= OnVoiceChanged;
        }
        // While no devices are known, each render asks the service to prepare without awaiting;
        // the device count is part of the voice fingerprint, so arriving devices trigger a
        // re-render.
        if (voice is not null && voice.Devices.Count == 0) voice.PrepareAsync();
        var snapshot = voice?.Snapshot ?? Overlay.Services.Voice.VoiceSnapshot.Initial;
        var licensed = MainWindow.IsVoiceFeatureUsable();

        page.Children.Add(Section("Settings_Section_VoiceConnection", first: true));
        // Decides whether the button disconnects or connects, captured at render time for the
        // click handler.
        var connect = VoiceRules.ShowsDisconnect(snapshot.State, App.Settings.VoiceEnabled);
        // Connected shows success, connecting or reconnecting shows a warning, and any other state
        // is neutral.
        var tone = snapshot.State == Overlay.Services.Voice.VoiceConnectionState.Connected ? "success"
            : snapshot.State is Overlay.Services.Voice.VoiceConnectionState.Connecting or Overlay.Services.Voice.VoiceConnectionState.Reconnecting
                ? "warning" : "neutral";
        var action = ActionButton(Loc.T(connect ? "Voice_Disconnect" : "Voice_Connect"),
            connect ? "NxSecondaryButtonStyle" : "NxPrimaryButtonStyle", async () =>
            {
                if (voice is null) return;
                if (connect) await voice.DisconnectAsync(true);
                else await voice.ConnectAsync();
                // Re-renders after the connect or disconnect call only if the window is still
                // loaded.
                if (IsLoaded) RerenderPage();
            }, "VoiceConnect");
        // The button is disabled without a voice licence or without a voice service.
        action.IsEnabled = licensed && voice is not null;
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(StatusChip(MainWindow.VoiceStateText(snapshot), tone));
        action.Margin = new Thickness(12, 0, 0, 0);
        controls.Children.Add(action);
        // Hint priority: missing licence, then the error message for the Error or Disabled states,
        // then a non-empty hearing state, then the default description.
        var hint = !licensed ? Loc.T("Voice_Error_NotLicensed")
            : snapshot.State is Overlay.Services.Voice.VoiceConnectionState.Error or Overlay.Services.Voice.VoiceConnectionState.Disabled
                ? Loc.T(Overlay.Services.Voice.VoiceRules.MessageKey(snapshot.ErrorCode))
                : !string.IsNullOrEmpty(snapshot.HearingState)
                    ? Loc.T(Overlay.Services.Voice.VoiceRules.MessageKey(snapshot.HearingState))
                    : Loc.T("Voice_Connection_Desc");
        page.Children.Add(Group(Row(Loc.T("Voice_Title"), hint, controls)));
        page.Children.Add(Help(Loc.T("Voice_ProximityHint")));

        page.Children.Add(Section("Settings_Section_VoiceMic"));
        // The default device uses an empty id and always comes first.
        var devices = new List<(string Label, string Id)> { (Loc.T("Voice_DefaultDevice"), "") };
        var numbered = 0;
        foreach (var d in voice?.Devices ?? Array.Empty<Overlay.Services.Voice.VoiceDeviceInfo>())
            devices.Add((string.IsNullOrWhiteSpace(d.Label) ? Loc.F("Voice_DeviceNumbered", ++numbered) : d.Label, d.DeviceId));
        // Keep offering a saved device that is no longer plugged in, labelled as missing.
        if (_draft.VoiceDeviceId.Length > 0 && devices.All(d => d.Id != _draft.VoiceDeviceId))
            devices.Add((Loc.T("Voice_DeviceMissing"), _draft.VoiceDeviceId));
        // The test button shows a running label and is disabled while a self-test runs; it
        // re-renders after the test when still loaded.
        var testButton = ActionButton(Loc.T(voice?.SelfTestRunning == true ? "Voice_MicTestRunning" : "Voice_MicTest_Action"), "NxSecondaryButtonStyle",
            async () => { if (voice is not null) { await voice.SelfTestAsync(); if (IsLoaded) RerenderPage(); } }, "VoiceMicTest");
        testButton.IsEnabled = voice is not null && voice.SelfTestRunning == false;
        page.Children.Add(Group(
            Row(Loc.T("Voice_InputDevice"), Loc.T("Voice_InputDevice_Desc"), Select(devices, _draft.VoiceDeviceId, v => { _draft.VoiceDeviceId = v; Changed(); }, "VoiceDevice")),
            Row(Loc.T("Voice_MicTest"), Loc.T("Voice_MicTest_Desc"), testButton)));

        page.Children.Add(Section("Settings_Section_VoiceTalk"));
        page.Children.Add(Group(
            Row(Loc.T("Voice_Activation"), Loc.T(_draft.VoiceMode == "open" ? "Voice_Activation_OpenDesc" : "Voice_Activation_PttDesc"), ActivationSegments()),
            _draft.VoiceMode == "open" ? null : PttRow("prox"),
            PttRow("group")));
        page.Children.Add(Help(Loc.T("Voice_GroupPtt_Help")));

        page.Children.Add(Section("Settings_Section_VoiceOutput"));
        page.Children.Add(Group(
            Row(Loc.T("Voice_Volume"), Loc.T("Voice_Volume_Desc"), SliderControl(0, 1, _draft.VoiceVolume, 0.05, v => Loc.Percent(v * 100, 0), v => _draft.VoiceVolume = v, 210)),
            Row(Loc.T("Voice_GroupVolume"), Loc.T("Voice_GroupVolume_Desc"), SliderControl(0, 1, _draft.VoiceGroupVolume, 0.05, v => Loc.Percent(v * 100, 0), v => _draft.VoiceGroupVolume = v, 210))));

        page.Children.Add(Section("Settings_Section_VoiceDisplay"));
        var namesHidden = snapshot.NamesHidden;
        page.Children.Add(Group(
            Row(Loc.T("Voice_NameMode"), Loc.T(namesHidden ? "Voice_NameMode_ServerHidden" : "Voice_NameMode_Desc"), NameModeSegments(!namesHidden))));
        if (snapshot.NearbyHidden) page.Children.Add(Help(Loc.T("Voice_NearbyHidden")));

        page.Children.Add(Section("Settings_Section_VoiceGroup"));
        // When the groups feature is usable, groups are managed on their own tab and only a link
        // is shown here.
        page.Children.Add(_main.IsGroupsFeatureUsable() ? GroupsTabHintBlock() : VoiceGroupBlock(snapshot));

        return page;
    }

    UIElement GroupsTabHintBlock() => Group(
        Row(Loc.T("Voice_Group"), Loc.T("Ov_Groups_SettingsHint"),
            ActionButton(Loc.T("Ov_Groups_OpenTab"), "NxSecondaryButtonStyle", () => { _main.OpenGroupsTab(); Close(); }, "VoiceGroupsOpenTab")));

    void OnVoiceChanged()
    {
        // Runs PreviewVoiceTokenChanged on the dispatcher, so the handler works whichever thread
        // raises Changed.
        Dispatcher.BeginInvoke(PreviewVoiceTokenChanged);
    }

    /// <summary>A segmented control (the settings window's idiom for one choice out of a few).</summary>
    FrameworkElement ActivationSegments()
    {
        var segments = new Border { Background = B("NxInputBackground"), CornerRadius = new CornerRadius(7), Padding = new Thickness(1), BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (mode, key) in new[] { ("ptt", "Voice_Mode_Ptt"), ("open", "Voice_Mode_Open") })
        {
            var button = new Button { Content = Loc.T(key), Style = S("NxSegmentStyle"), Tag = _draft.VoiceMode == mode ? "active" : null };
            AutomationProperties.SetAutomationId(button, "VoiceMode_" + mode);
            // The mode both previews and re-renders, so the activation description and the
            // proximity push-to-talk row update together.
            button.Click += (_, _) => { _draft.VoiceMode = mode; Changed(); RerenderPage(); };
            row.Children.Add(button);
        }
        segments.Child = row;
        return segments;
    }

    UIElement PttRow(string channel)
    {
        // Channel is "group" for the group key and any other value for the proximity key; capture
        // is tracked by the same string in _pttCapture.
        var group = channel == "group";
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (_pttCapture == channel)
        {
            var box = new Border
            {
                Background = B("NxAccentSoft"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 6, 12, 6), MinWidth = 200,
                Child = new TextBlock { Text = Loc.T("Voice_Ptt_Capture"), Style = S("NxValueStyle") },
            };
            box.SetResourceReference(Border.BorderBrushProperty, "NxAccent");
            row.Children.Add(box);
            row.Children.Add(ActionButton(Loc.T("Common_Cancel"), "NxGhostButtonStyle", () =>
            {
                // Cancel drops the capture and its error without touching the draft.
                _pttCapture = null;
                _pttCaptureError = null;
                RerenderPage();
            }, group ? "VoiceGroupPttCancel" : "VoicePttCancel", new Thickness(8, 0, 0, 0)));
        }
        else
        {
            // Each channel has its own display conversion; a null result means no key is set.
            var current = group ? VoiceRules.DisplayGroupKey(_draft.GroupPushToTalkKey) : VoiceRules.DisplayKey(_draft.PushToTalkKey);
            row.Children.Add(current is null
                ? new TextBlock { Text = Loc.T("Voice_GroupPtt_NotSet"), Style = S("NxHelpStyle"), VerticalAlignment = VerticalAlignment.Center }
                : Badges(current));
            row.Children.Add(ActionButton(Loc.T("Hotkey_Change"), "NxSecondaryButtonStyle", () =>
            {
                // Starts capture for this channel, clearing any old error, then focuses the window
                // so the next key press reaches the preview handler.
                _pttCapture = channel;
                _pttCaptureError = null;
                RerenderPage();
                Activate();
                Focus();
            }, group ? "VoiceGroupPttChange" : "VoicePttChange", new Thickness(14, 0, 0, 0)));
            // Only the group key can be removed, and only when one is set; removing stores an
            // empty key.
            if (group && current is not null)
                row.Children.Add(ActionButton(Loc.T("Voice_GroupPtt_Remove"), "NxGhostButtonStyle", () =>
                {
                    _draft.GroupPushToTalkKey = "";
                    Changed();
                    RerenderPage();
                }, "VoiceGroupPttRemove", new Thickness(8, 0, 0, 0)));
        }
        var stack = new StackPanel();
        stack.Children.Add(group ? Row(Loc.T("Voice_GroupPttKey"), Loc.T("Voice_GroupPttKey_Desc"), row) : Row(Loc.T("Voice_PttKey"), Loc.T("Voice_PttKey_Desc"), row));
        // While this row is capturing, the capture error is shown; otherwise the standing issue
        // for the channel, which also blocks Save.
        var error = _pttCapture == channel
            ? _pttCaptureError
            : group ? GroupPttIssue : PttIssue;
        if (error is not null)
        {
            stack.Children.Add(new TextBlock { Text = Loc.T(error), Style = S("NxHelpStyle"), Foreground = B("NxDanger"), Margin = new Thickness(16, -6, 16, 12) });
        }
        return stack;
    }

    FrameworkElement NameModeSegments(bool enabled = true)
    {
        var segments = new Border { Background = B("NxInputBackground"), CornerRadius = new CornerRadius(7), Padding = new Thickness(1), BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1),
            IsEnabled = enabled, Opacity = enabled ? 1 : 0.55 };
        AutomationProperties.SetAutomationId(segments, "VoiceNameModeTrack");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (mode, key) in new[] { ("real", "Voice_NameMode_Real"), ("numbered", "Voice_NameMode_Numbered"), ("hidden", "Voice_NameMode_Hidden") })
        {
            var button = new Button { Content = Loc.T(key), Style = S("NxSegmentStyle"), Tag = _draft.VoiceNameMode == mode ? "active" : null };
            AutomationProperties.SetAutomationId(button, "VoiceNameMode_" + mode);
            button.Click += (_, _) => { _draft.VoiceNameMode = mode; Changed(); RerenderPage(); };
            row.Children.Add(button);
        }
        segments.Child = row;
        return segments;
    }

    bool HandlePttCaptureKey(KeyEventArgs e)
    {
        // Returns false when no push-to-talk capture runs, so OnPreviewKeyDown goes on to its
        // shortcuts.
        if (!_capturingPtt) return false;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Escape cancels regardless of modifiers, unlike hotkey capture.
        if (key == Key.Escape)
        {
            _pttCapture = null;
            _pttCaptureError = null;
            RerenderPage();
            return true;
        }
        // Modifier keys alone are consumed and ignored, so capture waits for a real key.
        if (HotkeyRules.IsModifierKey(key)) return true;
        // KeyName may return no name for a key, which AcceptPtt reports as unsupported.
        AcceptPtt(HotkeyRules.KeyName(key));
        return true;
    }

    bool HandlePttCaptureMouse(MouseButtonEventArgs e)
    {
        // Only mouse buttons with a name are taken; other presses fall through to the hotkey
        // capture check.
        if (!_capturingPtt || HotkeyRules.MouseButtonName(e.ChangedButton) is not { } name) return false;
        e.Handled = true;
        AcceptPtt(name);
        return true;
    }

    void AcceptPtt(string? name)
    {
        var group = _pttCapture == "group";
        // The key is checked against the shown hotkeys and the other channel's key: capturing the
        // group key compares with the proximity key, and the reverse.
        var error = name is null
            ? "Hotkey_Error_Unsupported"
            : VoiceRules.PttIssue(name, ShownHotkeys, group ? _draft.PushToTalkKey : _draft.GroupPushToTalkKey);
        if (error is not null)
        {
            // A rejected key keeps capture open and shows the error under the row.
            _pttCaptureError = error;
            RerenderPage();
            return;
        }
        // The accepted name is converted to its stored form for the channel being captured.
        if (group) _draft.GroupPushToTalkKey = VoiceRules.ToStorage(name);
        else _draft.PushToTalkKey = VoiceRules.ToStorage(name);
        _pttCapture = null;
        _pttCaptureError = null;
        // Capture ends before Changed runs, so the footer and previews reflect the new key and no
        // open capture.
        Changed();
        RerenderPage();
    }

    /// <summary>
    /// Standing issue for the proximity key, recomputed on each access from the draft and the shown
    /// hotkeys.
    /// </summary>
    string? PttIssue => VoiceRules.PttIssue(VoiceRules.DisplayKey(_draft.PushToTalkKey), ShownHotkeys, _draft.GroupPushToTalkKey);

    /// <summary>
    /// Standing issue for the group key, checked against the proximity key.
    /// </summary>
    string? GroupPttIssue => VoiceRules.GroupPttIssue(_draft.GroupPushToTalkKey, ShownHotkeys, _draft.PushToTalkKey);

    UIElement VoiceGroupBlock(Overlay.Services.Voice.VoiceSnapshot s)
    {
        var connected = s.State == Overlay.Services.Voice.VoiceConnectionState.Connected;
        var rows = new List<UIElement>();
        // Group management needs a live voice connection; otherwise a single explanatory row is
        // shown.
        if (!connected)
        {
            rows.Add(Row(Loc.T("Voice_Group"), Loc.T("Voice_Group_NeedsConnection"), null));
            return Group(rows.ToArray());
        }
        // Nothing is loaded until the user presses Show; a previous load error replaces the
        // description.
        if (_voiceGroup is null)
        {
            rows.Add(Row(Loc.T("Voice_Group"), _voiceGroupError ?? Loc.T("Voice_Group_Desc"),
                ActionButton(Loc.T("Voice_Group_Show"), "NxSecondaryButtonStyle", () => _ = LoadVoiceGroupAsync(), "VoiceGroupShow")));
            return Group(rows.ToArray());
        }
        var g = _voiceGroup;
        if (!g.InGroup)
        {
            // A pending invite is offered only while not in a group, with accept and decline
            // buttons.
            if (g.PendingInvite is { } pending)
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                actions.Children.Add(ActionButton(Loc.T("Voice_Group_Accept"), "NxPrimaryButtonStyle", () => _ = VoiceGroupActionAsync("accept"), "VoiceGroupAccept"));
                var decline = ActionButton(Loc.T("Voice_Group_Decline"), "NxSecondaryButtonStyle", () => _ = VoiceGroupActionAsync("decline"), "VoiceGroupDecline");
                decline.Margin = new Thickness(8, 0, 0, 0);
                actions.Children.Add(decline);
                rows.Add(Row(Loc.T("Voice_Group"), Loc.F("Voice_Group_InviteFrom", pending.FromName), actions));
            }
        }
        // Without a group, the row offers creating one; in a group, it shows the member count and
        // a leave or dissolve button depending on ownership.
        if (!g.InGroup)
        {
            rows.Add(Row(Loc.T("Voice_Group"), _voiceGroupError ?? Loc.T("Voice_Group_None"),
                ActionButton(Loc.T("Voice_Group_Create"), "NxPrimaryButtonStyle", () => _ = VoiceGroupActionAsync("create"), "VoiceGroupCreate")));
        }
        else
        {
            rows.Add(Row(Loc.T("Voice_Group"), _voiceGroupError ?? Loc.F("Voice_Group_Members", g.Members.Count),
                ActionButton(Loc.T(g.IAmOwner ? "Voice_Group_Dissolve" : "Voice_Group_Leave"), "NxWarningButtonStyle", () => _ = VoiceGroupActionAsync("leave"), "VoiceGroupLeave")));
            // Other members are listed below; only an owner sees kick buttons.
            foreach (var m in g.Members.Where(m => !m.IsMe))
            {
                rows.Add(Row(m.Name, m.IsOwner ? Loc.T("Voice_Group_Owner") : null,
                    g.IAmOwner ? ActionButton(Loc.T("Voice_Group_Kick"), "NxGhostButtonStyle", () => _ = VoiceGroupActionAsync("kick", m.PeerId), "VoiceGroupKick") : null));
            }
        }
        if (g.Candidates.Count == 0) rows.Add(Row(Loc.T("Voice_Group_Invite"), Loc.T("Voice_Group_NoCandidates"), null));
        // At most ten candidates are listed; already invited candidates show their state without
        // an invite button.
        foreach (var c in g.Candidates.Take(10))
        {
            rows.Add(Row(c.Name, Loc.T(c.Invited ? "Voice_Group_Invited" : "Voice_Group_SameSpecies"),
                c.Invited ? null : ActionButton(Loc.T("Voice_Group_InviteAction"), "NxSecondaryButtonStyle", () => _ = VoiceGroupActionAsync("invite", c.PeerId), "VoiceGroupInvite")));
        }
        return Group(rows.ToArray());
    }

    async Task LoadVoiceGroupAsync()
    {
        var (status, error) = await _main.LoadVoiceGroupAsync();
        // The status is replaced even when null, so a failed load returns the block to the Show
        // button with the error.
        _voiceGroup = status;
        _voiceGroupError = error;
        // Re-renders only if the window is still loaded and on the voice tab.
        if (IsLoaded && _tab == "voice") RerenderPage();
    }

    async Task VoiceGroupActionAsync(string action, string? peerId = null)
    {
        var (status, error) = await _main.VoiceGroupActionAsync(action, peerId);
        // A failed action keeps the previous group state and shows the error instead.
        if (status is not null) _voiceGroup = status;
        _voiceGroupError = error;
        if (IsLoaded && _tab == "voice") RerenderPage();
    }

    // ----- Wheel -------------------------------------------------------------

    FrameworkElement BuildWheelPage()
    {
        var page = new StackPanel();
        var issues = HotkeyIssues;
        page.Children.Add(Section("Settings_Section_Wheel", first: true));
        page.Children.Add(Help(Loc.T("Settings_Wheel_Intro"), top: 0, bottom: 10));
        var testButton = ActionButton(Loc.T("Wheel_Preview"), "NxSecondaryButtonStyle", PreviewWheel, "WheelPreview");
        page.Children.Add(Group(
            HotkeyRow(HotkeyAction.PlayerWheel, issues.Where(i => i.Action == HotkeyAction.PlayerWheel).ToList()),
            Row(Loc.T("Wheel_Mode"), Loc.T(_draft.Wheel.Mode == "toggle" ? "Wheel_Mode_ToggleDesc" : "Wheel_Mode_HoldDesc"), WheelModeSegments()),
            Row(Loc.T("Wheel_Size"), null, SliderControl(0.75, 1.4, _draft.Wheel.Scale, 0.05, v => Loc.Percent(v * 100, 0), v => _draft.Wheel.Scale = v)),
            Row(Loc.T("Wheel_Opacity"), null, SliderControl(0.6, 1.0, _draft.Wheel.Opacity, 0.05, v => Loc.Percent(v * 100, 0), v => _draft.Wheel.Opacity = v)),
            Row(Loc.T("Wheel_Preview"), Loc.T("Wheel_Preview_Desc"), testButton)));

        page.Children.Add(Section("Settings_Section_WheelSlots"));
        page.Children.Add(Help(Loc.T("Settings_WheelSlots_Intro"), top: 0, bottom: 10));
        var slotRows = new List<UIElement>();
        // The wheel always has eight slots, matching SlotPositionKeys.
        for (int slot = 0; slot < 8; slot++)
            slotRows.Add(SlotRow(slot));
        page.Children.Add(Group(slotRows.ToArray()));
        var reset = ActionButton(Loc.T("Wheel_ResetSlots"), "NxGhostButtonStyle",
            () => { _draft.Wheel.Slots = ActionWheelCatalog.DefaultPlayerSlots.ToList(); RerenderPage(); }, "WheelResetSlots", new Thickness(0, 10, 0, 0));
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(reset);
        return page;
    }

    FrameworkElement WheelModeSegments()
    {
        var segments = new Border { Background = B("NxInputBackground"), CornerRadius = new CornerRadius(7), Padding = new Thickness(1), BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (mode, key) in new[] { ("hold", "Wheel_Mode_Hold"), ("toggle", "Wheel_Mode_Toggle") })
        {
            var button = new Button { Content = Loc.T(key), Style = S("NxSegmentStyle"), Tag = _draft.Wheel.Mode == mode ? "active" : null };
            AutomationProperties.SetAutomationId(button, "WheelMode_" + mode);
            // Mode only changes the draft and re-renders; there is no live preview for the wheel.
            button.Click += (_, _) => { _draft.Wheel.Mode = mode; RerenderPage(); };
            row.Children.Add(button);
        }
        segments.Child = row;
        return segments;
    }

    UIElement SlotRow(int index)
    {
        // Slots are read by index 0 to 7, so the draft must hold eight entries.
        var current = _draft.Wheel.Slots[index];
        // The empty choice uses an empty id and comes first.
        var options = new List<(string, string)> { (Loc.T("Wheel_Slot_Empty"), "") };
        foreach (var action in ActionWheelCatalog.Player)
        {
            var available = _main.PlayerWheelAvailability(action.Id).Enabled;
            // Actions unavailable right now are offered only when they already occupy this slot,
            // labelled as unavailable.
            if (!available && action.Id != current) continue; // offer the occupant even if it would now be hidden
            options.Add((available ? Loc.T(action.LabelKey) : Loc.F("Wheel_Slot_Unavailable", Loc.T(action.LabelKey)), action.Id));
        }
        // Assignment goes through ActionWheelRules.Assign, which returns the new slot list that
        // replaces the draft's.
        var combo = Select(options, current, v => { _draft.Wheel.Slots = ActionWheelRules.Assign(_draft.Wheel.Slots, index, v); RerenderPage(); }, "WheelSlot_" + index);

        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(combo);
        // Up is disabled on the first slot and down on the last, so Move is only asked to shift
        // within the eight slots.
        controls.Children.Add(MoveButton("\uE70E", Loc.T("Wheel_MoveUp"), index > 0, () => _draft.Wheel.Slots = ActionWheelRules.Move(_draft.Wheel.Slots, index, -1), "WheelUp_" + index));
        controls.Children.Add(MoveButton("\uE70D", Loc.T("Wheel_MoveDown"), index < 7, () => _draft.Wheel.Slots = ActionWheelRules.Move(_draft.Wheel.Slots, index, +1), "WheelDown_" + index));
        return Row(Loc.F("Wheel_Slot", index + 1, Loc.T(SlotPositionKeys[index])), null, controls);
    }

    Button MoveButton(string glyph, string tooltip, bool enabled, Action move, string automationId)
    {
        var button = new Button { Style = S("NxIconButtonStyle"), Content = Glyph(glyph), ToolTip = tooltip, IsEnabled = enabled, Margin = new Thickness(6, 0, 0, 0) };
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, tooltip);
        // Every move re-renders the page so combos and button states follow the new order.
        button.Click += (_, _) => { move(); RerenderPage(); };
        return button;
    }

    /// <summary>Pops the draft's wheel at the cursor without waiting for the hotkey — same 8 slots the overlay
    /// will show, minus whatever is unavailable right now. Disposable: never touches saved settings.</summary>
    void PreviewWheel()
    {
        // Slots are normalised first; unknown actions and actions unavailable now become null
        // segments.
        var segments = ActionWheelRules.Normalize(_draft.Wheel).Slots.Select(id =>
        {
            var action = ActionWheelCatalog.Find(id);
            return action is null || !_main.PlayerWheelAvailability(id).Enabled ? null : new ActionWheelWindow.Segment(id, Loc.T(action.LabelKey), action.Glyph, true, action.Destructive, "");
        }).ToList();
        // The preview always opens in toggle mode with the draft's scale and opacity, and its
        // callback accepts every choice, so nothing runs from the preview.
        new ActionWheelWindow("preview", segments, "toggle", _draft.Wheel.Scale, _draft.Wheel.Opacity, Loc.T("Wheel_Preview"), Loc.T("Wheel_Preview_Running"), 0, _ => true)
            .ShowAtPointer(VisualTreeHelper.GetDpi(this).DpiScaleX);
    }

    // ----- Performance -------------------------------------------------------

    FrameworkElement BuildPerformancePage()
    {
        var page = new StackPanel();
        page.Children.Add(Section("Settings_Section_Performance", first: true));

        // Picking a profile applies its preset values to the draft and re-renders so every control
        // shows them.
        var profile = Select(PerformanceProfiles.Profiles.Select(p => (Loc.T("Settings_Perf_Profile_" + p), p)),
            _draft.PerformanceProfile, p => { _draft.ApplyProfile(p); RerenderPage(); }, "SettingsPerfProfile");
        // Each individual option goes through RerenderPerformance, which tells the draft a value
        // changed before re-rendering.
        var dinoMode = Select(new[] { (Loc.T("Settings_Perf_Dino_3d"), "3d"), (Loc.T("Settings_Perf_Dino_image"), "image") },
            _draft.DinoRenderMode, v => { _draft.DinoRenderMode = v; RerenderPerformance(); }, "SettingsPerfDinoMode");
        var fps = Select(PerformanceProfiles.FpsOptions.Select(f => (Loc.F("Settings_Perf_FpsValue", f), f)),
            _draft.Dino3DFps, v => { _draft.Dino3DFps = v; RerenderPerformance(); }, "SettingsPerfFps");
        var animations = Select(new[] { (Loc.T("Settings_Perf_Anim_full"), "full"), (Loc.T("Settings_Perf_Anim_reduced"), "reduced") },
            _draft.UiAnimations, v => { _draft.UiAnimations = v; RerenderPerformance(); }, "SettingsPerfAnimations");
        // Refresh is stored as a boolean: false for normal, true for economy.
        var refresh = Select(new[] { (Loc.T("Settings_Perf_Refresh_normal"), false), (Loc.T("Settings_Perf_Refresh_economy"), true) },
            _draft.PerformanceMode, v => { _draft.PerformanceMode = v; RerenderPerformance(); }, "SettingsPerfRefresh");

        // Any mode other than "image" counts as 3D and shows the frame-rate row; Group skips the
        // null row otherwise.
        bool is3d = _draft.DinoRenderMode != "image";
        page.Children.Add(Group(
            Row(Loc.T("Settings_Perf_Profile"), Loc.T("Settings_Perf_Profile_Desc"), profile),
            Row(Loc.T("Settings_Perf_DinoMode"), Loc.T("Settings_Perf_DinoMode_Desc"), dinoMode),
            is3d ? Row(Loc.T("Settings_Perf_Fps"), Loc.T("Settings_Perf_Fps_Desc"), fps) : null,
            Row(Loc.T("Settings_Perf_Animations"), Loc.T("Settings_Perf_Animations_Desc"), animations),
            Row(Loc.T("Settings_Perf_Refresh"), Loc.T("Settings_Perf_Refresh_Desc"), refresh)));
        page.Children.Add(Help(Loc.T("Settings_Perf_Note")));

        // Reset applies the "balanced" profile to the draft; it is saved only with the other
        // changes.
        var reset = ActionButton(Loc.T("Settings_Perf_Reset"), "NxSecondaryButtonStyle", () => { _draft.ApplyProfile("balanced"); RerenderPage(); }, "SettingsPerfReset", new Thickness(0, 14, 0, 0));
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(reset);
        return page;
    }

    void RerenderPerformance() { _draft.PerformanceValueChanged(); RerenderPage(); }

    // ----- Account -----------------------------------------------------------

    FrameworkElement BuildAccountPage()
    {
        var page = new StackPanel();
        var serverName = ServerContext.Current?.Server?.Name;
        // A missing or blank server name falls back to the brand name.
        if (string.IsNullOrWhiteSpace(serverName)) serverName = App.Branding.BrandName;

        page.Children.Add(Section("Settings_Section_Account", first: true));
        var displayName = AccountIdentity.Display(App.Settings);
        page.Children.Add(Group(
            Row(Loc.T("Settings_Account_SignedInAs"), null, Value(displayName)),
            Row(Loc.T("Settings_Account_Server"), null, Value(serverName)),
            DiscordAccountRow()));
        page.Children.Add(Section("Settings_Section_Connection"));
        var player = App.PlayerAuth.State;
        var (statusText, tone) = Alvefen.Overlay.Services.PlayerWeb.PlayerAuthPresentation.Status(player);
        // The renew button is primary while not connected and secondary once connected; it
        // re-renders after sign-in if the window is still loaded.
        var renew = ActionButton(Loc.T("Auth_Renew"), player == Alvefen.Overlay.Services.PlayerWeb.PlayerConnectionState.Connected ? "NxSecondaryButtonStyle" : "NxPrimaryButtonStyle",
            async () => { await _main.SignInPlayerAsync(); if (IsLoaded) RerenderPage(); }, "SettingsSignIn");
        // Disabled while a sign-in is running or when the presentation rules offer no sign-in for
        // the state.
        renew.IsEnabled = Alvefen.Overlay.Services.PlayerWeb.PlayerAuthPresentation.OffersSignIn(player) && !App.PlayerAuth.IsSigningIn;
        page.Children.Add(Group(
            Row(Loc.T("Settings_Connection"), Alvefen.Overlay.Services.PlayerWeb.PlayerAuthPresentation.Hint(player), StatusChip(statusText, tone)),
            Row(Loc.T("Settings_Reauthenticate"), Loc.T("Settings_ReauthenticateDesc"), renew)));

        page.Children.Add(Section("Settings_Section_Session"));
        // Logout runs only from the dialog's confirm button, never from the first click.
        var logout = ActionButton(Loc.T("Settings_Logout_Action"), "NxWarningButtonStyle",
            () => ShowConfirm(Loc.T("Settings_Logout_ConfirmTitle"), Loc.T("Settings_Logout_ConfirmMessage"),
                (Loc.T("Common_Cancel"), "NxSecondaryButtonStyle", () => { }),
                (Loc.T("Settings_Logout_Action"), "NxWarningButtonStyle", Logout)), "SettingsLogout");
        page.Children.Add(Group(Row(Loc.T("Settings_Logout"), Loc.T("Settings_Logout_Desc"), logout)));
        return page;
    }

    Grid DiscordAccountRow()
    {
        // The first render of the row starts a background load; the row shows "…" until it
        // completes.
        if (!_discordStatusLoaded && !_discordStatusLoading) _ = LoadDiscordStatusAsync();
        var linked = _discordStatus?.Linked ?? false;
        // Text states: loading, unknown when the call returned nothing, linked with an optional
        // name, or not linked.
        var text = !_discordStatusLoaded ? "…"
            : _discordStatus is null ? Loc.T("Settings_Discord_Unknown")
            : linked ? Loc.T("Settings_Discord_Linked") + (string.IsNullOrWhiteSpace(_discordStatus.DiscordName) ? "" : " · " + _discordStatus.DiscordName)
            : Loc.T("Settings_Discord_NotLinked");
        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(StatusChip(text, linked ? "success" : "neutral"));
        // Link and unlink buttons appear only after a load that returned a status.
        if (_discordStatusLoaded && _discordStatus is not null)
        {
            var button = linked
                ? ActionButton(Loc.T("Settings_Discord_Unlink"), "NxSecondaryButtonStyle",
                    () => ShowConfirm(Loc.T("Settings_Discord_UnlinkTitle"), Loc.T("Settings_Discord_UnlinkMessage"),
                        (Loc.T("Common_Cancel"), "NxSecondaryButtonStyle", () => { }),
                        (Loc.T("Settings_Discord_Unlink"), "NxWarningButtonStyle", () => _ = UnlinkDiscordAsync())),
                    "SettingsDiscordUnlink", new Thickness(8, 0, 0, 0))
                : ActionButton(Loc.T("Settings_Discord_Link"), "NxPrimaryButtonStyle",
                    () => { DiscordLinkWindow.ShowCode(this); _ = LoadDiscordStatusAsync(); },
                    "SettingsDiscordLink", new Thickness(8, 0, 0, 0));
            controls.Children.Add(button);
        }
        return Row(Loc.T("Settings_Discord"), Loc.T("Settings_DiscordDesc"), controls);
    }

    async Task LoadDiscordStatusAsync()
    {
        // Returns without loading when the API is missing or a load is already running.
        if (App.AlvefenApi is null || _discordStatusLoading) return;
        _discordStatusLoading = true;
        try
        {
            // A missing value is kept as null, which the row shows as unknown; the load still
            // counts as completed.
            _discordStatus = (await App.AlvefenApi.GetDiscordLinkAsync(CancellationToken.None)).Value;
            _discordStatusLoaded = true;
        }
        finally
        {
            // The loading flag is cleared even when the call throws; _discordStatusLoaded then
            // stays false, so the next render of the row starts a new load.
            _discordStatusLoading = false;
        }
        // Re-renders only if the window is still loaded.
        if (IsLoaded) RerenderPage();
    }

    async Task UnlinkDiscordAsync()
    {
        if (App.AlvefenApi is null) return;
        await App.AlvefenApi.UnlinkDiscordAsync(CancellationToken.None);
        // Reloads afterwards so the row shows the unlinked state.
        await LoadDiscordStatusAsync();
    }

    async void Logout()
    {
        // A non-dirty settings window closes without asking, so the confirmation must be the gate: flag past the close guard, then end the app.
        _allowClose = true;
        // Sign-out is awaited before the session is cleared, settings are saved and shutdown is
        // requested.
        await App.PlayerAuth.SignOutAsync();
        App.ClearSession();
        App.SaveSettings();
        App.RequestShutdown("settings: logout");
    }

    // ----- About -------------------------------------------------------------

    FrameworkElement BuildAboutPage()
    {
        var page = new StackPanel();
        page.Children.Add(Section("Settings_Section_About", first: true));
        var panel = new Grid { Margin = new Thickness(16, 14, 16, 14) };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        // A logo that cannot be loaded is skipped and the page renders without it.
        try
        {
            panel.Children.Add(new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/alvefen-logo.png")),
                Width = 40, Height = 40, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        catch { /* logo is cosmetic */ }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = Loc.T("Settings_About_Product"), Style = S("NxSectionTitleStyle") });
        text.Children.Add(new TextBlock { Text = Loc.T("Settings_About_Tagline"), Style = S("NxSecondaryStyle"), Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(text, 1);
        panel.Children.Add(text);

        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(ActionButton(Loc.T("Settings_About_Website"), "NxSecondaryButtonStyle", () =>
        {
            // If the browser cannot be opened, a one-button dialog reports the failure.
            if (!SafeBrowserLauncher.TryOpen("https://www.product.example"))
                ShowConfirm(Loc.T("Settings_About_Website"), Loc.T("Settings_About_LinkFailed"), (Loc.T("Common_Close"), "NxSecondaryButtonStyle", () => { }));
        }, "SettingsWebsite"));
        // The support button appears only when a support link is configured.
        if (!string.IsNullOrWhiteSpace(AlvefenProductLinks.Support))
        {
            links.Children.Add(ActionButton(Loc.T("Settings_About_Support"), "NxSecondaryButtonStyle", () =>
            {
                if (!SafeBrowserLauncher.TryOpen(AlvefenProductLinks.Support))
                    ShowConfirm(Loc.T("Settings_About_Support"), Loc.T("Settings_About_LinkFailed"), (Loc.T("Common_Close"), "NxSecondaryButtonStyle", () => { }));
            }, "SettingsSupport"));
        }

        var serverLine = new StackPanel { Orientation = Orientation.Horizontal };
        // Shows the current game server name, or a dash when none is set.
        serverLine.Children.Add(Value(App.ServerContext.Server?.Name ?? "–"));
        serverLine.Children.Add(ActionButton(Loc.T("Settings_About_SwitchServer"), "NxSecondaryButtonStyle", () => _ = SwitchServerAsync(), "SettingsSwitchServer", new Thickness(12, 0, 0, 0)));

        page.Children.Add(Group(
            panel,
            Row(Loc.T("Settings_About_Version"), null, Value(App.Settings.OverlayVersion)),
            Row(Loc.T("Settings_About_GameServer"), Loc.T("Settings_About_GameServer_Desc"), serverLine),
            Row(Loc.T("Settings_About_Server"), null, Value(App.Branding.BrandName)),
            Row(Loc.T("Settings_About_Links"), null, links)));
        page.Children.Add(Help(Loc.T("Settings_About_PoweredBy")));
        return page;
    }

    async Task SwitchServerAsync()
    {
        IReadOnlyList<ServerSummaryDto>? servers;
        // A thrown error and a null result are both reported as a failed lookup.
        try { servers = await App.GetUsableAlternativeServersAsync(CancellationToken.None); }
        catch { servers = null; }
        if (servers is null)
        {
            ShowConfirm(Loc.T("Settings_About_SwitchServer"), Loc.T("Settings_About_SwitchServerFailed"),
                (Loc.T("Common_Close"), "NxSecondaryButtonStyle", () => { }));
            return;
        }
        // An empty list means there is no other usable server to switch to.
        if (servers.Count == 0)
        {
            ShowConfirm(Loc.T("Settings_About_SwitchServer"), Loc.T("Settings_About_NoOtherServer"),
                (Loc.T("Common_Close"), "NxSecondaryButtonStyle", () => { }));
            return;
        }
        // Only a non-empty list reaches the selection window.
        ServerSelectionWindow.ShowSelection(this, servers);
    }

    // ----- Unsaved changes ---------------------------------------------------

    void Save_Click(object sender, RoutedEventArgs e) => SaveDraft();

    void Discard_Click(object sender, RoutedEventArgs e) => DiscardDraft();

    bool SaveDraft()
    {
        // Saving ends hotkey capture first so MainWindow's hotkeys resume.
        if (_capturing is not null) EndCapture(rerender: false);
        // Returns false without writing anything when nothing changed or an issue blocks saving;
        // OnClosing relies on this result.
        if (!IsDirty || HasBlockingIssues) return false;
        var previous = _saved;
        // The previous baseline is passed along with the settings it is applied to.
        _draft.ApplyTo(App.Settings, previous);
        App.SaveSettings();
        foreach (var key in SettingsDraft.WidgetKeys)
        {
            // Only widgets whose visibility or scale changed are applied to MainWindow; scales
            // count as changed when they differ by more than 0.0005, so 1.0 to 1.05 is applied
            // while rounding noise is not.
            var before = previous.Widgets[key];
            var after = _draft.Widgets[key];
            if (before.Visible != after.Visible) _main.SetWidgetVisible(key, after.Visible);
            if (Math.Abs(before.Scale - after.Scale) > 0.0005) _main.ApplyGenericWidgetScale(key, after.Scale);
        }
        _main.PreviewMiniMapVisible(_draft.MiniMapVisible);
        _main.ApplyMiniMapSize(_draft.MiniMapSize);
        _main.ApplyMiniMapRotation(_draft.MiniMapRotateWithHeading);
        // Clearing the background preview lets MainWindow use the saved value again.
        _main.PreviewExpandedBackground(null);
        _main.ApplySettingsFromExternal();
        // A clone becomes the new baseline, so further edits to the draft make the window dirty
        // again.
        _saved = _draft.Clone();
        _flashSaved = true;
        // Stop then Start restarts the flash interval from zero.
        _flashTimer.Stop();
        _flashTimer.Start();
        // With a new language, the page is not re-rendered here; the window relies on
        // Loc.SetLanguage and its LanguageChanged subscription. Otherwise the page re-renders now.
        if (previous.Language != _draft.Language) Loc.SetLanguage(_draft.Language);
        else RerenderPage();
        return true;
    }

    void DiscardDraft()
    {
        if (_capturing is not null) EndCapture(rerender: false);
        // The draft is reset to a clone of the baseline, so no control keeps a reference into the
        // discarded draft after the re-render.
        _draft = _saved.Clone();
        // MainWindow restores panel visibility from the persisted settings, undoing every preview.
        _main.ApplyPersistedPanelVisibility();
        _main.PreviewExpandedBackground(null);
        RerenderPage();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closes without asking when allowed or when nothing is unsaved.
        if (_allowClose || !IsDirty) return;
        // The close is cancelled first; the dialog's buttons then decide whether to close again.
        e.Cancel = true;
        ShowConfirm(Loc.T("Settings_Unsaved_Title"), Loc.T("Settings_Unsaved_Message"),
            (Loc.T("Common_Discard"), "NxSecondaryButtonStyle", () => { _allowClose = true; Close(); }),
            (Loc.T("Common_Cancel"), "NxGhostButtonStyle", () => { }),
            (Loc.T("Common_Save"), "NxPrimaryButtonStyle", () =>
            {
                // Save closes only when the save actually went through, so a blocked save keeps
                // the window open.
                if (!HasBlockingIssues && SaveDraft())
                {
                    _allowClose = true;
                    Close();
                }
            }));
    }

    void OnClosed(object? sender, EventArgs e)
    {
        // Removes every subscription made in the constructor; the voice subscription is removed by
        // its own Closed handler.
        Loc.LanguageChanged -= OnLanguageChanged;
        OverlayFeatureRegistry.Current.Changed -= OnFeaturesChanged;
        _main.StatusHudLayoutChanged -= OnStatusHudLayoutChanged;
        _main.WydalanieHotkeysAvailabilityChanged -= OnWydalanieHotkeysAvailabilityChanged;
        App.PlayerAuth.StateChanged -= OnPlayerWebsiteChanged;
        App.UpdateService.Client.Changed -= OnUpdateStateChanged;
        _flashTimer.Stop();
        // Hotkeys suspended for an unfinished capture are resumed.
        if (_capturing is not null) _main.SetHotkeysSuspended(false);
        // Previews are reverted to the persisted state, which also drops unsaved edits when
        // closing through Discard.
        _main.ApplyPersistedPanelVisibility();
        _main.PreviewExpandedBackground(null);
        StoreWindowBounds();
    }

    /// <summary>
    /// Invoke runs the full re-render synchronously on the window's dispatcher.
    /// </summary>
    void OnLanguageChanged() => Dispatcher.Invoke(RenderAll);

    void OnUpdateStateChanged()
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Only the general tab shows update status, and only a loaded window is re-rendered.
            if (IsLoaded && _tab == "general") RerenderPage();
        });
    }

    void OnPlayerWebsiteChanged()
    {
        Dispatcher.Invoke(() =>
        {
            // Only the account tab shows the player connection.
            if (_tab == "account") RerenderPage();
        });
    }

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // An open dialog takes all keys: Escape closes only the dialog and other keys pass through
        // unhandled.
        if (DialogLayer.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape)
            {
                HideDialog();
                e.Handled = true;
            }
            return;
        }
        // Hotkey capture comes before push-to-talk capture and before the window shortcuts.
        if (_capturing is not null)
        {
            HandleCaptureKey(e);
            return;
        }
        if (HandlePttCaptureKey(e)) return;
        // Escape closes the window, which still goes through the unsaved-changes prompt.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        // Ctrl+S saves when possible; with nothing to save or blocking issues, SaveDraft returns
        // false and nothing happens.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            SaveDraft();
        }
    }

    void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is still down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void LoadWindowBounds()
    {
        var area = SystemParameters.WorkArea;
        var settings = App.Settings;
        // Minimum sizes shrink on small work areas, so the window still fits with 8 pixels to
        // spare on each side.
        MinWidth = Math.Min(MinWidth, area.Width - 16);
        MinHeight = Math.Min(MinHeight, area.Height - 16);
        // Stored sizes of 0 or less fall back to 960 by 700; the result is clamped between the
        // minimum and the work area less 32 pixels, for example to 1888 wide on a 1920-wide work
        // area.
        Width = Math.Clamp(settings.SettingsWindowWidth > 0 ? settings.SettingsWindowWidth : 960, MinWidth, Math.Max(MinWidth, area.Width - 32));
        Height = Math.Clamp(settings.SettingsWindowHeight > 0 ? settings.SettingsWindowHeight : 700, MinHeight, Math.Max(MinHeight, area.Height - 32));
        var left = settings.SettingsWindowLeft;
        var top = settings.SettingsWindowTop;
        // A stored position is used only when the full window width lies inside the virtual screen
        // and at least the top 40 pixels are on it; negative stored values such as -1 are
        // rejected.
        var onScreen = left > -1 && top > -1
            && left >= SystemParameters.VirtualScreenLeft && top >= SystemParameters.VirtualScreenTop
            && left + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && top + 40 <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
        // Otherwise the startup location set elsewhere for the window is kept.
        if (!onScreen) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
    }

    void StoreWindowBounds()
    {
        // Bounds are stored only in the normal window state with finite coordinates, so maximised
        // or minimised sizes are not saved.
        if (WindowState != WindowState.Normal || !double.IsFinite(Left) || !double.IsFinite(Top)) return;
        App.Settings.SettingsWindowLeft = Math.Round(Left);
        App.Settings.SettingsWindowTop = Math.Round(Top);
        App.Settings.SettingsWindowWidth = Math.Round(ActualWidth);
        App.Settings.SettingsWindowHeight = Math.Round(ActualHeight);
        // Window bounds are saved right away, independently of the draft and of SaveDraft.
        App.SaveSettings();
    }

    // ----- Dialog and layout helpers -----------------------------------------

    void ShowConfirm(string title, string message, params (string Label, string Style, Action Action)[] buttons)
    {
        // The dialog is an overlay inside this window, not a separate modal window; while it is
        // visible, OnPreviewKeyDown and OnPreviewMouseDown hold back capture and shortcuts.
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, Style = S("NxSectionTitleStyle"), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = message, Style = S("NxBodyStyle"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 18) });
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (int index = 0; index < buttons.Length; index++)
        {
            var (label, style, action) = buttons[index];
            var button = new Button { Content = label, Style = S(style), MinWidth = 96, Margin = new Thickness(index != 0 ? 8 : 0, 0, 0, 0) };
            // Buttons get index-based automation ids in the order given, starting at 0.
            AutomationProperties.SetAutomationId(button, "DialogButton_" + index);
            // The dialog hides before the action runs, so an action may close the window or open
            // another dialog.
            button.Click += (_, _) => { HideDialog(); action(); };
            buttonRow.Children.Add(button);
        }
        content.Children.Add(buttonRow);
        DialogCard.Child = content;
        DialogLayer.Visibility = Visibility.Visible;
    }

    void HideDialog()
    {
        DialogLayer.Visibility = Visibility.Collapsed;
        DialogCard.Child = null;
    }

    /// <summary>
    /// FindResource throws when the key is missing, so every style and brush key used here must
    /// exist in the window's resources.
    /// </summary>
    Style S(string key) => (Style)FindResource(key);

    TextBlock Glyph(string glyph) => new() { Text = glyph, FontFamily = (FontFamily)FindResource("NxIconFont"), FontSize = 13 };

    Brush B(string key) => (Brush)FindResource(key);

    TextBlock Section(string key, bool first = false) =>
        new() { Text = Loc.T(key).ToUpper(Loc.Culture), Style = S("NxCaptionStyle"), Margin = new Thickness(2, first ? 0 : 26, 0, 8) };

    TextBlock Help(string text, double top = 8, double bottom = 0) =>
        new() { Text = text, Style = S("NxHelpStyle"), Margin = new Thickness(2, top, 0, bottom) };

    Border Group(params UIElement?[] rows)
    {
        var stack = new StackPanel();
        bool first = true;
        foreach (var row in rows)
        {
            // Null rows are skipped, which lets callers pass optional rows inline; dividers go
            // only between rows actually added.
            if (row is null) continue;
            if (!first)
                stack.Children.Add(new Border { Height = 1, Background = B("NxDivider"), Margin = new Thickness(16, 0, 16, 0) });
            first = false;
            stack.Children.Add(row);
        }
        return new Border
        {
            Background = B("NxSurfaceRaised"), BorderBrush = B("NxBorderSubtle"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Child = stack,
        };
    }

    Grid Row(string title, string? description, FrameworkElement? control)
    {
        var grid = new Grid { Margin = new Thickness(16, 11, 16, 11), MinHeight = 34 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
        text.Children.Add(new TextBlock { Text = title, Style = S("NxValueStyle"), TextWrapping = TextWrapping.Wrap });
        // Blank descriptions are left out, so rows without one are a single line.
        if (!string.IsNullOrWhiteSpace(description))
            text.Children.Add(new TextBlock { Text = description, Style = S("NxSecondaryStyle"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        grid.Children.Add(text);
        if (control is not null)
        {
            // The optional control sits in the auto-width right column, vertically centred.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    Grid DetailRow(string label, FrameworkElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        // Detail labels use a fixed 170-pixel column, so controls line up across detail rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, Style = S("NxBodyStyle"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0) });
        control.HorizontalAlignment = HorizontalAlignment.Left;
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    CheckBox Switch(bool value, Action<bool> set, string automationName, string? automationId = null)
    {
        var box = new CheckBox { Style = S("NxSwitchStyle"), IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(box, automationName);
        if (automationId is not null) AutomationProperties.SetAutomationId(box, automationId);
        // The setter runs on every check and uncheck; callers decide whether to call Changed or
        // re-render.
        box.Checked += (_, _) => set(true);
        box.Unchecked += (_, _) => set(false);
        return box;
    }

    ComboBox Select<T>(IEnumerable<(string Label, T Value)> items, T selected, Action<T> set, string automationId)
    {
        // Combos are a fixed 210 pixels wide.
        var combo = new ComboBox { Width = 210 };
        AutomationProperties.SetAutomationId(combo, automationId);
        foreach (var (label, value) in items)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            combo.Items.Add(item);
            // The selection is set while items are added, before the handler is attached, so the
            // initial selection does not call the setter; with no matching value, nothing is
            // selected.
            if (EqualityComparer<T>.Default.Equals(value, selected)) combo.SelectedItem = item;
        }
        combo.SelectionChanged += (_, _) =>
        {
            // The pattern match ignores selections whose tag is not of type T.
            if (combo.SelectedItem is ComboBoxItem { Tag: T value }) set(value);
        };
        return combo;
    }

    FrameworkElement SliderControl(double min, double max, double value, double step, Func<double, string> format, Action<double> set, double width = 210)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The value label has a fixed width, so the slider does not shift as the formatted text
        // changes length.
        var label = new TextBlock { Text = format(value), Style = S("NxValueStyle"), Width = 58, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Snapping keeps values on steps counted from the minimum; with 0.55 to 1.0 in steps of
        // 0.01, a drag to 0.734 lands on 0.73.
        var slider = new Slider
        {
            Minimum = min, Maximum = max, Value = value, Width = width,
            SmallChange = step, LargeChange = step * 5, TickFrequency = step, IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler is attached after Value is set, so building the slider does not mark the
        // draft dirty; each change updates the label, writes the draft and then calls Changed.
        slider.ValueChanged += (_, e) =>
        {
            label.Text = format(e.NewValue);
            set(e.NewValue);
            Changed();
        };
        panel.Children.Add(slider);
        panel.Children.Add(label);
        return panel;
    }

    Button ActionButton(string label, string style, Action action, string automationId, Thickness? margin = null)
    {
        var button = new Button { Content = label, Style = S(style), Margin = margin ?? new Thickness(0) };
        AutomationProperties.SetAutomationId(button, automationId);
        // Async actions passed here start on click and are not awaited by the button.
        button.Click += (_, _) => action();
        return button;
    }

    TextBlock Value(string text) =>
        new() { Text = text, Style = S("NxValueStyle"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320 };

    /// <summary>
    /// Any kind other than success or warning renders as the neutral chip.
    /// </summary>
    Border StatusChip(string text, string kind) => kind switch
    {
        "success" => Chip(text, "NxSuccess", "NxSuccess", "NxSuccessSoft"),
        "warning" => Chip(text, "NxWarning", "NxWarning", "NxWarningSoft"),
        _ => Chip(text, "NxTextMuted", "NxBorderStrong", null),
    };

    Border Chip(string text, string foreground, string border, string? background, Thickness? margin = null)
    {
        var chip = new Border { Style = S("NxBadgeStyle"), BorderBrush = B(border) };
        // A null background gives a transparent chip, as used for the fixed-key and neutral status
        // chips.
        chip.Background = background is null ? Brushes.Transparent : B(background);
        chip.Margin = margin ?? new Thickness(0);
        chip.Child = new TextBlock { Text = text, Foreground = B(foreground), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        return chip;
    }
}
