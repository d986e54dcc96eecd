using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// Compact themed modal for opening a Discord ticket for a player (in
/// <see cref="AdminDialogChrome"/>). An earlier, unsent draft for the same player is put
/// back into the fields; the filled form comes back as <see cref="Request"/>.
/// </summary>
internal sealed class DiscordTicketForPlayerDialog : Window
{
    public sealed record Draft(string CategoryKey, string Subject, string Message);

    public Draft? Request { get; private set; }

    public DiscordTicketForPlayerDialog(Window owner, string playerName, string stateText,
        IReadOnlyList<OverlayAdminDiscordCategoryDto> categories, Draft? earlier)
    {
        Owner = owner;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Alvefen.Overlay;component/AdminPanelStyles.xaml", UriKind.Relative),
        });
        if (owner.TryFindResource("AdminAccent") is Brush brush)
        {
            Resources["AdminAccent"] = brush;
            Resources["NxAccent"] = brush;
        }

        Title = Loc.T("AdminDiscordCreate_Open");
        Width = 520;
        SizeToContent = SizeToContent.Height;

        var root = new StackPanel();
        root.Children.Add(Label(Loc.T("AdminTeam_Player")));
        root.Children.Add(new TextBlock
        {
            Text = playerName,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("AdminHeadingTextBrush"),
        });
        root.Children.Add(new TextBlock
        {
            Text = stateText,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = (Brush)FindResource("AdminMutedTextBrush"),
            Margin = new Thickness(0, 2, 0, 10),
        });

        root.Children.Add(Label(Loc.T("AdminDiscord_Category")));
        var category = new ComboBox { Margin = new Thickness(0, 0, 0, 10), MinHeight = 30 };
        foreach (var c in categories)
            category.Items.Add(new ComboBoxItem
            {
                Content = string.IsNullOrEmpty(c.Emoji) ? c.Name : c.Emoji + "  " + c.Name,
                Tag = c.Key
            });
        var earlierIndex = earlier is null ? -1 : categories.ToList().FindIndex(c => c.Key == earlier.CategoryKey);
        category.SelectedIndex = earlierIndex >= 0 ? earlierIndex : categories.Count > 0 ? 0 : -1;
        AutomationProperties.SetAutomationId(category, "DiscordTicketCategory");
        root.Children.Add(category);

        root.Children.Add(Label(Loc.T("AdminTeam_Subject")));
        var subject = new TextBox
        {
            Style = (Style)FindResource("AdminInputStyle"),
            MaxLength = 120,
            Text = earlier?.Subject ?? "",
            Margin = new Thickness(0, 0, 0, 10),
        };
        AutomationProperties.SetAutomationId(subject, "DiscordTicketSubject");
        root.Children.Add(subject);

        root.Children.Add(Label(Loc.T("AdminTeam_Message")));
        var body = new TextBox
        {
            Style = (Style)FindResource("AdminInputStyle"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 110,
            MaxLength = 4000,
            Text = earlier?.Message ?? "",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(body, "DiscordTicketMessage");
        root.Children.Add(body);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var cancel = new Button
        {
            Content = Loc.T("AdminTeam_Cancel"),
            Style = (Style)FindResource("AdminGhostButtonStyle"),
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true,
        };
        var create = new Button
        {
            Content = Loc.T("AdminDiscordCreate_Open"),
            Style = (Style)FindResource("AdminPrimaryButtonStyle"),
            Height = 32,
        };
        AutomationProperties.SetAutomationId(create, "DiscordTicketCreate");
        void Validate() => create.IsEnabled = category.SelectedItem is ComboBoxItem
                                              && subject.Text.Trim().Length > 0
                                              && body.Text.Trim().Length > 0;
        subject.TextChanged += (_, _) => Validate();
        body.TextChanged += (_, _) => Validate();
        category.SelectionChanged += (_, _) => Validate();
        Validate();
        cancel.Click += (_, _) => DialogResult = false;
        create.Click += (_, _) =>
        {
            if (category.SelectedItem is not ComboBoxItem { Tag: string key }) return;
            Request = new Draft(key, subject.Text.Trim(), body.Text.Trim());
            DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(create);
        root.Children.Add(buttons);

        AdminDialogChrome.Apply(this, owner, Loc.T("AdminDiscordCreate_Open"), root);
        Loaded += (_, _) => subject.Focus();
    }

    private TextBlock Label(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("AdminLabelStyle"),
        Margin = new Thickness(0, 0, 0, 4),
    };
}
