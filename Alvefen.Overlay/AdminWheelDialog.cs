using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// Admin wheel settings, opened from <see cref="AdminHotkeyDialog"/>: the wheel's trigger key
/// (App.Settings.AdminWheelHotkey, applied through MainWindow so the hotkeys re-register), its
/// opening mode and the two rings (player actions, general actions) of App.Settings.AdminWheel.
/// Every change is saved at once.
/// </summary>
internal sealed class AdminWheelDialog : Window
{
    private readonly MainWindow _main;
    private readonly Window _owner;
    private readonly StackPanel _body = new();
    private readonly TextBlock _message = new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly Brush _muted = new SolidColorBrush(Color.FromRgb(138, 155, 168));
    private AdminWheelProfile _profile;
    private bool _capturing;

    private AdminWheelDialog(Window owner, MainWindow main)
    {
        _owner = owner;
        _main = main;
        _profile = ActionWheelRules.Normalize(App.Settings.AdminWheel);
        Owner = owner;
        Title = Loc.T("Hotkey_AdminWheel");
        Width = 600;
        SizeToContent = SizeToContent.Height;

        AdminDialogChrome.Apply(this, owner, Loc.T("Hotkey_AdminWheel"), _body);
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += OnPreviewMouseDown;
        Closed += (_, _) =>
        {
            if (_capturing)
                _main.SetHotkeysSuspended(false);
        };
        Render();
    }

    public static void Open(Window adminWindow, MainWindow main)
    {
        var existing = adminWindow.OwnedWindows.OfType<AdminWheelDialog>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        new AdminWheelDialog(adminWindow, main).Show();
    }

    private Style? S(string key) => _owner.TryFindResource(key) as Style;

    private void Render(string? message = null, bool error = false)
    {
        _body.Children.Clear();

        // Trigger key
        var hotkey = App.Settings.AdminWheelHotkey;
        _body.Children.Add(new TextBlock
        {
            Text = $"{Loc.T("Hotkey_AdminWheel")}: " + (_capturing
                ? Loc.T("Hotkey_Capture")
                : string.IsNullOrEmpty(hotkey) ? "—" : AdminHotkeyDialog.Display(hotkey)),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        });
        if (_capturing)
            _body.Children.Add(Hint(Loc.T("Hotkey_CaptureHint")));
        var keyButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        keyButtons.Children.Add(ActionButton(AdminText.AdminHotkeyCapture, "AdminSecondaryButtonStyle", StartCapture, "AdminWheelCapture", !_capturing));
        keyButtons.Children.Add(ActionButton(Loc.T("Hotkey_Clear"), "AdminGhostButtonStyle", () => ApplyHotkey(""),
            "AdminWheelClear", !_capturing && !string.IsNullOrEmpty(hotkey)));
        _body.Children.Add(keyButtons);
        _message.Text = message ?? "";
        _message.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        _message.Foreground = new SolidColorBrush(error ? Color.FromRgb(255, 107, 107) : Color.FromRgb(99, 255, 160));
        _body.Children.Add(_message);

        // Opening mode
        _body.Children.Add(Heading(Loc.T("Wheel_Mode")));
        var modes = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (mode, key) in new[] { (ActionWheelRules.ModeHold, "Wheel_Mode_Hold"), (ActionWheelRules.ModeToggle, "Wheel_Mode_Toggle") })
        {
            var chosen = _profile.Mode == mode;
            modes.Children.Add(ActionButton(Loc.T(key), chosen ? "AdminPrimaryButtonStyle" : "AdminSecondaryButtonStyle",
                () => Change(p => p.Mode = mode), "AdminWheelMode_" + mode, true));
        }
        _body.Children.Add(modes);
        _body.Children.Add(Hint(Loc.T(_profile.Mode == ActionWheelRules.ModeToggle ? "Wheel_Mode_ToggleDesc" : "Wheel_Mode_HoldDesc")));

        // The two rings
        var rings = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        rings.ColumnDefinitions.Add(new ColumnDefinition());
        rings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        rings.ColumnDefinitions.Add(new ColumnDefinition());
        var player = Ring(Loc.T("Wheel_Admin_PlayerTitle"), _profile.PlayerSlots, ActionWheelCatalog.AdminPlayer,
            (p, slots) => p.PlayerSlots = slots, "Player");
        var general = Ring(Loc.T("Wheel_Admin_Title"), _profile.GeneralSlots, ActionWheelCatalog.AdminGeneral,
            (p, slots) => p.GeneralSlots = slots, "General");
        Grid.SetColumn(general, 2);
        rings.Children.Add(player);
        rings.Children.Add(general);
        _body.Children.Add(rings);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(ActionButton(Loc.T("Wheel_ResetSlots"), "AdminSecondaryButtonStyle", () => Change(p =>
        {
            p.PlayerSlots = ActionWheelCatalog.DefaultAdminPlayerSlots.ToList();
            p.GeneralSlots = ActionWheelCatalog.DefaultAdminGeneralSlots.ToList();
        }), "AdminWheelResetSlots", !_capturing));
        var close = ActionButton(AdminText.Close, "AdminGhostButtonStyle", Close, "AdminWheelClose", true);
        close.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(close);
        _body.Children.Add(buttons);
    }

    private FrameworkElement Ring(string title, IReadOnlyList<string> slots, IReadOnlyList<WheelAction> actions,
        Action<AdminWheelProfile, List<string>> set, string id)
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(title));
        for (var i = 0; i < slots.Count && i < SettingsWindow.SlotPositionKeys.Length; i++)
        {
            var index = i;
            panel.Children.Add(new TextBlock
            {
                Text = Loc.F("Wheel_Slot", index + 1, Loc.T(SettingsWindow.SlotPositionKeys[index])),
                FontSize = 11,
                Foreground = _muted,
                Margin = new Thickness(0, 4, 0, 2)
            });
            var options = new List<AdminOption> { new("", Loc.T("Wheel_Slot_Empty")) };
            options.AddRange(actions.Select(a => new AdminOption(a.Id, Loc.T(a.LabelKey))));
            var select = new AdminSelect(options, slots[index]) { IsEnabled = !_capturing };
            AutomationProperties.SetAutomationId(select, $"AdminWheel{id}Slot_{index}");
            select.SelectionChanged += (_, _) =>
            {
                var value = select.SelectedValueKey ?? "";
                if (value == slots[index]) return;
                Change(p => set(p, ActionWheelRules.Assign(slots, index, value)));
            };
            panel.Children.Add(select);
        }
        return panel;
    }

    private void Change(Action<AdminWheelProfile> change)
    {
        var next = _profile.Clone();
        change(next);
        _profile = ActionWheelRules.Normalize(next);
        App.Settings.AdminWheel = _profile.Clone();
        App.SaveSettings();
        Render();
    }

    private TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 6)
    };

    private TextBlock Hint(string text) => new()
    {
        Text = text,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Foreground = _muted,
        Margin = new Thickness(0, 6, 0, 0)
    };

    private Button ActionButton(string text, string style, Action click, string automationId, bool enabled)
    {
        var button = new Button
        {
            Content = text,
            Style = S(style) ?? S("AdminSecondaryButtonStyle"),
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = enabled
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => click();
        return button;
    }

    private void StartCapture()
    {
        _capturing = true;
        _main.SetHotkeysSuspended(true);
        Render();
        Activate();
        Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturing) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            _capturing = false;
            _main.SetHotkeysSuspended(false);
            Render();
            return;
        }
        var result = HotkeyRules.FromKeyEvent(key, Keyboard.Modifiers);
        if (result.ModifiersOnly) return;
        Accept(result);
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_capturing) return;
        var result = HotkeyRules.FromMouseButton(e.ChangedButton, Keyboard.Modifiers);
        if (result.ModifiersOnly) return;
        e.Handled = true;
        Accept(result);
    }

    private void Accept(HotkeyCaptureResult result)
    {
        _capturing = false;
        if (result.ErrorKey != null || result.Chord == null)
        {
            _main.SetHotkeysSuspended(false);
            Render(Loc.F(result.ErrorKey ?? "Hotkey_Error_Unsupported",
                result.Chord == null ? "" : AdminHotkeyDialog.Display(result.Chord.Canonical)), true);
            return;
        }
        ApplyHotkey(result.Chord.Canonical);
    }

    private void ApplyHotkey(string chord)
    {
        var rows = HotkeyRules.Shown(HotkeyProfiles.Bindings(App.Settings), _main.WydalanieHotkeysAvailable);
        var issue = HotkeyRules.ValidateAdminWheel(chord, rows, App.Settings.AdminHotkey,
            App.Settings.PushToTalkKey, App.Settings.GroupPushToTalkKey);
        if (issue != null)
        {
            _main.SetHotkeysSuspended(false);
            var argument = issue.Argument == null ? ""
                : issue.Argument.StartsWith("Hotkey_", StringComparison.Ordinal)
                    ? Loc.T(issue.Argument) : AdminHotkeyDialog.Display(issue.Argument);
            Render(Loc.F(issue.MessageKey, argument), true);
            return;
        }
        _main.ApplyAdminWheelHotkey(chord);
        Render(chord.Length == 0 ? null : Loc.T("Hotkey_AdminWheel") + ": " + AdminHotkeyDialog.Display(chord));
    }
}
