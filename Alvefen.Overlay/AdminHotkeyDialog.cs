/*
 * Runs a non-modal dialog, one per admin window, that changes the admin hotkey by capturing the
 * next input. Capture sets _capturing and suspends the main window's hotkeys. The next
 * non-modifier key or mouse press is turned into a chord by HotkeyRules, checked against the other
 * configured bindings, and applied through MainWindow.ApplyAdminHotkey. Render redraws every label
 * and the button states from App.Settings, the main window's effective hotkey and _capturing, and
 * it is called after each state change.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

internal sealed class AdminHotkeyDialog : Window
{
    private readonly MainWindow _main;
    private readonly Window _owner;
    private readonly TextBlock _current = new()
    {
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 243))
    };
    private readonly TextBlock _active = new()
    {
        FontSize = 11.5,
        Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 168)),
        Margin = new Thickness(0, 4, 0, 0)
    };
    private readonly TextBlock _message = new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0)
    };
    private readonly Button _capture = new();
    private readonly Button _reset = new();
    /// <summary>
    /// True from StartCapture until the first accepted, rejected or cancelled input. It gates both
    /// preview handlers and decides whether closing must lift the hotkey suspension.
    /// </summary>
    private bool _capturing;

    private AdminHotkeyDialog(Window owner, MainWindow main)
    {
        _owner = owner;
        _main = main;
        Owner = owner;
        Title = AdminText.AdminHotkeyTitle;
        Width = 560;
        SizeToContent = SizeToContent.Height;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = AdminText.AdminHotkeyIntro,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
            Foreground = _active.Foreground
        });
        panel.Children.Add(_current);
        panel.Children.Add(_active);
        panel.Children.Add(_message);
        panel.Children.Add(new TextBlock
        {
            Text = AdminText.AdminHotkeyHint,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = _active.Foreground
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        _capture.Content = AdminText.AdminHotkeyCapture;
        // Falls back to the secondary style if the primary is missing. If neither exists, S
        // returns null and the button keeps its default look.
        _capture.Style = S("AdminPrimaryButtonStyle") ?? S("AdminSecondaryButtonStyle");
        _capture.Click += (_, _) => StartCapture();

        _reset.Content = AdminText.AdminHotkeyReset;
        _reset.Style = S("AdminSecondaryButtonStyle");
        _reset.Margin = new Thickness(8, 0, 0, 0);
        // Reset runs through the same validation as a captured chord, including the F8 exception
        // in Apply.
        _reset.Click += (_, _) => Apply("F8");

        var close = new Button();
        close.Content = AdminText.Close;
        close.Style = S("AdminGhostButtonStyle") ?? S("AdminSecondaryButtonStyle");
        close.Margin = new Thickness(8, 0, 0, 0);
        close.Click += (_, _) => Close();

        var wheel = new Button();
        wheel.Content = Loc.T("Wheel_Admin_SettingsOpen");
        wheel.Style = S("AdminSecondaryButtonStyle");
        wheel.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetAutomationId(wheel, "AdminWheelSettings");
        // The wheel dialog is opened with the admin window as its owner, not this dialog.
        wheel.Click += (_, _) => AdminWheelDialog.Open(_owner, _main);

        buttons.Children.Add(wheel);
        buttons.Children.Add(_capture);
        buttons.Children.Add(_reset);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        AdminDialogChrome.Apply(this, owner, AdminText.AdminHotkeyTitle, panel);
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += OnPreviewMouseDown;
        // Without this, closing in the middle of a capture would leave the main window's hotkeys
        // suspended.
        Closed += (_, _) =>
        {
            if (_capturing)
                _main.SetHotkeysSuspended(false);
        };
        Render();
    }

    public static void Open(Window adminWindow, MainWindow main)
    {
        // Brings an open dialog owned by this admin window to the front instead of opening a
        // second one.
        var existing = adminWindow.OwnedWindows.OfType<AdminHotkeyDialog>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        new AdminHotkeyDialog(adminWindow, main).Show();
    }

    /// <summary>
    /// Parts of a parsed chord are joined with " + ". Each part is localised when HotkeyRules has a
    /// display key for it and shown raw otherwise. Unparsable input is returned as it is, with null
    /// becoming empty.
    /// </summary>
    public static string Display(string value)
    {
        var chord = HotkeyChord.Parse(value);
        return chord == null
            ? value ?? ""
            : string.Join(" + ", chord.Parts().Select(part =>
            {
                var key = HotkeyRules.DisplayKey(part);
                return key == null ? part : Loc.T(key);
            }));
    }

    private Style? S(string key) => _owner.TryFindResource(key) as Style;

    private void Render(string? message = null, bool error = false)
    {
        // admin is the configured hotkey as HotkeyRules resolves it; runtime is what the main
        // window actually uses. The Active line appears only when the two differ outside capture,
        // and NONE is shown as a dash.
        var admin = HotkeyRules.EffectiveAdmin(App.Settings.AdminHotkey);
        _current.Text = $"{AdminText.AdminHotkeyCurrent}: "
            + (_capturing ? AdminText.AdminHotkeyCapturing : Display(admin));
        var runtime = _main.AdminHotkeyEffective;
        _active.Text = $"{AdminText.AdminHotkeyActive}: " + (runtime == "NONE" ? "—" : Display(runtime));
        _active.Visibility = !_capturing && !string.Equals(runtime, admin, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _message.Text = message ?? "";
        _message.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        _message.Foreground = new SolidColorBrush(error
            ? Color.FromRgb(255, 107, 107)
            : Color.FromRgb(99, 255, 160));
        _capture.IsEnabled = !_capturing;
        _reset.IsEnabled = !_capturing && admin != "F8";
    }

    private void StartCapture()
    {
        _capturing = true;
        // The main window's hotkeys stay suspended for the whole capture; CancelCapture, a
        // rejected capture, a conflict or closing the window undo this.
        _main.SetHotkeysSuspended(true);
        Render();
        // Activate and Focus move keyboard input to this window so the preview handlers receive
        // the next key.
        Activate();
        Focus();
    }

    private void CancelCapture(string? message = null, bool error = false)
    {
        if (!_capturing) return;
        _capturing = false;
        _main.SetHotkeysSuspended(false);
        Render(message, error);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Outside capture, only Enter is handled, and it closes the dialog; other keys pass
        // through normally.
        if (!_capturing)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Close();
            }
            return;
        }
        e.Handled = true;
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // A bare Enter cancels capture without a message, so Enter can only be captured together
        // with a modifier.
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            CancelCapture();
            return;
        }
        var result = HotkeyRules.FromKeyEvent(key, modifiers);
        // A modifiers-only press keeps capture waiting for the main key. The event is already
        // marked handled, so the modifiers trigger nothing else.
        if (result.ModifiersOnly) return;
        Accept(result);
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_capturing) return;
        var result = HotkeyRules.FromMouseButton(e.ChangedButton, Keyboard.Modifiers);
        // Unlike keys, a modifiers-only mouse result leaves the event unhandled, so the click
        // still reaches its target.
        if (result.ModifiersOnly) return;
        e.Handled = true;
        Accept(result);
    }

    private void Accept(HotkeyCaptureResult result)
    {
        // A rejected capture ends capture and shows an error. The chord's display text, if any,
        // fills the placeholder, and Hotkey_Error_Unsupported is used when no error key is given.
        if (result.ErrorKey != null || result.Chord == null)
        {
            _capturing = false;
            _main.SetHotkeysSuspended(false);
            Render(Loc.F(result.ErrorKey ?? "Hotkey_Error_Unsupported",
                result.Chord == null ? "" : Display(result.Chord.Canonical)), true);
            return;
        }
        _capturing = false;
        // Suspension is lifted here only indirectly: Apply lifts it on a conflict, and otherwise
        // the chord goes to ApplyAdminHotkey.
        Apply(result.Chord.Canonical);
    }

    private void Apply(string chord)
    {
        // Conflicts are checked against the current profile's shown bindings, push-to-talk, the
        // wheel hotkey and group push-to-talk.
        var rows = HotkeyRules.Shown(HotkeyProfiles.Bindings(App.Settings), _main.WydalanieHotkeysAvailable);
        var issue = HotkeyRules.ValidateAdmin(chord, rows, App.Settings.PushToTalkKey,
            App.Settings.AdminWheelHotkey, App.Settings.GroupPushToTalkKey);
        // F8 is allowed even when it collides with an ordinary binding; only a clash with a tab or
        // Wydalanie action rejects it.
        if (chord == "F8" && issue != null
            && !HotkeyRules.IsTab(issue.Action) && !HotkeyRules.IsWydalanie(issue.Action))
            issue = null;
        if (issue != null)
        {
            _main.SetHotkeysSuspended(false);
            // Arguments starting with Hotkey_ are localisation keys; anything else is treated as a
            // chord and shown through Display.
            var argument = issue.Argument == null ? ""
                : issue.Argument.StartsWith("Hotkey_", StringComparison.Ordinal)
                    ? Loc.T(issue.Argument) : Display(issue.Argument);
            Render(Loc.F(issue.MessageKey, argument), true);
            return;
        }

        // The returned runtime hotkey may differ from the chosen one. In that case the fallback
        // message names both, and it is shown in the error color.
        var runtime = _main.ApplyAdminHotkey(chord);
        var chosen = HotkeyRules.EffectiveAdmin(chord);
        Render(string.Equals(runtime, chosen, StringComparison.OrdinalIgnoreCase)
            ? string.Format(AdminText.AdminHotkeySaved, Display(chosen))
            : string.Format(AdminText.AdminHotkeyFallback, Display(chosen), runtime == "NONE" ? "—" : Display(runtime)),
            !string.Equals(runtime, chosen, StringComparison.OrdinalIgnoreCase));
        // Keeps the admin panel's hotkey label in step when the owner is the admin panel.
        if (_owner is AdminPanelWindow owner) owner.RefreshAdminHotkeyLabel();
    }
}
