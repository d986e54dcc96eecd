/*
 * Wires the admin panel's server overview and ticket views: a capability refresh, the game-agent
 * status card, a 30-second overview redraw timer, ticket search and urgent filtering,
 * hover-revealed row buttons, copy buttons, and the reply composers for tickets and team
 * conversations. Handlers close over the controls passed in and keep typed text in window fields
 * such as _replyDraft and _teamReplyDraft. Ticket writes pass a Guard capability check before
 * calling AdminSessionHost and report through ReportTicketWriteResultAsync, while team replies go
 * through _api and toast errors directly. Work tied to a LatestRequestGate ticket has no visible
 * effect once that ticket is no longer current.
 */
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

/// <summary>Standalone AldaDex Admin authority shell; this is not Team/Social.</summary>
public partial class AdminPanelWindow
{
    /// <summary>
    /// WaitAsync with the ticket token only stops this method from waiting when the ticket is
    /// superseded; the refresh itself runs on the window-close token. Cancellation from either
    /// source is swallowed.
    /// </summary>
    private async Task RefreshSessionOverviewCapabilityAsync(LatestRequestGate.RequestTicket ticket)
    {
        try
        {
            var before = CapabilitySnapshot();
            await AdminSessionHost.RefreshServerCapabilitiesAsync("overview", _closed.Token).WaitAsync(ticket.Token);
            // Both checks are needed: a stale ticket must not redraw over a newer view, and an
            // unchanged capability snapshot means there is nothing new to show.
            if (ticket.IsCurrent && CapabilitySnapshot() != before)
            {
                ShowServerSection();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Redraws every 30 seconds while the ticket is current, the window is open and Server/Overview
    /// is still selected; once any of these fails, the next tick stops the timer instead of
    /// redrawing.
    /// </summary>
    private void RenderSessionTimerOverview(
        LatestRequestGate.RequestTicket ticket,
        Action redraw)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Send)
        {
            Interval = TimeSpan.FromSeconds(30),
        };
        timer.Tick += (_, _) =>
        {
            if (!ticket.IsCurrent || _closed.IsCancellationRequested || _tab != "Server" ||
                _serverGroup != "Overview")
            {
                timer.Stop();
                return;
            }

            redraw();
        };
        timer.Start();
        _adminTimers.Add(timer);
    }

    private void RenderGameAgentOverview(GameAgentIngameAdminStatusDto? status)
    {
        var slot = new StackPanel();
        var card = new Border
        {
            Style = Res("AdminPanelStyle"),
            Child = slot,
            Margin = new Thickness(0, 0, 0, S5),
            Padding = new Thickness(18, S4, 18, 8),
        };
        AutomationProperties.SetAutomationId(card, "AdminServerGameAgent");
        CurrentTarget.Children.Add(card);

        slot.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminUi_ServerOverview_GameAgent"),
            Style = Res("AdminSectionTitleStyle"),
            Margin = new Thickness(0, 0, 0, 12),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The body is pushed onto _cardTargets and popped in finally, so the stack stays balanced
        // even on the early return for a null status.
        _cardTargets.Push(slot);
        try
        {
            // A null status shows two loading placeholder rows instead of metrics.
            if (status is null)
            {
                LoadingRows(2, 30);
                return;
            }

            // Three cases: not paired gives the not-paired text with a Neutral badge, paired and
            // connected gives Online, and paired but disconnected gives Offline.
            var connection = !status.Paired ? Loc.T("AdminUi_ServerOverview_AgentNotPaired")
                : status.Connected ? Loc.T("AdminUi_ServerOverview_AgentConnected")
                : Loc.T("AdminUi_ServerOverview_AgentDisconnected");
            MetricRow(Loc.T("AdminUi_ServerOverview_AgentConnection"), connection,
                !status.Paired ? BadgeKind.Neutral : status.Connected ? BadgeKind.Online : BadgeKind.Offline);
            // The in-game admin row appears only for a paired, supported agent; until ReportedAt
            // is set it shows the waiting text, otherwise Present and Desired are formatted into
            // the value.
            if (status.Paired && status.Supported)
            {
                MetricRow(Loc.T("AdminUi_ServerOverview_AgentIngameAdmins"),
                    status.ReportedAt is not null
                        ? Loc.F("AdminUi_ServerOverview_AgentAdminsValue", status.Present, status.Desired)
                        : Loc.T("AdminUi_ServerOverview_AgentWaiting"));
            }
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    private void WireTicketSearch(TextBlock searchHint)
    {
        void UpdateSearchHint() =>
            searchHint.Visibility = string.IsNullOrEmpty(_ticketSearch.Text) ? Visibility.Visible : Visibility.Collapsed;

        // Restarting the timer on each keystroke pushes its tick back, so it fires only after
        // typing pauses. The hint shows only while the box is empty.
        _ticketSearch.TextChanged += (_, _) =>
        {
            UpdateSearchHint();
            _ticketSearchTimer.Stop();
            _ticketSearchTimer.Start();
        };
        // Builds a modified copy of the current query; a null IsChecked counts as false.
        _ticketUrgent.Click += (_, _) =>
            ApplyQueueQuery(_ticketQuery with { UrgentOnly = _ticketUrgent.IsChecked.GetValueOrDefault() });
    }

    private TextBox VitalPercentBox(double value, double max)
    {
        var box = AdminNumber.Numeric(InputBox(PlayerCharacterRules.VitalPercentPrefill(value, max), 96));
        // When the maximum is not known, the box is disabled and the tooltip gives the reason.
        if (!PlayerCharacterRules.IsKnownMax(max))
        {
            box.IsEnabled = false;
            box.ToolTip = AdminText.VitalPercentUnavailable;
        }

        return box;
    }

    /// <summary>
    /// The boxes themselves are captured, not their text, so the values are read when the returned
    /// action runs.
    /// </summary>
    private Func<Task> SaveVitalsAction(
        string steamId,
        CharacterDto character,
        TextBox healthBox,
        TextBox hungerBox,
        TextBox thirstBox) =>
        () => SetVitalsAsync(steamId, character, healthBox, hungerBox, thirstBox);

    private async void HideTicketMessage(TicketMessage message, TicketDetailState state)
    {
        // The confirmation comes before the capability check, so a missing capability is reported
        // only after the user confirms.
        if (!ConfirmDialogWindow.Ask(
                this,
                AdminText.HideMessageTitle,
                string.Format(AdminText.HideMessageConfirm, message.SenderName),
                AdminText.HideMessage,
                AdminText.Cancel))
        {
            return;
        }

        if (!Guard(AdminCapability.HideTicketMessage)) return;
        var result = await AdminSessionHost.HideTicketMessageAsync(
            state.Target,
            message.Id,
            state.IsOwner,
            _closed.Token);
        await ReportTicketWriteResultAsync(result, AdminText.MessageHiddenToast);
    }

    private void WireMessageHideReveal(UIElement row, Button hide)
    {
        // Hovering fades the hide button in over 120 ms; leaving fades it out unless it has
        // keyboard focus.
        row.MouseEnter += (_, _) =>
            hide.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        row.MouseLeave += (_, _) =>
        {
            if (!hide.IsKeyboardFocused)
            {
                hide.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)));
            }
        };
        // Passing null removes the running animation, so a keyboard-focused button drops back to
        // its non-animated opacity instead of staying faded.
        hide.GotKeyboardFocus += (_, _) => hide.BeginAnimation(OpacityProperty, null);
    }

    private void WireTicketReplyComposer(TextBox reply, Button send)
    {
        reply.TextChanged += (_, _) =>
        {
            _replyDraft = reply.Text;
            AdminFieldError.Show(reply, null);
        };
        // Only Ctrl+Enter is intercepted; plain Enter reaches the text box. The key is marked
        // handled even when send is disabled, so the shortcut never inserts text.
        reply.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            if (send.IsEnabled)
            {
                send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        };
    }

    private void SelectReplyMode(string mode)
    {
        // Any mode other than "internal" selects a public reply.
        _replyInternal = mode == "internal";
        RenderReplyComposer(true);
        // Focus is deferred to Input priority so the re-rendered composer exists before the first
        // TextBox inside it is focused.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Func<bool?>(() =>
            (_replyHost.Content as StackPanel)?.Children.OfType<TextBox>().FirstOrDefault()?.Focus()));
    }

    private async System.Threading.Tasks.Task SendTicketReplyAsync(TicketTarget target, TextBox reply)
    {
        if (string.IsNullOrWhiteSpace(reply.Text))
        {
            AdminFieldError.Show(reply, AdminText.MessageEmpty);
            return;
        }

        // The mode is captured before the await, so the toast matches the mode actually sent even
        // if the user switches mode during the call.
        var internalNote = _replyInternal;
        if (!Guard(AdminCapability.StaffReply)) return;

        var result = await AdminSessionHost.StaffReplyAsync(target, reply.Text, internalNote, _closed.Token);
        // Text and draft are cleared only on success, so a failed reply keeps what was typed.
        if (result.Success)
        {
            _replyDraft = "";
            reply.Text = "";
        }
        await ReportTicketWriteResultAsync(result, internalNote ? AdminText.InternalNoteAdded : AdminText.ReplySent);
    }

    private void WireTranscriptButton(Button button, OverlayAdminArchivedTicketDto ticket)
    {
        button.Click += async (_, _) => await OpenTranscriptAsync(ticket);
    }

    private void WireRowActionReveal(UIElement row, Button button)
    {
        row.MouseEnter += (_, _) =>
            button.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(100)));
        row.MouseLeave += (_, _) =>
        {
            if (!button.IsKeyboardFocused)
            {
                button.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(100)));
            }
        };
        button.GotKeyboardFocus += (_, _) => button.BeginAnimation(OpacityProperty, null);
    }

    private void WirePreviousTicketRow(Border row, TicketPreviousTicket ticket)
    {
        // Hover highlights the row; a click or Enter/Space opens the previous ticket by its
        // number, formatted invariantly.
        row.MouseEnter += (_, _) => row.Background = ResBrush("AdminCardBrush");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) =>
            SelectTicket(ticket.Number.ToString(CultureInfo.InvariantCulture));
        row.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                SelectTicket(ticket.Number.ToString(CultureInfo.InvariantCulture));
            }
        };
    }

    private void WireCopyButton(Button button, TextBlock glyph, string value)
    {
        button.Click += (_, _) =>
        {
            try
            {
                // If the clipboard write throws, the click ends with no glyph change and no toast.
                Clipboard.SetText(value);
            }
            catch
            {
                return;
            }

            glyph.Text = "\uE73E";
            button.ToolTip = Loc.T("AdminTicket_Copied");
            ToastWindow.ShowMessage(this, Loc.T("AdminTicket_Copied"), false);
            // A one-shot timer restores the copy glyph and tooltip after 1.4 seconds by stopping
            // itself in its first tick.
            var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.4) };
            reset.Tick += (_, _) =>
            {
                reset.Stop();
                glyph.Text = "\uE8C8";
                button.ToolTip = Loc.T("AdminTicket_Copy");
            };
            reset.Start();
        };
    }

    private void WireTeamConversationItem(Button button, AdminTicketItem item)
    {
        button.Click += (_, _) =>
        {
            // The key is expected to be "team:" followed by a 32-digit hexadecimal GUID without
            // hyphens ("N" format); if it does not parse, the click does nothing.
            if (Guid.TryParseExact(item.Key.Substring("team:".Length), "N", out var id))
            {
                SelectTeamConversation(id);
            }
        };
    }

    private void WireTeamReplyComposer(TextBox reply, Button send)
    {
        reply.TextChanged += (_, _) =>
        {
            _teamReplyDraft = reply.Text;
            AdminFieldError.Show(reply, null);
        };
        reply.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            if (send.IsEnabled)
            {
                send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        };
    }

    private async System.Threading.Tasks.Task SendTeamReplyAsync(Guid id, TextBox reply)
    {
        if (string.IsNullOrWhiteSpace(reply.Text))
        {
            AdminFieldError.Show(reply, AdminText.MessageEmpty);
            return;
        }
        var response = await _api.ReplyAdminConversationAsync(id, reply.Text, _closed.Token);
        // On failure the error is toasted and the draft is kept; on success the draft is cleared
        // and the conversation is replaced with the returned value.
        if (!response.Ok)
        {
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(response.Error), true);
            return;
        }
        _teamReplyDraft = "";
        ReplaceTeamConversation(response.Value);
        ToastWindow.ShowMessage(this, AdminText.ReplySent, false);
    }
}
