using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

// Support tab workspace: queue column | thread | management. Below SupportDrawerBreakpoint the
// management column folds into a drawer over the thread, opened from the thread header.
public partial class AdminPanelWindow
{
    private const double SupportQueueWidth = 320;
    private const double SupportManageWidth = 300;

    /// <summary>Shows the Support tab: builds the workspace once, then loads what is stale and paints every pane.</summary>
    private void RenderSupport()
    {
        if (_accessRevoked)
            return;
        EnsureSupportShell();
        ApplyResponsiveLayout();
        LoadTicketQueue(force: false);
        LoadTeamInbox(false);
        LoadDiscordInbox(false);
        if (_archiveMode)
            _ = LoadArchiveAsync();
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
    }

    /// <summary>The explicit refresh: re-reads the queue, the inboxes and the open ticket past their freshness windows.</summary>
    private void RefreshSupport()
    {
        if (_accessRevoked)
            return;
        EnsureSupportShell();
        LoadTicketQueue(force: true);
        LoadTeamInbox(true);
        LoadDiscordInbox(true);
        if (_archiveMode)
            _ = LoadArchiveAsync();
        if (_selectedTicket is { } number)
            BeginTicketLoad(number);
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
    }

    /// <summary>Opens or closes the management drawer; only the narrow layout has one.</summary>
    private void SetDrawer(bool open)
    {
        _manageDrawerOpen = open && _supportNarrow;
        if (_manageDrawer is not null)
            _manageDrawer.Visibility = _manageDrawerOpen ? Visibility.Visible : Visibility.Collapsed;
        RenderThreadHeader();
    }

    /// <summary>
    /// Switches the Support workspace between the three-column layout and the narrow one with the
    /// management drawer, following the detail pane's width.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        if (_supportGrid is null || _manageScroll is null || _manageDrawer is null || _tab != "Support")
            return;
        var width = _detailPane.ActualWidth;
        if (width <= 0)
            return;
        var narrow = width < SupportDrawerBreakpoint;
        if (narrow == _supportNarrow && _supportGrid.ColumnDefinitions[2].Width.Value == (narrow ? 0 : SupportManageWidth))
            return;
        _supportNarrow = narrow;
        _supportGrid.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : SupportManageWidth);
        _manageScroll.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        if (!narrow)
            _manageDrawerOpen = false;
        _manageDrawer.Visibility = narrow && _manageDrawerOpen ? Visibility.Visible : Visibility.Collapsed;
        RenderManagementPane();
        RenderThreadHeader();
    }

    private void EnsureSupportShell()
    {
        if (_supportGrid is not null && _workspace.Children.Contains(_supportGrid))
            return;
        _workspace.Children.Clear();
        _workspace.ColumnDefinitions.Clear();
        _workspace.RowDefinitions.Clear();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SupportQueueWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SupportManageWidth) });
        AutomationProperties.SetAutomationId(grid, "AdminSupport");

        // Queue: title with count, search, urgent filter, origin/status filters, rows.
        var queue = new DockPanel { Margin = new Thickness(12, S4, 12, 12) };
        var title = new Grid { Margin = new Thickness(4, 0, 0, 12) };
        title.ColumnDefinitions.Add(new ColumnDefinition());
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.Children.Add(new TextBlock { Text = AdminText.TicketsTitle, Style = Res("AdminSectionTitleStyle"), VerticalAlignment = VerticalAlignment.Center });
        _ticketCount = new TextBlock { Foreground = ResBrush("AdminMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_ticketCount, 1);
        title.Children.Add(_ticketCount);
        DockPanel.SetDock(title, Dock.Top);
        queue.Children.Add(title);

        var search = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        _ticketSearch = new TextBox { Text = _ticketQuery.Search ?? "" };
        AutomationProperties.SetAutomationId(_ticketSearch, "AdminTicketSearch");
        var searchHint = new TextBlock
        {
            Text = AdminText.TicketSearchHint,
            Foreground = ResBrush("AdminMutedTextBrush"),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Visibility = string.IsNullOrEmpty(_ticketSearch.Text) ? Visibility.Visible : Visibility.Collapsed,
        };
        search.Children.Add(_ticketSearch);
        search.Children.Add(searchHint);
        DockPanel.SetDock(search, Dock.Top);
        queue.Children.Add(search);

        _ticketUrgent = new CheckBox { Content = AdminText.UrgentOnly, IsChecked = _ticketQuery.UrgentOnly, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_ticketUrgent, Dock.Top);
        queue.Children.Add(_ticketUrgent);

        _ticketFilters = new ContentControl();
        DockPanel.SetDock(_ticketFilters, Dock.Top);
        queue.Children.Add(_ticketFilters);

        _queueList = new StackPanel();
        queue.Children.Add(new ScrollViewer
        {
            Content = _queueList,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        grid.Children.Add(new Border
        {
            Child = queue,
            Background = ResBrush("AdminSidebarBrush"),
            CornerRadius = new CornerRadius(10, 0, 0, 10),
            BorderBrush = ResBrush("AdminDividerBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
        });
        WireTicketSearch(searchHint);
        _ticketSearchTimer.Tick -= OnTicketSearchTick;
        _ticketSearchTimer.Tick += OnTicketSearchTick;

        // Thread: header, messages, reply composer.
        var thread = new DockPanel { Margin = new Thickness(S5, S4, S5, 12) };
        _threadHeader = new ContentControl { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(_threadHeader, Dock.Top);
        thread.Children.Add(_threadHeader);
        _replyHost = new ContentControl { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(_replyHost, Dock.Bottom);
        thread.Children.Add(_replyHost);
        _threadBody = new StackPanel();
        _threadScroll = new ScrollViewer
        {
            Content = _threadBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        thread.Children.Add(_threadScroll);
        Grid.SetColumn(thread, 1);
        grid.Children.Add(thread);

        // Management column (wide layout).
        var manage = new DockPanel();
        var manageTitle = new TextBlock
        {
            Text = AdminText.TicketManagement.ToUpper(Loc.Culture),
            Style = Res("AdminCaptionStyle"),
            Margin = new Thickness(S4, S4, S4, 0),
        };
        DockPanel.SetDock(manageTitle, Dock.Top);
        manage.Children.Add(manageTitle);
        _manageBody = new StackPanel { Margin = new Thickness(S4, 12, S4, 12) };
        _manageScroll = new ScrollViewer
        {
            Content = _manageBody,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        manage.Children.Add(_manageScroll);
        var manageColumn = new Border
        {
            Child = manage,
            BorderBrush = ResBrush("AdminDividerBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        Grid.SetColumn(manageColumn, 2);
        grid.Children.Add(manageColumn);

        // Management drawer (narrow layout): lies over the thread's right edge.
        _manageDrawerBody = new StackPanel { Margin = new Thickness(S4) };
        _manageDrawer = new Border
        {
            Child = new ScrollViewer
            {
                Content = _manageDrawerBody,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
            Width = SupportManageWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = ResBrush("AdminPanelBrush"),
            BorderBrush = ResBrush("AdminDividerBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        Grid.SetColumn(_manageDrawer, 1);
        Grid.SetColumnSpan(_manageDrawer, 2);
        grid.Children.Add(_manageDrawer);

        _supportGrid = grid;
        _supportNarrow = false;
        _manageDrawerOpen = false;
        _replyComposerFor = null;
        _workspace.Children.Add(grid);
    }

    // The search box settles for a moment before the queue is read again.
    private void OnTicketSearchTick(object? sender, EventArgs e)
    {
        _ticketSearchTimer.Stop();
        if (_ticketSearch is null || _tab != "Support")
            return;
        ApplyQueueQuery(_ticketQuery with { Search = _ticketSearch.Text });
    }
}
