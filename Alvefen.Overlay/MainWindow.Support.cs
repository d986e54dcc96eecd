using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Support;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Alvefen.Overlay;

// Alvefen Support in the expanded window: the slide-down panel's list, ticket thread, reply and
// create views, the header badge, and the loads/mutations behind them (AlvefenApiClient).
public partial class MainWindow
{
    private ContentControl? _supportContent;

    // ---- panel ----------------------------------------------------------------------------

    // Builds the panel frame (title, new-ticket and close buttons) once per forced render, then
    // the current view: create form, ticket thread, or ticket list.
    private void RenderSupportPanel(bool force = false)
    {
        if (!_supportPanelOpen) return;
        if (force || _supportRoot == null || SupportPanel.Child != _supportRoot)
        {
            _supportRoot = new Grid();
            _supportRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _supportRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var header = new DockPanel { Margin = new Thickness(WidgetStackGap, 12, 10, 8) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            var compose = new Button
            {
                Content = Loc.T("Support_NewTicketTitle"),
                Style = SupportStyle("NxSecondaryButtonStyle"),
                IsEnabled = !_supportComposing && !_supportBusy,
                Margin = new Thickness(0, 0, 6, 0),
            };
            AutomationProperties.SetAutomationId(compose, "SupportCompose");
            compose.Click += OnSupportComposeClick;
            actions.Children.Add(compose);
            var close = new Button { Content = "\uE8BB", Style = SupportStyle("NxIconButtonStyle"), ToolTip = Loc.T("Common_Close") };
            AutomationProperties.SetName(close, Loc.T("Common_Close"));
            close.Click += OnSupportCloseClick;
            actions.Children.Add(close);
            header.Children.Add(actions);
            header.Children.Add(new TextBlock
            {
                Text = Loc.T("Support_Title"),
                Style = SupportStyle("NxSectionTitleStyle"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            _supportRoot.Children.Add(header);
            _supportContent = new ContentControl { Focusable = false };
            Grid.SetRow(_supportContent, 1);
            _supportRoot.Children.Add(_supportContent);
            // The scrim dims the center column and takes the click that closes the panel.
            var scrim = SupportBrush("NxWindowBackground").Clone();
            scrim.Opacity = 0.6;
            scrim.Freeze();
            SupportPanelScrim.Background = scrim;
            SupportPanel.Style = SupportStyle("NxOverlayPanelStyle");
            SupportPanel.Padding = new Thickness(0);
            SupportPanel.Child = _supportRoot;
            _supportListPane = null;
            _supportDetailHost = null;
            _supportListSignature = null;
            _supportDetailSignature = null;
            _supportThreadSignature = null;
        }
        PlaceSupportPanel();

        if (_supportComposing)
        {
            // The form keeps its drafts in fields; it is rebuilt only on a forced render so a
            // background poll never steals the caret.
            if (force || _supportContent!.Content is not ScrollViewer) _supportContent!.Content = BuildSupportCreateForm();
            return;
        }
        if (_supportSelectedId != null)
        {
            _supportDetailHost ??= new Border();
            _supportContent!.Content = _supportDetailHost;
            RenderSupportDetail(force);
            return;
        }
        if (force && DateTime.UtcNow - _supportListAt >= SupportOpenFreshness) _ = LoadSupportListAsync();
        RenderSupportList();
    }

    // The panel card sits centred below the title strip over a scrim that covers the center column.
    private void PlaceSupportPanel()
    {
        var layer = SupportPanelLayout.Layer(CenterPanel.ActualWidth, CenterPanel.ActualHeight);
        var panel = SupportPanelLayout.Panel(CenterPanel.ActualWidth, CenterPanel.ActualHeight);
        SupportPanelHost.Width = layer.Width;
        SupportPanelHost.Height = layer.Height;
        SupportPanel.HorizontalAlignment = HorizontalAlignment.Left;
        SupportPanel.VerticalAlignment = VerticalAlignment.Top;
        SupportPanel.Width = panel.Width;
        SupportPanel.Height = panel.Height;
        SupportPanel.Margin = new Thickness(panel.Left, panel.Top - layer.Top, 0, 0);
        SupportPanelPopup.Placement = PlacementMode.Relative;
        // Nudge the offset so WPF re-measures the popup position after a window move.
        SupportPanelPopup.HorizontalOffset = layer.Left + 1;
        SupportPanelPopup.HorizontalOffset = layer.Left;
        SupportPanelPopup.VerticalOffset = layer.Top;
    }

    private Button SupportBackButton()
    {
        var back = new Button
        {
            Content = "\uE72B",
            Style = SupportStyle("NxIconButtonStyle"),
            ToolTip = Loc.T("Support_Back"),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !_supportBusy,
        };
        AutomationProperties.SetName(back, Loc.T("Support_Back"));
        AutomationProperties.SetAutomationId(back, "SupportBack");
        DockPanel.SetDock(back, Dock.Left);
        back.Click += OnSupportBackClick;
        return back;
    }

    private void UpdateSupportBadge()
    {
        if (SupportHeaderButton == null) return;
        SupportHeaderBadge.Visibility = _supportUnread > 0 ? Visibility.Visible : Visibility.Collapsed;
        SupportHeaderBadgeText.Text = NotificationCenter.BadgeText(_supportUnread);
        var tip = _supportUnread > 0 ? Loc.Plural("Support_UnreadBadge", _supportUnread) : Loc.T("Support_Title");
        SupportHeaderButton.ToolTip = tip;
        AutomationProperties.SetName(SupportHeaderButton, tip);
    }

    // ---- views -----------------------------------------------------------------------------

    private void ShowSupportList()
    {
        _supportSelectedId = null;
        _supportComposing = false;
        _supportConfirmClose = false;
        _supportActionError = null;
        RenderSupportPanel(force: true);
    }

    private void SelectSupportTicket(string id)
    {
        if (_supportDetail?.Id != id)
        {
            _supportDetail = null;
            _supportDetailError = null;
        }
        _supportSelectedId = id;
        _supportComposing = false;
        _supportConfirmClose = false;
        _supportActionError = null;
        RenderSupportPanel(force: true);
        _ = LoadSupportDetailAsync(id);
    }

    private void StartSupportCompose()
    {
        _supportComposing = true;
        _supportSelectedId = null;
        _supportConfirmClose = false;
        _supportActionError = null;
        RenderSupportPanel(force: true);
        _ = LoadSupportCategoriesAsync();
        // The open-ticket cap is checked against the list.
        if (_supportList == null) _ = LoadSupportListAsync();
    }

    private void RenderSupportList()
    {
        var now = DateTimeOffset.UtcNow;
        var list = _supportList;
        var signature = Loc.Language + "|" + (list == null ? "-" : string.Join(";", list.Tickets.Select(t =>
            t.Id + ":" + t.Status + ":" + t.Unread + ":" + t.UpdatedAt?.ToUnixTimeSeconds() + ":" + t.Subject)))
            + "|" + _supportListError?.Code + "|" + _supportListLoading + "|" + now.ToUnixTimeSeconds() / 60;
        if (_supportListPane != null && _supportContent!.Content == _supportListPane && signature == _supportListSignature) return;
        _supportListSignature = signature;

        _supportListHost = new StackPanel { Margin = new Thickness(10, 0, 10, 12) };
        if (list == null)
        {
            _supportListHost.Children.Add(_supportListError != null
                ? SupportErrorBlock(SupportPresentation.ErrorText(_supportListError, "Support_ListFailed"), ReloadSupportList)
                : SupportHint(Loc.T("Support_ListLoading")));
        }
        else
        {
            if (_supportListError != null)
                _supportListHost.Children.Add(SupportErrorBlock(SupportPresentation.ErrorText(_supportListError, "Support_ListFailed"), ReloadSupportList));
            if (list.Tickets.Count == 0) _supportListHost.Children.Add(SupportHint(Loc.T("Support_Empty")));
            foreach (var ticket in list.Tickets.OrderByDescending(t => t.UpdatedAt ?? t.CreatedAt))
                _supportListHost.Children.Add(SupportTicketRow(ticket, now));
        }
        var scroll = new ScrollViewer
        {
            Content = _supportListHost,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var offset = (_supportListPane?.Children.OfType<ScrollViewer>().FirstOrDefault())?.VerticalOffset ?? 0;
        _supportListPane = new Grid();
        _supportListPane.Children.Add(scroll);
        scroll.Loaded += new ScrollRestore { board = _supportListPane, offset = offset }.OnLoaded;
        _supportContent!.Content = _supportListPane;
    }

    private FrameworkElement SupportTicketRow(PlayerTicketSummaryDto ticket, DateTimeOffset now)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        if (ticket.Unread)
        {
            var dot = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(Border.BackgroundProperty, "NxAccent");
            title.Children.Add(dot);
        }
        title.Children.Add(new TextBlock
        {
            Text = SupportPresentation.Number(ticket.Number, ticket.Origin, ticket.Id),
            Style = SupportStyle("NxSecondaryStyle"),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        title.Children.Add(new TextBlock
        {
            Text = ticket.Subject ?? "",
            Style = SupportStyle("NxValueStyle"),
            FontWeight = ticket.Unread ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        left.Children.Add(title);
        var category = _supportCategories?.Categories.FirstOrDefault(c => c.Id == ticket.Category)?.Label ?? ticket.Category;
        var meta = string.Join("  ·  ", new[] { category, SupportPresentation.Relative(ticket.UpdatedAt ?? ticket.CreatedAt, now) }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        left.Children.Add(new TextBlock { Text = meta, Style = SupportStyle("NxSecondaryStyle"), FontSize = 11, Margin = new Thickness(0, 3, 0, 0) });
        if (SupportPresentation.IsStaffStarted(ticket.Origin)) left.Children.Add(SupportOriginBadge());
        grid.Children.Add(left);
        var chip = SupportStatusChip(ticket.Status ?? "");
        chip.VerticalAlignment = VerticalAlignment.Center;
        chip.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(chip, 1);
        grid.Children.Add(chip);

        var row = new Button
        {
            Content = grid,
            Style = SupportStyle("NxRowButtonStyle"),
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            IsEnabled = !_supportBusy,
            ToolTip = SupportPresentation.Timestamp(ticket.UpdatedAt ?? ticket.CreatedAt),
        };
        if (IsSelectedSupportTicket(ticket)) row.BorderBrush = SupportBrush("NxAccent");
        AutomationProperties.SetAutomationId(row, "SupportTicket_" + ticket.Id);
        row.Click += new SupportTicketSelect { id = ticket.Id, window = this }.OnClick;
        return row;
    }

    // The selected ticket: header, thread, then the reply box or a closed note, and the close action.
    // The thread is rebuilt only when its messages change so the reader's scroll position holds.
    private void RenderSupportDetail(bool force = false)
    {
        if (!_supportPanelOpen || _supportSelectedId is not { } id || _supportDetailHost == null) return;
        var detail = _supportDetail?.Id == id ? _supportDetail : null;
        var signature = Loc.Language + "|" + id + "|" + detail?.Status + "|" + detail?.CanReply + "|" + detail?.CanClose + "|"
            + detail?.Messages.Count + "|" + _supportDetailError?.Code + "|" + _supportActionError + "|" + _supportBusy + "|" + _supportConfirmClose;
        if (!force && signature == _supportDetailSignature) return;
        _supportDetailSignature = signature;

        var root = new DockPanel { Margin = new Thickness(WidgetStackGap, 0, WidgetStackGap, 14) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(SupportBackButton());
        if (detail?.Status is { } status)
        {
            var chip = SupportStatusChip(status);
            chip.VerticalAlignment = VerticalAlignment.Center;
            chip.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(chip, Dock.Right);
            header.Children.Add(chip);
        }
        var summary = _supportList?.Tickets.FirstOrDefault(new SupportTicketMatch { ticketId = id }.Matches);
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = SupportPresentation.Number(detail?.Number ?? summary?.Number, detail?.Origin ?? summary?.Origin ?? "player", id)
                + "  " + (detail?.Subject ?? summary?.Subject ?? ""),
            Style = SupportStyle("NxSectionTitleStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (SupportPresentation.IsStaffStarted(detail?.Origin ?? summary?.Origin)) titleStack.Children.Add(SupportOriginBadge());
        header.Children.Add(titleStack);
        root.Children.Add(header);

        if (detail == null)
        {
            _supportThreadSignature = null;
            root.Children.Add(_supportDetailError != null
                ? SupportErrorBlock(SupportPresentation.ErrorText(_supportDetailError, "Support_DetailFailed"), ReloadSelectedSupportTicket)
                : SupportHint(Loc.T("Support_DetailLoading")));
            _supportDetailHost.Child = root;
            return;
        }

        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        if (_supportActionError != null)
        {
            footer.Children.Add(new TextBlock
            {
                Text = _supportActionError,
                Style = SupportStyle("NxFieldErrorStyle"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        if (detail.CanReply) footer.Children.Add(SupportReplyBox(id));
        else footer.Children.Add(SupportHint(Loc.T("Support_ReplyClosed")));
        if (detail.CanClose) footer.Children.Add(SupportCloseRow(id));
        root.Children.Add(footer);

        // The thread keeps its elements (and scroll offset) until its messages change.
        var threadSignature = id + "|" + Loc.Language + "|" + string.Join(";", detail.Messages.Select(m => m.Id));
        if (_supportThreadScroll == null || threadSignature != _supportThreadSignature)
        {
            _supportThreadSignature = threadSignature;
            _supportThreadHost = new StackPanel();
            foreach (var message in detail.Messages) _supportThreadHost.Children.Add(SupportMessage(message));
            _supportThreadScroll = new ScrollViewer
            {
                Content = _supportThreadHost,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            // New messages: show the latest once; a later re-parenting keeps the reader's offset.
            var thread = _supportThreadScroll;
            RoutedEventHandler? toEnd = null;
            toEnd = (_, _) =>
            {
                thread.Loaded -= toEnd;
                if (thread == _supportThreadScroll) ScrollSupportThreadToEnd();
            };
            thread.Loaded += toEnd;
        }
        else if (_supportThreadScroll.Parent is Panel previous)
        {
            previous.Children.Remove(_supportThreadScroll);
        }
        root.Children.Add(_supportThreadScroll);
        _supportDetailHost.Child = root;
    }

    private FrameworkElement SupportReplyBox(string ticketId)
    {
        var panel = new StackPanel();
        var box = new TextBox
        {
            Style = SupportStyle("NxInputStyle"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = double.NaN,
            MinHeight = 64,
            MaxHeight = 160,
            Padding = new Thickness(8, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Top,
            MaxLength = PlayerTicketLimits.BodyMaxLength,
            Text = _supportReplyDrafts.TryGetValue(ticketId, out var draft) ? draft : "",
            IsEnabled = !_supportBusy,
        };
        AutomationProperties.SetAutomationId(box, "SupportReply");
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var send = new Button { Content = Loc.T("Support_Send"), Style = SupportStyle("NxPrimaryButtonStyle"), MinWidth = 110 };
        AutomationProperties.SetAutomationId(send, "SupportReplySend");
        DockPanel.SetDock(send, Dock.Right);
        var counter = new TextBlock { Style = SupportStyle("NxSecondaryStyle"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(send);
        row.Children.Add(counter);
        var editor = new SupportReplyEditor { window = this, ticketId = ticketId, box = box, counter = counter, send = send };
        box.TextChanged += editor.OnTextChanged;
        box.PreviewKeyDown += editor.OnKeyDown;
        send.Click += editor.OnSendClick;
        editor.UpdateState();
        panel.Children.Add(box);
        panel.Children.Add(row);
        return panel;
    }

    private FrameworkElement SupportCloseRow(string ticketId)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        if (!_supportConfirmClose)
        {
            var close = new Button { Content = Loc.T("Support_CloseTicket"), Style = SupportStyle("NxGhostButtonStyle"), IsEnabled = !_supportBusy };
            AutomationProperties.SetAutomationId(close, "SupportCloseTicket");
            close.Click += OnSupportConfirmCloseClick;
            row.Children.Add(close);
            return row;
        }
        row.Children.Add(new TextBlock
        {
            Text = Loc.T("Support_CloseConfirm"),
            Style = SupportStyle("NxBodyStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        var cancel = new Button { Content = Loc.T("Common_Cancel"), Style = SupportStyle("NxSecondaryButtonStyle"), IsEnabled = !_supportBusy };
        cancel.Click += OnSupportCancelCloseClick;
        row.Children.Add(cancel);
        var confirm = new Button { Content = Loc.T("Support_CloseTicket"), Style = SupportStyle("NxDangerButtonStyle"), IsEnabled = !_supportBusy, Margin = new Thickness(6, 0, 0, 0) };
        AutomationProperties.SetAutomationId(confirm, "SupportCloseConfirm");
        confirm.Click += new SupportTicketClose { ticketId = ticketId, window = this }.OnClick;
        row.Children.Add(confirm);
        return row;
    }

    // ---- loads -----------------------------------------------------------------------------

    private async Task LoadSupportListAsync()
    {
        if (_supportListLoading || App.AlvefenApi is not { } api) return;
        _supportListLoading = true;
        try
        {
            var result = await api.GetSupportTicketsAsync(CancellationToken.None);
            _supportListAt = DateTime.UtcNow;
            if (result.Ok && result.Value is { } list)
            {
                _supportList = list;
                _supportListError = null;
                _supportUnread = list.UnreadCount;
                _supportUnreadAt = _supportListAt;
                ObserveSupportUnread(list.UnreadCount);
            }
            else
            {
                _supportListError = result.Error;
            }
        }
        finally
        {
            _supportListLoading = false;
        }
        UpdateSupportBadge();
        RenderSupportPanel();
    }

    private async Task LoadSupportDetailAsync(string id)
    {
        if (_supportDetailLoading || App.AlvefenApi is not { } api) return;
        _supportDetailLoading = true;
        ApiResult<PlayerTicketDetailDto> result;
        try
        {
            result = await api.GetSupportTicketAsync(id, CancellationToken.None);
        }
        finally
        {
            _supportDetailLoading = false;
        }
        // The player moved on to another ticket meanwhile: this answer is stale, load the current one.
        if (id != _supportSelectedId)
        {
            if (_supportSelectedId is { } current && !_supportComposing) _ = LoadSupportDetailAsync(current);
            return;
        }
        _supportDetailAt = DateTime.UtcNow;
        if (result.Ok && result.Value is { } detail)
        {
            _supportDetail = detail;
            _supportDetailError = null;
            if (detail.Unread) _ = MarkSupportTicketReadAsync(id);
        }
        else
        {
            _supportDetailError = result.Error;
        }
        RenderSupportPanel();
    }

    // Opening a ticket with unread replies marks it read once; the badge follows locally.
    private async Task MarkSupportTicketReadAsync(string id)
    {
        if (App.AlvefenApi is not { } api || !_supportMarkingRead.Add(id)) return;
        try
        {
            var result = await api.MarkSupportTicketReadAsync(id, CancellationToken.None);
            if (!result.Ok || _supportList is not { } list) return;
            var ticket = list.Tickets.FirstOrDefault(new SupportTicketMatch { ticketId = id }.Matches);
            if (ticket is not { Unread: true }) return;
            var unread = Math.Max(0, list.UnreadCount - 1);
            _supportList = list with
            {
                Tickets = list.Tickets.Select(t => t == ticket ? t with { Unread = false } : t).ToList(),
                UnreadCount = unread,
            };
            _supportUnread = unread;
            ObserveSupportUnread(unread);
            UpdateSupportBadge();
        }
        finally
        {
            _supportMarkingRead.Remove(id);
        }
    }

    private async Task LoadSupportUnreadAsync()
    {
        if (_supportUnreadLoading || App.AlvefenApi is not { } api) return;
        _supportUnreadLoading = true;
        try
        {
            var result = await api.GetSupportUnreadAsync(CancellationToken.None);
            _supportUnreadAt = DateTime.UtcNow;
            if (result.Ok && result.Value is { } unread)
            {
                _supportUnread = unread.UnreadCount;
                ObserveSupportUnread(unread.UnreadCount);
            }
        }
        finally
        {
            _supportUnreadLoading = false;
        }
        UpdateSupportBadge();
    }

    // Categories change rarely: a cached answer serves for SupportCategoriesInterval unless forced (retry).
    private async Task LoadSupportCategoriesAsync(bool force = false)
    {
        if (_supportCategoriesLoading || App.AlvefenApi is not { } api) return;
        if (!force && _supportCategories != null && DateTime.UtcNow - _supportCategoriesAt < SupportCategoriesInterval) return;
        _supportCategoriesLoading = true;
        if (force && _supportCategoriesError != null)
        {
            _supportCategoriesError = null;
            if (_supportComposing) RenderSupportPanel(force: true);
        }
        try
        {
            var result = await api.GetSupportCategoriesAsync(CancellationToken.None);
            _supportCategoriesAt = DateTime.UtcNow;
            if (result.Ok && result.Value is { } categories)
            {
                _supportCategories = categories;
                _supportCategoriesError = null;
            }
            else
            {
                _supportCategoriesError = result.Error;
            }
        }
        finally
        {
            _supportCategoriesLoading = false;
        }
        if (_supportComposing) RenderSupportPanel(force: true);
    }

    // ---- mutations -------------------------------------------------------------------------

    private async Task SubmitSupportCreateAsync()
    {
        if (_supportBusy || App.AlvefenApi is not { } api
            || !SupportPresentation.CanSubmitCreate(_supportCreateCategory, _supportCreateSubject, _supportCreateBody)) return;
        _supportBusy = true;
        _supportActionError = null;
        RenderSupportPanel(force: true);
        string? createdId = null;
        try
        {
            var result = await api.CreateSupportTicketAsync(
                new PlayerTicketCreateRequest(_supportCreateCategory, _supportCreateSubject.Trim(), _supportCreateBody.Trim()),
                CancellationToken.None);
            if (result.Value is { Ok: true } created)
            {
                createdId = created.TicketId;
                _supportCreateSubject = "";
                _supportCreateBody = "";
            }
            else
            {
                _supportActionError = SupportPresentation.ErrorText(result.Error, "Support_CreateFailed");
            }
        }
        finally
        {
            _supportBusy = false;
        }
        if (_supportActionError != null)
        {
            RenderSupportPanel(force: true);
            return;
        }
        _supportListAt = DateTime.MinValue;
        if (createdId != null) SelectSupportTicket(createdId);
        else ShowSupportList();
        await LoadSupportListAsync();
    }

    private async Task SubmitSupportReplyAsync(string ticketId, string text)
    {
        if (_supportBusy || App.AlvefenApi is not { } api || !SupportPresentation.CanSubmitReply(text)) return;
        _supportBusy = true;
        _supportActionError = null;
        RenderSupportDetail(force: true);
        var sent = false;
        try
        {
            var result = await api.ReplySupportTicketAsync(ticketId, text.Trim(), CancellationToken.None);
            sent = result.Value is { Ok: true };
            if (sent) _supportReplyDrafts.Remove(ticketId);
            else _supportActionError = SupportPresentation.ErrorText(result.Error, "Support_ReplyFailed");
        }
        finally
        {
            _supportBusy = false;
        }
        RenderSupportDetail(force: true);
        if (!sent) return;
        _supportListAt = DateTime.MinValue;
        _supportDetailAt = DateTime.MinValue;
        await LoadSupportDetailAsync(ticketId);
    }

    private async Task SubmitSupportCloseAsync(string ticketId)
    {
        if (_supportBusy || App.AlvefenApi is not { } api) return;
        _supportBusy = true;
        _supportActionError = null;
        RenderSupportDetail(force: true);
        var closed = false;
        try
        {
            var result = await api.CloseSupportTicketAsync(ticketId, CancellationToken.None);
            closed = result.Value is { Ok: true };
            if (closed) _supportConfirmClose = false;
            else _supportActionError = SupportPresentation.ErrorText(result.Error, "Support_CloseFailed");
        }
        finally
        {
            _supportBusy = false;
        }
        RenderSupportDetail(force: true);
        if (!closed) return;
        _supportListAt = DateTime.MinValue;
        _supportDetailAt = DateTime.MinValue;
        await Task.WhenAll(LoadSupportDetailAsync(ticketId), LoadSupportListAsync());
    }
}
