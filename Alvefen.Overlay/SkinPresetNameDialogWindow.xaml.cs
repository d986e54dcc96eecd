using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// Themed single-field dialog for naming a skin preset (per-resource Capture).
/// Same chrome + behaviour contract as <see cref="RenameProfileDialogWindow"/>:
/// Enter commits, Esc cancels, drag-by-header.
/// </summary>
public partial class SkinPresetNameDialogWindow : Window
{
    private SkinPresetNameDialogWindow(string defaultName)
    {
        InitializeComponent();
        NameBox.Text = defaultName;

        // Focus the textbox once the window is shown so the user can type
        // immediately; Esc/Enter wiring keeps parity with Windows dialog habits.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>
    /// Modal entry point. Returns the trimmed name when the user commits,
    /// else <c>null</c> on cancel.
    /// </summary>
    public static string? Ask(Window? owner, string defaultName = "")
    {
        var dlg = new SkinPresetNameDialogWindow(defaultName)
        {
            Owner = owner
        };

        // ShowDialog returns a nullable bool, so closing the window any other way than Save also
        // yields null. Save_Click refuses whitespace-only text, so a committed name is never empty
        // after Trim.
        return dlg.ShowDialog() == true
            ? dlg.NameBox.Text.Trim()
            : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the dialog open: DialogResult stays unset and only the error line is
        // shown.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrorText.Text = Loc.T("Ov_SkinPreset_NameRequired");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through Save_Click so the blank-name check applies to the keyboard path too.
        if (e.Key == Key.Enter) Save_Click(sender, e);
        if (e.Key == Key.Escape) Cancel_Click(sender, e);
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
