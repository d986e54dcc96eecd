using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// Asked before opening a Discord ticket for a player who already has one open: show the open
/// ticket, open another one anyway, or cancel.
/// </summary>
internal sealed class ExistingDiscordTicketDialog : Window
{
    public enum Choice { Cancel, OpenExisting, CreateAnother }

    private Choice _choice = Choice.Cancel;

    private ExistingDiscordTicketDialog(Window owner, OverlayAdminDiscordOpenTicketDto existing)
    {
        Owner = owner;
        Title = Loc.T("AdminDiscordCreate_Section");
        Width = 460;
        SizeToContent = SizeToContent.Height;

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = Loc.F("AdminDiscordCreate_ExistingText", existing.Number, existing.Subject),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(ChoiceButton(Loc.T("AdminTeam_Cancel"), "AdminGhostButtonStyle", Choice.Cancel, "ExistingTicketCancel"));
        buttons.Children.Add(ChoiceButton(Loc.T("AdminDiscordCreate_CreateAnother"), "AdminSecondaryButtonStyle", Choice.CreateAnother, "ExistingTicketCreateAnother"));
        buttons.Children.Add(ChoiceButton(Loc.F("AdminDiscordCreate_ShowOpen", existing.Number), "AdminPrimaryButtonStyle", Choice.OpenExisting, "ExistingTicketOpen"));
        panel.Children.Add(buttons);

        AdminDialogChrome.Apply(this, owner, Loc.T("AdminDiscordCreate_Section"), panel);
    }

    public static Choice Ask(Window owner, OverlayAdminDiscordOpenTicketDto existing)
    {
        var dialog = new ExistingDiscordTicketDialog(owner, existing);
        dialog.ShowDialog();
        return dialog._choice;
    }

    private Button ChoiceButton(string text, string style, Choice choice, string automationId)
    {
        var button = new Button
        {
            Content = text,
            Style = Owner.TryFindResource(style) as Style,
            Margin = new Thickness(8, 0, 0, 0),
            IsCancel = choice == Choice.Cancel
        };
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) =>
        {
            _choice = choice;
            Close();
        };
        return button;
    }
}
