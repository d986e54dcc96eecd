/*
 * Builds the support thread view for the selected ticket: its header, its message list with the
 * audit trail, its reply composer and its management actions. RenderThreadPane drives a refresh:
 * it redraws the header and the composer, then fills _threadBody. Team conversations and Discord
 * tickets go to their own renderers before the ticket path is reached. Ticket data is read from
 * _ticketDetail only while _ticketDetailFor equals _selectedTicket, so detail loaded for an
 * earlier selection is never shown. Hiding a message and sending a reply both check capabilities,
 * call AdminSessionHost and then report the result.
 */
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    // Thread pane chrome: ticket number with subject, the player and category
    // line, and the ticket's facts under a hairline.
    private void RenderThreadHeader()
    {
        // Without a header host there is nothing to draw into, so the method returns before it
        // builds any elements.
        if (_threadHeader is null)
            return;
        var root = new StackPanel();
        // Column 0 is star-sized for the title and column 1 is auto-sized for the management
        // toggle, so a long title is trimmed rather than pushing the toggle away.
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(top);
        // On narrow widths the queue is a drawer; management is always reachable
        if (_supportNarrow && (_selectedTicket is not null || _selectedTeamConversation is not null || _selectedDiscordTicket is not null))
        {
            // Only shown on narrow widths with some thread selected; the glyph and label follow
            // _manageDrawerOpen, and a click asks SetDrawer for the opposite state.
            var manageToggle = new Button
            {
                Style = Res("AdminSecondaryButtonStyle"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            };
            var manageToggleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            manageToggleStack.Children.Add(Glyph(_manageDrawerOpen ? "\uE89F" : "\uE8A0", 12, ResBrush("AdminBodyTextBrush")));
            manageToggleStack.Children.Add(new TextBlock
            {
                Text = _manageDrawerOpen ? AdminText.HideManagement : AdminText.ShowManagement,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            manageToggle.Content = manageToggleStack;
            manageToggle.Click += (_, _) => SetDrawer(!_manageDrawerOpen);
            Grid.SetColumn(manageToggle, 1);
            top.Children.Add(manageToggle);
        }
        // Content is assigned before the branches, so the team and Discord renderers add to root
        // and top while they are already on screen.
        _threadHeader.Content = root;

        if (_selectedTeamConversation is not null)
        {
            RenderTeamThreadHeader(root, top, SelectedTeamConversation);
            return;
        }
        if (_selectedDiscordTicket is not null)
        {
            RenderDiscordThreadHeader(root, top);
            return;
        }
        if (_selectedTicket is null)
            return;
        var row = SelectedQueueRow;
        // Detail counts only if it was loaded for this ticket; otherwise it is null and the header
        // falls back to the queue row and the raw ticket id.
        var detail = _ticketDetailFor == _selectedTicket ? _ticketDetail : null;
        // Detail number 7 gives "0007"; with no detail, an id of "42" pads to "0042", and PadLeft
        // leaves longer ids such as "12345" unchanged.
        var number = detail?.Number.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)
            ?? _selectedTicket.PadLeft(4, '0');
        // Inserted at index 0 and left in the default column 0. With no queue row the title is
        // just "#0042"; otherwise the subject follows and is also set as the tooltip, because the
        // title can be trimmed.
        top.Children.Insert(0, new TextBlock
        {
            Text = row is null ? "#" + number : "#" + number + " · " + row.Subject,
            Style = Res("AdminPageTitleStyle"),
            FontSize = 18,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            ToolTip = row?.Subject,
        });
        // The player name and the category are joined, with the detail's category taking
        // precedence over the row's, and blank parts are dropped; if only "Ann" is known the line
        // reads "Ann" with no separator, and if both are missing no line is added.
        var link = string.Join(" · ", new[] { row?.PlayerName, detail?.CategoryLabel ?? row?.CategoryLabel }
            .Where(v => !string.IsNullOrWhiteSpace(v)));
        if (link.Length > 0)
            root.Children.Add(new TextBlock
            {
                Text = link,
                FontSize = 12.5,
                Foreground = ResBrush("AdminBodyTextBrush"),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            });
        // While detail is missing, because it is still loading or failed to load, the header ends
        // with just the hairline, so the pane keeps its separator.
        if (detail is null)
        {
            root.Children.Add(new Border
            {
                Height = 1,
                Background = ResBrush("AdminDividerBrush"),
                Margin = new Thickness(0, 12, 0, 0),
            });
            return;
        }
        var facts = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        facts.Children.Add(TicketStatusBadge(detail.Status, AdminText.TicketStatusLabel(detail.Status)));
        // Only the exact priority value "urgent" gets the Danger badge; any other value, including
        // unknown ones, gets Enabled.
        facts.Children.Add(StatusBadge(detail.Priority == "urgent" ? BadgeKind.Danger : BadgeKind.Enabled,
            AdminText.PriorityLabel(detail.Priority)));
        var created = string.Format(AdminText.TicketCreated, RelativeTime(detail.CreatedAt));
        // The reopen count is added only when it is positive, so a ticket never reopened shows
        // just the creation time.
        if (detail.ReopenedCount > 0)
            created += " · " + Loc.F("AdminUi_Support_ReopenedCount", detail.ReopenedCount);
        facts.Children.Add(new TextBlock
        {
            Text = created,
            FontSize = 11.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 4),
        });
        // An empty assignee list shows the "nobody assigned" text; otherwise the names are joined
        // with commas.
        facts.Children.Add(new TextBlock
        {
            Text = detail.Assignees.Count == 0
                ? AdminText.TicketNobodyAssigned
                : string.Format(AdminText.TicketAssigned, string.Join(", ", detail.Assignees.Select(a => a.Name))),
            FontSize = 11.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        });
        root.Children.Add(facts);
        root.Children.Add(new Border
        {
            Height = 1,
            Background = ResBrush("AdminDividerBrush"),
            Margin = new Thickness(0, 12, 0, 0),
        });
    }

    private void RenderThreadPane()
    {
        // Without a body host the header and composer are not refreshed either, because the whole
        // method returns here.
        if (_threadBody is null)
            return;
        // The header and composer are redrawn on every refresh; the composer may skip its rebuild
        // when its signature is unchanged.
        RenderThreadHeader();
        RenderReplyComposer();
        // The body is cleared and _cardTargets is reset to hold exactly this panel until the
        // finally block pops it.
        _threadBody.Children.Clear();
        _cardTargets.Clear();
        _cardTargets.Push(_threadBody);
        try
        {
            // A team conversation wins over a Discord ticket, and both win over a support ticket,
            // if more than one selection is set.
            if (_selectedTeamConversation is not null)
            {
                RenderTeamThreadBody();
                return;
            }
            if (_selectedDiscordTicket is not null)
            {
                RenderDiscordThreadBody();
                return;
            }
            if (_selectedTicket is null)
            {
                EmptyState(AdminText.NoTicketSelected, AdminText.NoTicketSelectedHint, "\uE8BD");
                return;
            }
            // Loading rows appear when the stored detail belongs to another ticket, or when no
            // detail exists yet and a load for this ticket is recorded as running.
            if (_ticketDetailFor != _selectedTicket
                || (_ticketDetail is null && _ticketLoadingFor == _selectedTicket))
            {
                LoadingRows(4, 72);
                return;
            }
            // Reached when the load for this ticket finished without detail; an error notice with
            // a retry action is shown.
            if (_ticketDetail is not { } d)
            {
                StateNotice(_ticketDetailError, () =>
                {
                    // Clearing _ticketDetailFor makes the first check above true, so the re-render
                    // right after BeginTicketLoad shows loading rows instead of the old error.
                    _ticketDetailFor = null;
                    BeginTicketLoad(_selectedTicket);
                    RenderThreadPane();
                });
                Help(AdminText.TicketNeedsInternalId);
                return;
            }
            // Hiding needs the capability to be verified and writable, and also needs both the
            // session-level and the ticket-level owner flags; it is computed once for all
            // messages.
            var canHide = Can(AdminCapability.HideTicketMessage) && IsAldaDexOwner && d.IsOwner;
            foreach (var m in d.Messages)
                _threadBody.Children.Add(MessageBlock(d, m, canHide));
            // The empty hint is added after the (empty) loop, so it takes the place of the message
            // list.
            if (d.Messages.Count == 0)
                Help(AdminText.TicketNoMessages);
            // Append-only audit trail, collapsed by default
            if (d.Audit.Count > 0)
            {
                // Each audit entry becomes a grid row with a fixed 120-pixel time column and a
                // wrapping "actor text" column.
                var a = new StackPanel { Margin = new Thickness(0, S4, 0, 0) };
                foreach (var ae in d.Audit)
                {
                    var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(new TextBlock
                    {
                        Text = FormatTime(ae.CreatedAt),
                        FontSize = 11,
                        Foreground = ResBrush("AdminMutedTextBrush"),
                    });
                    var what = new TextBlock
                    {
                        Text = $"{ae.ActorName} {ae.Text}",
                        FontSize = 11.5,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Foreground = ResBrush("AdminBodyTextBrush"),
                    };
                    Grid.SetColumn(what, 1);
                    row.Children.Add(what);
                    a.Children.Add(row);
                }
                // The header shows the entry count, and the expander starts collapsed so the audit
                // does not push messages out of view.
                _threadBody.Children.Add(new Expander
                {
                    Header = string.Format(AdminText.Audit, d.Audit.Count),
                    Content = a,
                    IsExpanded = false,
                    Margin = new Thickness(0, S4, 0, 0),
                });
            }
            // The scroll is queued at Loaded priority so that it runs after the new children are
            // laid out; the view then lands on the latest message. Only the ticket path gets here.
            if (_threadScroll is not null)
                _threadScroll.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => _threadScroll.ScrollToEnd()));
        }
        finally
        {
            // Runs on every early return and on exceptions, so _cardTargets does not keep this
            // panel after the render.
            _cardTargets.Pop();
        }
    }

    /// <summary>
    /// Parses with RoundtripKind and converts to local time, then formats with German culture: an
    /// entry from today shows only "HH:mm", as in 09:05, and older ones add day and month. Text
    /// that does not parse is returned unchanged.
    /// </summary>
    private static string FormatTime(string iso)
        => DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime().ToString(
                t.ToLocalTime().Date == DateTime.Today ? "HH:mm" : "dd.MM. HH:mm",
                System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
            : iso;

    /// <summary>
    /// Returns false when there is no session host, because the null result does not equal
    /// Verified; otherwise both the verified state and CanWrite must hold.
    /// </summary>
    private bool Can(AdminCapability capability)
        => AdminSessionHost?.Capabilities.GetValueOrDefault(capability) == AdminCapabilityState.Verified
           && CanWrite(capability);

    // One ticket message. Player messages sit left, staff messages and
    // internal notes are indented with a left accent border; internal notes
    // get the warning colour. The short time is always visible in the head
    // line. Hiding is a hover action in the head line.
    private FrameworkElement MessageBlock(
        TicketDetailState ticket, TicketMessage m, bool canHide)
    {
        // A hidden message renders as a muted, visibly marked line.
        if (m.Hidden)
        {
            // A hidden message keeps only a muted italic summary line; a sender of "staff" is
            // indented 48 from the left, and any other sender is indented 48 from the right.
            return new TextBlock
            {
                Text = $"{AdminText.MessageHidden} · {m.SenderName} · {FormatTime(m.CreatedAt)}",
                FontSize = 11.5,
                FontStyle = System.Windows.FontStyles.Italic,
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = m.Sender == "staff"
                    ? new Thickness(48, 0, 0, 12)
                    : new Thickness(0, 0, 48, 12),
            };
        }
        var staff = m.Sender == "staff";
        var when = FormatTime(m.CreatedAt);
        // The internal-note label takes precedence over the staff label, so an internal note never
        // reads as a public staff reply.
        var who = m.Internal ? AdminText.InternalNote : staff ? AdminText.SenderStaff : AdminText.SenderPlayer;
        var stack = new StackPanel();
        // The role label + sender + short time is the always-visible identity
        // line for every message.
        var head = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headLine = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        };
        // The role label is uppercased with the UI culture and coloured by role: warning for
        // internal notes, accent for staff, muted for players.
        headLine.Inlines.Add(new System.Windows.Documents.Run(who.ToUpper(Alvefen.Overlay.Services.Loc.Culture))
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 10.5,
            Foreground = m.Internal ? ResBrush("AdminWarningBrush")
                : staff ? (Brush)Resources["AdminAccent"] : ResBrush("AdminMutedTextBrush"),
        });
        // Three spaces separate the role label from the sender and time within the same line.
        headLine.Inlines.Add(new System.Windows.Documents.Run("   " + m.SenderName + " · " + when)
        {
            Foreground = ResBrush("AdminMutedTextBrush"),
        });
        head.Children.Add(headLine);
        stack.Children.Add(head);
        // The body is skipped when it is null or empty, so a message with only an attachment shows
        // the head line and the attachment line.
        if (!string.IsNullOrEmpty(m.Body))
            stack.Children.Add(new TextBlock
            {
                Text = m.Body,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 19,
                Foreground = ResBrush("AdminHeadingTextBrush"),
            });
        // The attachment line appears whenever FileId is set; a missing FileName falls back to a
        // localized placeholder.
        if (m.FileId is not null)
        {
            // Sent attachment as a plain text line (no pill, no button)
            var line = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = AdminText.AttachmentTooltip,
            };
            line.Children.Add(Glyph("\uE723", 12));
            line.Children.Add(new TextBlock
            {
                Text = AdminText.Attachment + ": "
                    + (m.FileName ?? Alvefen.Overlay.Services.Loc.T("AdminUi_Support_FileFallback")),
                FontSize = 12,
                Foreground = ResBrush("AdminBodyTextBrush"),
                Margin = new Thickness(8, 0, 0, 0),
            });
            stack.Children.Add(line);
        }
        // Internal notes and staff messages get a 2-pixel left border and a 48 left indent, while
        // player messages get no border and a 48 right indent, which puts the two sides on
        // opposite edges.
        var border = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 12),
            Background = ResBrush(m.Internal
                ? "AdminInternalNoteBrush" : staff ? "AdminStaffMessageBrush" : "AdminPlayerMessageBrush"),
            BorderBrush = m.Internal ? ResBrush("AdminWarningBrush")
                : staff ? (Brush)Resources["AdminAccent"] : Brushes.Transparent,
            BorderThickness = new Thickness(m.Internal || staff ? 2 : 0, 0, 0, 0),
            Margin = staff || m.Internal
                ? new Thickness(48, 0, 0, 12) : new Thickness(0, 0, 48, 12),
        };
        // The hide button fades in while the pointer is over the message.
        if (canHide)
        {
            // The button starts fully transparent but stays in the layout of head column 1, so its
            // fade does not shift the head line.
            var hide = new Button
            {
                Content = AdminText.HideMessage,
                Style = Res("AdminGhostButtonStyle"),
                Height = S5,
                FontSize = 11.5,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(8, -2, -6, 0),
                Opacity = 0,
                ToolTip = AdminText.HideMessageTitle,
            };
            hide.Click += async (_, _) =>
            {
                // The confirmation comes first and the capability Guard runs after it, just before
                // the call; the target and owner flag are the ones captured when this message
                // block was built.
                if (!ConfirmDialogWindow.Ask(
                        this,
                        AdminText.HideMessageTitle,
                        string.Format(AdminText.HideMessageConfirm, m.SenderName),
                        AdminText.HideMessage,
                        AdminText.Cancel))
                    return;
                if (!Guard(AdminCapability.HideTicketMessage)) return;
                var result = await AdminSessionHost!.HideTicketMessageAsync(
                    ticket.Target, m.Id, ticket.IsOwner, _closed.Token);
                await ReportTicketWriteResultAsync(result, AdminText.MessageHiddenToast);
            };
            Grid.SetColumn(hide, 1);
            head.Children.Add(hide);
            // Pointer entry fades the button in over 120 ms.
            border.MouseEnter += (_, _) =>
                hide.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        1, TimeSpan.FromMilliseconds(120)));
            border.MouseLeave += (_, _) =>
            {
                // On pointer exit the button stays visible while it has keyboard focus, so a
                // focused button does not fade away.
                if (!hide.IsKeyboardFocused)
                    hide.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(
                            0, TimeSpan.FromMilliseconds(120)));
            };
            // Focus fades the button in, so moving to it with the keyboard reveals it without the
            // pointer.
            hide.GotKeyboardFocus += (_, _) =>
                hide.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(
                        1, TimeSpan.FromMilliseconds(120)));
        }
        return border;
    }

    private void RenderReplyComposer(bool force = false)
    {
        if (_replyHost is null)
            return;
        if (_selectedTeamConversation is not null)
        {
            RenderTeamReplyComposer();
            return;
        }
        if (_selectedDiscordTicket is not null)
        {
            RenderDiscordReplyComposer();
            return;
        }
        // Detail is used only when it belongs to the selected ticket, as in the header.
        var detail = _selectedTicket is not null && _ticketDetailFor == _selectedTicket
            ? _ticketDetail : null;
        var canWrite = detail is not null && Can(AdminCapability.StaffReply);
        // The signature combines the ticket id and the internal flag, for example "15|False", and
        // is null when no reply may be written.
        var signature = canWrite ? $"{detail!.TicketId}|{_replyInternal}" : null;
        // Keystrokes never rebuild the composer; it stays while its identity
        // (ticket + internal flag) is unchanged.
        if (!force && signature == _replyComposerFor
            && (signature is not null) == (_replyHost.Content is not null))
            return;
        // The check above also rebuilds when host content and signature disagree, such as a
        // non-null signature with an empty host. The new signature is stored before the host is
        // cleared.
        _replyComposerFor = signature;
        _replyHost.Content = null;
        // Without write permission or loaded detail the host stays empty.
        if (!canWrite)
            return;
        // The target is captured at build time, so Send posts to the ticket this composer was
        // built for.
        var target = detail!.Target;

        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = ResBrush("AdminDividerBrush"),
            Margin = new Thickness(0, 0, 0, 12),
        });
        // The box is seeded from _replyDraft and writes every change back to it, so the text
        // survives rebuilds such as the public/internal switch.
        var reply = TextArea(_replyDraft, double.NaN, 84);
        reply.MaxWidth = double.PositiveInfinity;
        reply.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Internal mode is marked by the warning border on the text box.
        if (_replyInternal)
            reply.BorderBrush = ResBrush("AdminWarningBrush");
        reply.TextChanged += (_, _) => _replyDraft = reply.Text;
        stack.Children.Add(reply);

        var bar = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Switching mode changes the signature and forces a rebuild; the draft text is kept
        // through _replyDraft.
        var switcher = Segments(
            new[] { ("public", AdminText.ReplyPublic), ("internal", AdminText.ReplyInternal) },
            _replyInternal ? "internal" : "public",
            v =>
            {
                _replyInternal = v == "internal";
                RenderReplyComposer(true);
            });
        switcher.Margin = new Thickness(0);
        bar.Children.Add(switcher);
        var hint = new TextBlock
        {
            Text = AdminText.ReplyAttachmentHint,
            FontSize = 11,
            Foreground = ResBrush("AdminMutedTextBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            ToolTip = AdminText.ReplyAttachmentHint,
            Margin = new Thickness(12, 0, 12, 0),
        };
        Grid.SetColumn(hint, 1);
        bar.Children.Add(hint);
        // Send passes the Guard, then posts the current draft and mode. On success it clears the
        // draft and rebuilds to empty the box. It invalidates the selected ticket's page state
        // whether or not the reply succeeded, then reports the result.
        var send = ApplyButton(AdminText.Send, async () =>
        {
            if (!Guard(AdminCapability.StaffReply)) return;
            var result = await AdminSessionHost!.StaffReplyAsync(target, _replyDraft, _replyInternal, _closed.Token);
            if (result.Success)
            {
                _replyDraft = "";
                RenderReplyComposer(true);
            }
            AdminSessionHost.InvalidatePageState($"tickets/{_selectedTicket}");
            await ReportTicketWriteResultAsync(result, _replyInternal ? AdminText.InternalNoteAdded : AdminText.ReplySent);
        }, "AdminPrimaryButtonStyle");
        send.Margin = new Thickness(0);
        send.ToolTip = Alvefen.Overlay.Services.Loc.T("AdminUi_Composer_SendShortcut");
        Grid.SetColumn(send, 2);
        bar.Children.Add(send);
        // Enter sends, Shift+Enter inserts a newline; send is availability-gated
        reply.PreviewKeyDown += (_, e) =>
        {
            // Enter without Shift is marked handled so no newline is inserted, and it raises the
            // button's own Click, so it goes through the same handler; a disabled Send leaves
            // Enter as a normal newline.
            if (e.Key == System.Windows.Input.Key.Enter
                && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0
                && send.IsEnabled)
            {
                e.Handled = true;
                send.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        };
        stack.Children.Add(bar);
        _replyHost.Content = stack;
    }

    // Ticket actions render into the management pane, or into its drawer on
    // narrow widths.
    private void RenderManagementPane()
    {
        // Both hosts must exist, since both are cleared on every render.
        if (_manageBody is null || _manageDrawerBody is null)
            return;
        // Both panes are emptied so that changing width never leaves stale actions in the pane
        // that is no longer used.
        _manageBody.Children.Clear();
        _manageDrawerBody.Children.Clear();
        // The narrow layout renders actions into the drawer and the wide layout into the side
        // pane.
        var target = _supportNarrow ? _manageDrawerBody : _manageBody;
        _cardTargets.Clear();
        _cardTargets.Push(target);
        try
        {
            RenderTicketActions();
        }
        finally
        {
            // The finally block pops the pushed target even when RenderTicketActions throws.
            _cardTargets.Pop();
        }
    }
}
