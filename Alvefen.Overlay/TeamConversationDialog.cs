/*
 * Builds a borderless modal window in code that asks for a conversation category, subject and
 * message for one player, then hands the trimmed values back through Request. The constructor
 * merges the admin style dictionary first, since every later FindResource call depends on it, and
 * may lay the owner's accent brush over it. Create stays disabled until both subject and body hold
 * non-whitespace text. Choosing Create stores a Draft and sets DialogResult to true, while Cancel
 * or Escape sets it to false and leaves Request null. Callers show it with ShowDialog and read
 * Request only after a true result.
 */
using System;
using System.Collections.Generic;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfSelector = System.Windows.Controls.Primitives.Selector;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using WpfTextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfUri = System.Uri;
using WpfUriKind = System.UriKind;
using WpfUIElementCollection = System.Windows.Controls.UIElementCollection;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;

namespace Alvefen.Overlay;

/// <summary>
/// Compact themed modal for opening a player conversation. Stays inside the admin chrome
/// (accent, input styles); autofocuses the subject.
/// </summary>
internal sealed class TeamConversationDialog : WpfWindow
{
    /// <summary>
    /// Category is null when the "no category" entry is chosen; Subject and Body arrive already
    /// trimmed.
    /// </summary>
    public sealed record Draft(PlayerTicketCategoryDto? Category, string Subject, string Body);

    /// <summary>
    /// Stays null unless Create was clicked, so a false dialog result always pairs with a null
    /// Request.
    /// </summary>
    public TeamConversationDialog.Draft? Request { get; private set; }

    public TeamConversationDialog(WpfWindow? owner, string playerName, IReadOnlyList<PlayerTicketCategoryDto> categories)
    {
        Owner = owner;
        // Must come before any FindResource call below, including the Label helper, or those
        // lookups fail for missing keys.
        Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
        {
            Source = new WpfUri("/Alvefen.Overlay;component/AdminPanelStyles.xaml", WpfUriKind.Relative),
        });
        // When the owner resolves an accent brush, it is stored directly in this window's
        // resources under both keys, which WPF checks before the merged dictionary, so the dialog
        // follows the owner's accent; without an owner or brush the dictionary's values stay.
        if (owner?.TryFindResource("AdminAccent") is System.Windows.Media.Brush brush)
        {
            Resources["AdminAccent"] = brush;
            Resources["NxAccent"] = brush;
        }

        Title = Loc.T("AdminTeam_DialogTitle");
        Width = 520;
        SizeToContent = System.Windows.SizeToContent.Height;
        // WPF requires WindowStyle.None when AllowsTransparency is true; the rounded Border built
        // below then draws the only visible frame, and there is no system title bar.
        WindowStyle = System.Windows.WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Topmost = true;

        var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22, 18, 22, 18) };
        var titleText = new WpfTextBlock
        {
            Text = Loc.T("AdminTeam_DialogTitle"),
            Style = (System.Windows.Style)FindResource("AdminSectionTitleStyle"),
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
        };
        // The title text is the drag handle in place of a system title bar; DragMove throws unless
        // the left button is down, hence the state check.
        titleText.MouseLeftButtonDown += delegate(object _, WpfMouseButtonEventArgs e)
        {
            if (e.ButtonState == WpfMouseButtonState.Pressed) DragMove();
        };
        root.Children.Add(titleText);
        root.Children.Add(Label(Loc.T("AdminTeam_Player")));
        root.Children.Add(new WpfTextBlock
        {
            Text = playerName,
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("AdminHeadingTextBrush"),
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
        });

        root.Children.Add(Label(Loc.T("AdminTeam_Category")));
        var category = new WpfComboBox { Margin = new System.Windows.Thickness(0, 0, 0, 10), MinHeight = 30 };
        // This null Tag is what becomes a null Category in the Draft.
        category.Items.Add(new WpfComboBoxItem { Content = Loc.T("AdminTeam_NoCategory"), Tag = null });
        foreach (var c in categories)
        {
            category.Items.Add(new WpfComboBoxItem { Content = c.Label, Tag = c });
        }

        // Index 1 is the first real category, so a non-empty list starts on it; an empty list
        // leaves only the "no category" entry at index 0.
        category.SelectedIndex = categories.Count > 0 ? 1 : 0;
        root.Children.Add(category);

        root.Children.Add(Label(Loc.T("AdminTeam_Subject")));
        var subject = new WpfTextBox
        {
            Style = (System.Windows.Style)FindResource("AdminInputStyle"),
            MaxLength = 120,
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
        };
        root.Children.Add(subject);

        root.Children.Add(Label(Loc.T("AdminTeam_Message")));
        var body = new WpfTextBox
        {
            Style = (System.Windows.Style)FindResource("AdminInputStyle"),
            AcceptsReturn = true,
            TextWrapping = WpfTextWrapping.Wrap,
            MinHeight = 110,
            MaxLength = 4000,
            VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
        };
        root.Children.Add(body);
        root.Children.Add(new WpfTextBlock
        {
            Text = Loc.T("AdminTeam_DialogHint"),
            TextWrapping = WpfTextWrapping.Wrap,
            FontSize = 11.5,
            Foreground = (System.Windows.Media.Brush)FindResource("AdminMutedTextBrush"),
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
        });

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = WpfHorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
        };
        var cancel = new WpfButton
        {
            Content = Loc.T("AdminTeam_Cancel"),
            Style = (System.Windows.Style)FindResource("AdminGhostButtonStyle"),
            Height = 32,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            IsCancel = true,
        };
        var create = new WpfButton
        {
            Content = Loc.T("AdminTeam_Create"),
            Style = (System.Windows.Style)FindResource("AdminPrimaryButtonStyle"),
            Height = 32,
            IsEnabled = false,
        };
        // Both handlers apply the same rule, so typing in either box re-evaluates it; for example
        // a subject of only spaces keeps Create disabled whatever the body holds.
        subject.TextChanged += delegate { create.IsEnabled = subject.Text.Trim().Length > 0 && body.Text.Trim().Length > 0; };
        body.TextChanged += delegate { create.IsEnabled = subject.Text.Trim().Length > 0 && body.Text.Trim().Length > 0; };
        // Setting DialogResult closes a window shown with ShowDialog; IsCancel also maps the
        // Escape key to this button.
        cancel.Click += delegate { DialogResult = false; };
        create.Click += delegate
        {
            // The Tag cast yields null for the "no category" item, and the text is trimmed again
            // so the Draft never carries surrounding whitespace.
            Request = new Draft(
                (category.SelectedItem as WpfComboBoxItem)?.Tag as PlayerTicketCategoryDto,
                subject.Text.Trim(),
                body.Text.Trim());
            DialogResult = true;
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(create);
        root.Children.Add(buttons);

        var frame = new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)FindResource("AdminPanelBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("AdminCardBorderBrush"),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Child = root,
        };
        Content = frame;
        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // window is shown.
        Loaded += delegate { subject.Focus(); };
    }

    /// <summary>
    /// Calls FindResource on the window, so it only works after the style dictionary was merged at
    /// the start of the constructor.
    /// </summary>
    private WpfTextBlock Label(string text) => new()
    {
        Text = text,
        Style = (System.Windows.Style)FindResource("AdminLabelStyle"),
        Margin = new System.Windows.Thickness(0, 0, 0, 4),
    };
}
