/*
 * Builds the team conversation part of the Support queue: a permission check, a cached inbox
 * fetch, the queue rows, the thread header and messages, and the reply composer. LoadTeamInbox
 * decides whether to fetch. FetchTeamInboxAsync stores the list in _teamInbox and redraws the
 * panes if the Support tab is showing. Clicking a row sets _selectedTeamConversation, clears any
 * Isle or Discord ticket selection, marks the conversation read and redraws the three panes. The
 * rendering methods resolve the selection through SelectedTeamConversation, so they show nothing
 * until the cached inbox holds that id. A sent reply swaps the returned conversation into the
 * cache and forces a refresh.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

// Team conversations appear in the Support queue as team-keyed rows beside the Isle tickets.
// They are a private staff↔player conversation, so their controls are built standalone rather
// than reusing the Isle composers.
public partial class AdminPanelWindow
{
    /// <summary>
    /// Whether this viewer sees team conversations at all and may reply in them.
    /// </summary>
    private bool CanManageTeamTickets()
    {
        // A revoked access state wins over everything, including owner mode.
        if (_accessRevoked) return false;
        if (_ownerMode) return true;
        // Outside owner mode, the context must be the server owner or carry the tickets_manage
        // staff permission. A null StaffPermissions counts as not having it.
        if (!_context.IsServerOwner && !(_context.StaffPermissions?.Contains("tickets_manage") ?? false))
            return false;
        // The policy check applies to server owners too, not only to staff.
        if (!PolicyAllows("alvefen:TeamTicketManage")) return false;
        // While _access is still null, the earlier checks decide alone. Once it is set, it must
        // also grant ownership or tickets_manage.
        return _access == null || _access.IsOwner || _access.Permissions.Contains("tickets_manage");
    }

    /// <summary>
    /// Returns null when nothing is selected, when the inbox has not loaded yet, or when the
    /// selected id is missing from the latest fetched list.
    /// </summary>
    private OverlayAdminConversationDto? SelectedTeamConversation =>
        _selectedTeamConversation is { } id && _teamInbox is { } inbox
            ? inbox.FirstOrDefault(c => c.Id == id)
            : null;

    private void LoadTeamInbox(bool force)
    {
        if (!CanUseTeamTickets()) return;

        // _teamInboxAt is only stamped after a successful fetch. A failed fetch therefore never
        // blocks the next non-forced load, while a fresh list skips the request unless force is
        // set.
        if (_teamInboxAt is { } stamped && DateTimeOffset.UtcNow - stamped < TeamInboxFreshFor && !force)
            return;
        // Fire-and-forget: FetchTeamInboxAsync catches its own failures and records them in
        // _teamInboxError.
        _ = FetchTeamInboxAsync();
    }

    private async Task FetchTeamInboxAsync()
    {
        // A call made while a fetch is in flight is dropped, not queued, so at most one request
        // runs at a time.
        if (_teamInboxLoading) return;
        _teamInboxLoading = true;
        try
        {
            ApiResult<OverlayAdminConversationListDto> result =
                await _api.GetAdminConversationsAsync(null, _closed.Token);
            if (result.Ok && result.Value != null)
            {
                // On success the whole list is replaced. On failure the previous _teamInbox is
                // kept, so the queue keeps showing the last good data.
                _teamInbox = result.Value.Conversations;
                _teamInboxAt = DateTimeOffset.UtcNow;
                _teamInboxError = null;
            }
            else
            {
                // Takes the server's error code when one is present, otherwise falls back to
                // "unavailable".
                _teamInboxError = result.Error?.Code ?? "unavailable";
            }
        }
        catch (OperationCanceledException) { return; }
        catch { _teamInboxError = "unavailable"; }
        finally
        {
            // Runs on cancellation too, so the loading flag is cleared even when the early return
            // skips rendering.
            _teamInboxLoading = false;
        }

        // Redraws only if the Support tab is showing and the window is not closing. The thread and
        // management panes are redrawn only when a team conversation is selected.
        if (_tab == "Support" && !_closed.IsCancellationRequested)
        {
            RenderQueuePane();
            if (_selectedTeamConversation is not null)
            {
                RenderThreadPane();
                RenderManagementPane();
            }
        }
    }

    /// <summary>
    /// Opens a team conversation in the Support tab. The origin filter and the query are reset
    /// first, so the detail view cannot land under a stale filter.
    /// </summary>
    private void OpenTeamConversationInTickets(Guid id)
    {
        _ticketOrigin = AdminTicketOrigin.All;
        _ticketQuery = new TicketQueueQuery(null, false, null);
        SelectTab("Support");
        SelectTeamConversation(id);
    }

    private void SelectTeamConversation(Guid id)
    {
        // Clears the Isle and Discord ticket selection and its detail state, so the panes render
        // this team conversation rather than a leftover ticket.
        _selectedTicket = null;
        _ticketDetailFor = null;
        _ticketDetail = null;
        _ticketDetailError = null;
        _selectedDiscordTicket = null;
        // Reselecting the same conversation keeps the unsent draft. Switching to another
        // conversation discards it.
        if (_selectedTeamConversation != id) _teamReplyDraft = "";
        _selectedTeamConversation = id;

        // Marks read only when the cached entry says staff have unread messages. Before the inbox
        // loads, nothing is marked.
        if (SelectedTeamConversation is { UnreadForStaff: true })
            _ = MarkTeamConversationReadAsync(id);

        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
    }

    private async Task MarkTeamConversationReadAsync(Guid id)
    {
        ApiResult<OverlayAdminConversationDto> result = await _api.ReadAdminConversationAsync(id, _closed.Token);
        // A successful mark forces a reload so the unread badge disappears. A failed mark is
        // ignored.
        if (result.Ok) LoadTeamInbox(true);
    }

    private Button TeamTicketRow(AdminTicketItem item)
    {
        var content = new StackPanel();

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = item.DisplayNumber,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminMonoFont"),
            FontSize = 11,
            Foreground = ResBrush("AdminMutedTextBrush"),
        });
        var stamp = new TextBlock
        {
            Text = RelativeTime(item.LastActivity?.ToString("O")),
            FontSize = 11,
            Foreground = ResBrush("AdminMutedTextBrush"),
        };
        Grid.SetColumn(stamp, 1);
        head.Children.Add(stamp);
        content.Children.Add(head);

        content.Children.Add(new TextBlock
        {
            Text = item.Subject,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ResBrush("AdminHeadingTextBrush"),
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = item.Subject,
        });

        // Joins the player name (or the Steam id when the name is null) and the category label.
        // Blank parts are dropped first, so no dangling separator appears. When both are blank the
        // line is left out.
        string meta = string.Join(" · ",
            new[] { item.PlayerName ?? item.PlayerSteamId, item.CategoryLabel }
                .Where(v => !string.IsNullOrWhiteSpace(v)));
        if (meta.Length > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        var badges = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        badges.Children.Add(TeamStatusBadge(item.StatusKey));
        badges.Children.Add(StatusBadge(BadgeKind.Neutral, Loc.T("AdminTicket_FromTeamBadge")));
        if (item.Unread) badges.Children.Add(StatusBadge(BadgeKind.Accent, Loc.T("AdminTicket_NewReply")));
        content.Children.Add(badges);

        // The row counts as selected when the selected id, turned into a queue key by
        // AdminTicketInbox.TeamKey, equals this item's key.
        bool selected = _selectedTeamConversation is { } sel && AdminTicketInbox.TeamKey(sel) == item.Key;
        var button = new Button
        {
            Content = content,
            Style = Res("AdminRowButtonStyle"),
            Tag = selected ? "selected" : null,
            Padding = new Thickness(12, 10, 12, 8),
        };
        AutomationProperties.SetAutomationId(button, $"AdminTeamTicket_{item.DisplayNumber}");
        button.Click += (_, _) =>
        {
            // Expects the key to start with the five-character "team:" prefix and parses the rest
            // as an "N" format Guid (32 hex digits, no dashes). A key that does not parse makes
            // the click do nothing.
            string suffix = item.Key["team:".Length..];
            if (Guid.TryParseExact(suffix, "N", out Guid convId)) SelectTeamConversation(convId);
        };
        return button;
    }

    private Border TeamStatusBadge(string? status)
    {
        // Only "waiting_staff" and "closed" get their own colour. Any other value, including null,
        // shows as Accent. A null status also uses the waiting_player text.
        BadgeKind kind = status switch
        {
            "waiting_staff" => BadgeKind.Warning,
            "closed" => BadgeKind.Disabled,
            _ => BadgeKind.Accent,
        };
        return StatusBadge(kind, Loc.T("AdminTeam_Status_" + (status ?? "waiting_player")));
    }

    private void RenderTeamThreadHeader(StackPanel header, Grid titleRow, OverlayAdminConversationDto? c)
    {
        if (c == null) return;

        // Inserted at index 0 so the title comes before whatever titleRow already holds. The
        // number is padded to four digits, so 7 gives "T-0007" and 12345 stays "T-12345".
        titleRow.Children.Insert(0, new TextBlock
        {
            Text = $"T-{c.Number:0000} · {c.Subject}",
            Style = Res("AdminPageTitleStyle"),
            FontSize = 18,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = c.Subject,
        });

        string meta = string.Join(" · ",
            new[] { c.PlayerName ?? c.PlayerSteamId, c.CategoryLabel }
                .Where(v => !string.IsNullOrWhiteSpace(v)));
        if (meta.Length > 0)
        {
            header.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 12.5,
                Foreground = ResBrush("AdminBodyTextBrush"),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        var badges = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        badges.Children.Add(TeamStatusBadge(c.Status));
        badges.Children.Add(StatusBadge(BadgeKind.Neutral, Loc.T("AdminTicket_OpenedByTeam")));
        badges.Children.Add(new TextBlock
        {
            Text = string.Format(AdminText.TicketCreated,
                RelativeTime(c.CreatedAt.ToString("O"))),
            FontSize = 11.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 4),
        });
        header.Children.Add(badges);

        header.Children.Add(new Border
        {
            Height = 1,
            Background = ResBrush("AdminDividerBrush"),
            Margin = new Thickness(0, 12, 0, 0),
        });
    }

    private void RenderTeamThreadBody()
    {
        // Nothing is drawn until the thread body panel exists.
        if (_threadBody == null) return;

        OverlayAdminConversationDto? c = SelectedTeamConversation;
        if (c == null)
        {
            // Shows placeholder rows while a fetch is running or before any inbox has loaded. The
            // "no ticket selected" empty state appears only once a loaded list lacks the
            // selection.
            if (_teamInboxLoading || _teamInbox == null)
            {
                LoadingRows(4, 72);
                return;
            }

            EmptyState(AdminText.NoTicketSelected, AdminText.NoTicketSelectedHint);
            return;
        }

        foreach (OverlayAdminConversationMessageDto m in c.Messages)
        {
            // Only the exact author type "staff" is treated as the team. Every other value is
            // drawn as the player.
            bool staff = m.AuthorType == "staff";
            var stack = new StackPanel();

            var meta = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            meta.Inlines.Add(new System.Windows.Documents.Run((staff ? AdminText.SenderStaff : AdminText.SenderPlayer).ToUpperInvariant())
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = 10.5,
                Foreground = staff
                    ? (System.Windows.Media.Brush)Resources["AdminAccent"]
                    : ResBrush("AdminMutedTextBrush"),
            });
            meta.Inlines.Add(new System.Windows.Documents.Run(
                "   " + (staff ? Loc.T("AdminTeam_AuthorTeam") : c.PlayerName ?? c.PlayerSteamId)
                + " · " + FormatTime(m.CreatedAt.ToString("O")))
            { Foreground = ResBrush("AdminMutedTextBrush") });
            stack.Children.Add(meta);

            stack.Children.Add(new TextBlock
            {
                Text = m.Body,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 19,
                Foreground = ResBrush("AdminHeadingTextBrush"),
            });

            // Staff bubbles are indented from the left and get an accent left border. Player
            // bubbles are indented from the right and have no border.
            var bubble = new Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 12),
                Background = ResBrush(staff ? "AdminStaffMessageBrush" : "AdminPlayerMessageBrush"),
                BorderBrush = staff
                    ? (System.Windows.Media.Brush)Resources["AdminAccent"]
                    : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(staff ? 2 : 0, 0, 0, 0),
                Margin = staff ? new Thickness(48, 0, 0, 12) : new Thickness(0, 0, 48, 12),
            };
            _threadBody.Children.Add(bubble);
        }

        if (c.Messages.Count == 0) Help(AdminText.TicketNoMessages);

        // The scroll is deferred to Loaded priority so the new bubbles are laid out before
        // ScrollToEnd measures the content.
        _threadScroll?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => _threadScroll.ScrollToEnd()));
    }

    private void RenderTeamReplyComposer()
    {
        if (_replyHost == null) return;

        OverlayAdminConversationDto? c = SelectedTeamConversation;
        // A closed conversation gets its own signature, so the composer is rebuilt when the
        // status changes between open and closed.
        string? signature = c == null ? null : c.Status == "closed" ? $"team:{c.Id}:closed" : $"team:{c.Id}";
        // Skips the rebuild when the signature is unchanged and the host's content matches it:
        // content is present for a conversation, absent for none. The existing text box is then
        // left in place; a cleared host or a changed signature forces a rebuild.
        if (signature == _replyComposerFor && signature != null == (_replyHost.Content != null)) return;
        _replyComposerFor = signature;
        _replyHost.Content = null;
        if (c == null) return;

        var box = new StackPanel();
        box.Children.Add(new Border
        {
            Height = 1,
            Background = ResBrush("AdminDividerBrush"),
            Margin = new Thickness(0, 0, 0, 12),
        });

        if (c.Status == "closed")
        {
            box.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminTicket_TeamClosedHint"),
                FontSize = 12,
                Foreground = ResBrush("AdminMutedTextBrush"),
            });
            _replyHost.Content = box;
            return;
        }

        // Seeded from _teamReplyDraft, so a rebuilt composer brings back text typed earlier.
        TextBox? reply = TextArea(_teamReplyDraft, height: 84);
        reply.MaxWidth = double.PositiveInfinity;
        reply.HorizontalAlignment = HorizontalAlignment.Stretch;
        reply.MaxLength = 4000;
        reply.TextChanged += (_, _) =>
        {
            // Keeps the draft current on every keystroke and clears any earlier validation error
            // as soon as the text changes.
            _teamReplyDraft = reply.Text;
            AdminFieldError.Show(reply, null);
        };
        box.Children.Add(reply);

        var send = ApplyButton(Loc.T("AdminTeam_Send"),
            async () =>
            {
                // Whitespace-only input shows a field error and sends no request.
                if (string.IsNullOrWhiteSpace(reply.Text))
                {
                    AdminFieldError.Show(reply, AdminText.MessageEmpty);
                    return;
                }
                ApiResult<OverlayAdminConversationDto> result =
                    await _api.ReplyAdminConversationAsync(c.Id, reply.Text, _closed.Token);
                if (!result.Ok)
                {
                    ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), true);
                    return;
                }
                // The draft is cleared only after a successful send. On failure the typed text
                // stays in the box.
                _teamReplyDraft = "";
                ReplaceTeamConversation(result.Value);
                ToastWindow.ShowMessage(this, AdminText.ReplySent, false);
            });
        send.HorizontalAlignment = HorizontalAlignment.Right;
        send.Margin = new Thickness(0, 8, 0, 0);
        send.ToolTip = Loc.T("AdminUi_Composer_SendShortcut");
        reply.PreviewKeyDown += (_, e) =>
        {
            // Only Ctrl+Enter sends. Enter without Control is left for the text box to handle.
            if (e.Key != System.Windows.Input.Key.Enter
                || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
                return;
            e.Handled = true;
            // Respects the send button's enabled state rather than calling the API directly.
            if (send.IsEnabled) send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        box.Children.Add(send);

        _replyHost.Content = box;
    }

    private void ReplaceTeamConversation(OverlayAdminConversationDto? updated)
    {
        if (updated != null && _teamInbox != null)
        {
            // Swaps the updated conversation in by id and keeps the list order. With a null result
            // or an unloaded inbox the cache is left as it is.
            _teamInbox = _teamInbox.Select(c => c.Id == updated.Id ? updated : c).ToList();
        }
        // Clearing the signature forces the composer to rebuild, so it picks up the cleared draft
        // or a changed status.
        _replyComposerFor = null;
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
        // Forces a fresh fetch so the cached list matches the server after the local swap.
        LoadTeamInbox(true);
    }
}
