using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>A modal message with one close button, the one-answer sibling of <see cref="ConfirmDialogWindow"/>.</summary>
public partial class NoticeDialogWindow : Window
{
    private NoticeDialogWindow(string title, string message)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        CloseButton.Content = Loc.T("Common_Close");
    }

    public static void ShowMessage(Window? owner, string title, string message)
    {
        var dialog = new NoticeDialogWindow(title, message);
        if (owner is { IsLoaded: true })
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
