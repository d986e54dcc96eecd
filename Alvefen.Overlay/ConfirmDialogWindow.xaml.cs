/*
 * Shows a modal confirm dialog and turns the user's choice into a bool. Ask fills in localized
 * Yes/No labels when none are given, and it returns true only when the confirm button has set
 * DialogResult to true. Cancel, the window closing, or any other way out returns false. Without an
 * owner, the dialog is centred on the screen.
 */
using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class ConfirmDialogWindow : Window
{
    private ConfirmDialogWindow(string title, string message, string confirmText, string cancelText)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        CancelButton.Content = cancelText;
    }

    public static bool Ask(Window? owner, string title, string message, string? confirmText = null, string? cancelText = null)
    {
        var dialog = new ConfirmDialogWindow(title, message, confirmText ?? Loc.T("Ov_Common_Yes"), cancelText ?? Loc.T("Ov_Common_No"));
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held down, so this check avoids the
        // exception it throws otherwise.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
