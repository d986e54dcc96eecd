/*
 * Handles the Discord-sourced support tickets in the admin panel: creating one for a player,
 * keeping a cached inbox of ticket summaries, loading the selected ticket's full conversation, and
 * drawing its row, header and message bubbles. Creation runs from a per-player options check,
 * through the existing-ticket choice and the form dialog, to the create call, and then seeds the
 * inbox and opens the new ticket. Selecting a ticket clears the other queue selections and renders
 * from what is cached. It then fetches the detail and passes it to ApplyDiscordDetail, which
 * updates the cache and redraws all three panes. The inbox holds summaries with Messages set to
 * null, and only _discordDetail carries message bodies.
 */
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System.Windows.Media;
using System.Linq;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    // ─── Support queue (Discord tickets) ───

    private async Task OpenDiscordTicketForPlayerAsync(OverlayAdminPlayerDto p)
    {
        // Returns without a call or toast when the admin lacks permission to create Discord
        // tickets.
        if (!CanCreateDiscordTickets()) return;
        var options = await _api.GetAdminDiscordTicketOptionsAsync(p.SteamId, _closed.Token);
        // A successful answer is cached per Steam id with the current time, whatever its state. A
        // failed call leaves any earlier entry untouched.
        if (options.Ok)
            _discordForPlayer[p.SteamId] = (DateTimeOffset.UtcNow, options.Value, null);
        if (!options.Ok || options.Value is not { } o)
        {
            ToastWindow.ShowMessage(this, AdminText.ApiError(options.Error), true);
            return;
        }
        // Any state other than "ready" is shown as an error toast, and the player's Discord
        // section is redrawn from the options just cached instead of opening the form.
        if (o.State != "ready")
        {
            ToastWindow.ShowMessage(this, DiscordStateText(o), true);
            RefreshDiscordSection(p.SteamId);
            return;
        }

        var duplicateConfirmed = false;
        // With a ticket already open, the admin either opens it, which switches to Support and
        // creates nothing, or creates another, which sends duplicateConfirmed = true; any other
        // choice cancels.
        if (o.OpenTicket is { } existing)
        {
            switch (ExistingDiscordTicketDialog.Ask(this, existing))
            {
                case ExistingDiscordTicketDialog.Choice.OpenExisting:
                    OpenDiscordTicketInTickets(existing.Id);
                    return;
                case ExistingDiscordTicketDialog.Choice.CreateAnother:
                    duplicateConfirmed = true;
                    break;
                default:
                    return;
            }
        }

        // Draft state lives on the window so the dialog's own refreshes (which rebuild it)
        // never take focus or typed text with them.
        var earlier = _discordCreatePending is { } pending && pending.SteamUserId == p.SteamId ? pending.Draft : null;
        var playerName = o.PlayerName ?? p.Name ?? p.SteamId;
        var dialog = new DiscordTicketForPlayerDialog(this, playerName, DiscordStateText(o), o.Categories, earlier);
        // Cancelling, or a null Request, ends here, and any pending draft from an earlier failed
        // submit is kept to prefill the next attempt.
        if (dialog.ShowDialog() != true || dialog.Request is not { } form) return;

        // A submit that timed out still counts if the server accepted it — retrying
        // with the same key is what keeps the ticket from being created twice.
        var idempotencyKey = _discordCreatePending is { } retry && retry.SteamUserId == p.SteamId && retry.Draft == form
            ? retry.RequestId
            : Guid.NewGuid().ToString("N");
        // Stored before the call, so a failure leaves the draft and key for the next try. An
        // identical form for the same player reuses the key; a changed form, where Draft == form
        // is false, gets a fresh Guid.
        _discordCreatePending = (p.SteamId, form, idempotencyKey);

        var result = await _api.CreateAdminDiscordTicketForPlayerAsync(
            new OverlayAdminDiscordTicketCreateRequest(p.SteamId, form.CategoryKey, form.Subject, form.Message, duplicateConfirmed, idempotencyKey),
            _closed.Token);
        // The cached options for this player are dropped whatever the outcome, so the next view
        // asks the server again.
        _discordForPlayer.Remove(p.SteamId);
        if (!result.Ok || result.Value is not { } ticket)
        {
            ToastWindow.ShowMessage(this, AdminText.ApiError(result.Error), true);
            // On failure the options are refetched and the pending draft and key stay set.
            LoadDiscordOptions(p.SteamId);
            return;
        }

        // Only a successful create clears the pending entry, so the next submit for this player
        // starts with a new key.
        _discordCreatePending = null;
        ToastWindow.ShowMessage(this, Loc.F("AdminDiscordCreate_Created", ticket.Number, playerName), false);

        // Lay the ticket into the cached inbox now, so opening it is instant, but keep
        // full bodies OUT of that cache: the inbox contract is bodiless. Messages wait
        // for the full response below.
        _discordInbox = new[] { ticket with { Messages = null } }
            .Concat((_discordInbox ?? Array.Empty<OverlayAdminDiscordTicketDto>()).Where(t => t.Id != ticket.Id)).ToList();
        // The full response, messages included, becomes the detail so the thread can draw at once.
        // The forced inbox load then replaces the seeded list with the server's copy.
        _discordDetail = ticket;
        OpenDiscordTicketInTickets(ticket.Id);
        LoadDiscordInbox(true);
    }

    /// <summary>
    /// Null when nothing is selected, when the inbox has not loaded, or when the selected id is not
    /// in it.
    /// </summary>
    private OverlayAdminDiscordTicketDto? SelectedDiscordSummary =>
        _selectedDiscordTicket is { } id
            ? _discordInbox?.FirstOrDefault(t => t.Id == id)
            : null;

    /// <summary>
    /// Returns the detail only while it belongs to the current selection, so a detail left over
    /// from another ticket is never shown.
    /// </summary>
    private OverlayAdminDiscordTicketDto? SelectedDiscordTicket =>
        _discordDetail is { } t && _selectedDiscordTicket == t.Id ? t : null;

    private void LoadDiscordInbox(bool force)
    {
        if (!CanUseTeamTickets()) return;
        // Skips the fetch while the last successful load is younger than TeamInboxFreshFor, unless
        // force is set. The timestamp only moves on success, so after an error every call fetches
        // again.
        if (_discordInboxAt is { } at && DateTimeOffset.UtcNow - at < TeamInboxFreshFor && !force) return;
        _ = FetchDiscordInboxAsync();
    }

    private async Task FetchDiscordInboxAsync()
    {
        // A call made while a fetch is in flight is dropped, not queued.
        if (_discordInboxLoading) return;
        _discordInboxLoading = true;
        try
        {
            var result = await _api.GetAdminDiscordTicketsAsync(_closed.Token);
            if (result.Ok && result.Value is not null)
            {
                _discordInbox = result.Value.Tickets;
                _discordGuildLinked = result.Value.GuildLinked;
                _discordInboxAt = DateTimeOffset.UtcNow;
                _discordInboxError = null;
            }
            else
            {
                // On failure the previous inbox list is kept and only the error code, or
                // "unavailable", is recorded.
                _discordInboxError = result.Error?.Code ?? "unavailable";
            }
        }
        catch (OperationCanceledException) { return; }
        catch { _discordInboxError = "unavailable"; }
        finally { _discordInboxLoading = false; }

        // The data is cached either way, but the panes are only redrawn while the Support tab is
        // showing and the window is open.
        if (_tab != "Support" || _closed.IsCancellationRequested) return;
        RenderQueuePane();
        // Keep a conversation opened from an older inbox cache current once its
        // source adds replies or state changes.
        if (_selectedDiscordTicket is { } selected && SelectedDiscordSummary is { } live
            && (_discordDetail is null || live.LastActivityAt > _discordDetail.LastActivityAt || live.Status != _discordDetail.Status))
            await LoadDiscordDetailAsync(selected, markRead: true);
    }

    private void OpenDiscordTicketInTickets(Guid id)
    {
        // Resets the queue origin to All and the query to a fresh TicketQueueQuery before
        // switching to Support and selecting the ticket.
        _ticketOrigin = AdminTicketOrigin.All;
        _ticketQuery = new TicketQueueQuery(null, false, null);
        SelectTab("Support");
        SelectDiscordTicket(id);
    }

    private void SelectDiscordTicket(Guid id)
    {
        // Only one kind of selection is live at a time, so the regular ticket and team
        // conversation selections and their detail state are cleared.
        _selectedTicket = null; _ticketDetailFor = null; _ticketDetail = null; _ticketDetailError = null;
        _selectedTeamConversation = null;
        // Moving to a different ticket discards the reply draft and its request id; reselecting
        // the same ticket keeps both.
        if (_selectedDiscordTicket != id) { _discordReplyDraft = ""; _discordReplyRequestId = null; }
        _selectedDiscordTicket = id;
        // Keeps the detail only when it is for this ticket, such as the one seeded right after
        // creation. Otherwise the thread shows loading rows until the fetch returns.
        if (_discordDetail is null || _discordDetail.Id != id) _discordDetail = null;
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
        // Marks read only when the cached summary is unread for staff; a ticket missing from the
        // inbox is fetched without marking.
        _ = LoadDiscordDetailAsync(id, markRead: SelectedDiscordSummary?.UnreadForStaff == true);
    }

    private async Task LoadDiscordDetailAsync(Guid id, bool markRead)
    {
        var result = markRead
            ? await _api.ReadAdminDiscordTicketAsync(id, _closed.Token)
            : await _api.GetAdminDiscordTicketAsync(id, _closed.Token);
        // A result that arrives after another ticket was selected, or after close, is dropped so
        // it cannot overwrite the newer selection.
        if (_selectedDiscordTicket != id || _closed.IsCancellationRequested) return;
        if (!result.Ok || result.Value is null)
        {
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), true);
            return;
        }
        // Only a mark-read fetch reloads the inbox, so the cached unread flag follows; a plain get
        // leaves the inbox alone.
        ApplyDiscordDetail(result.Value, reloadInbox: markRead);
    }

    private void ApplyDiscordDetail(OverlayAdminDiscordTicketDto updated, bool reloadInbox = true)
    {
        _discordDetail = updated;
        // Keep the cached summary aligned, minus the heavy body payload.
        if (_discordInbox is not null)
            _discordInbox = _discordInbox.Select(t => t.Id == updated.Id ? updated with { Messages = null } : t).ToList();
        // A warning carried on the response is toasted as an error, but the update is still
        // applied.
        if (updated.DiscordWarning is { } warning) ToastWindow.ShowMessage(this, warning, true);
        _replyComposerFor = null;
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
        // Defaults to true, so callers that omit it also force an inbox reload.
        if (reloadInbox) LoadDiscordInbox(true);
    }

    // ─── Support queue · rendering ───

    private Button DiscordTicketRow(AdminTicketItem item)
    {
        var stack = new StackPanel();
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = item.DisplayNumber, FontFamily = (FontFamily)FindResource("AdminMonoFont"),
            FontSize = 11, Foreground = ResBrush("AdminMutedTextBrush"),
        });
        // LastActivity is passed as a round-trip "O" string, and a null LastActivity passes null
        // to RelativeTime.
        var updated = new TextBlock { Text = RelativeTime(item.LastActivity?.ToString("O"), null), FontSize = 11, Foreground = ResBrush("AdminMutedTextBrush") };
        Grid.SetColumn(updated, 1);
        head.Children.Add(updated);
        stack.Children.Add(head);

        stack.Children.Add(new TextBlock
        {
            Text = item.Subject, FontWeight = FontWeights.SemiBold, FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ResBrush("AdminHeadingTextBrush"),
            Margin = new Thickness(0, 2, 0, 0), ToolTip = item.Subject,
        });

        // Joins only the non-blank values, e.g. the player name and category with " · " between
        // them, or one alone; with both blank the line is omitted.
        var meta = string.Join(" · ", new[] { item.PlayerName, item.CategoryLabel }.Where(v => !string.IsNullOrWhiteSpace(v)));
        if (meta.Length > 0)
            stack.Children.Add(new TextBlock
            {
                Text = meta, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(0, 2, 0, 0),
            });

        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        chips.Children.Add(DiscordStatusBadge(item.StatusKey));
        chips.Children.Add(StatusBadge(BadgeKind.Neutral, Loc.T("AdminDiscord_SourceBadge")));
        if (item.Unread) chips.Children.Add(StatusBadge(BadgeKind.Accent, Loc.T("AdminTicket_NewReply")));
        stack.Children.Add(chips);

        // The row is marked selected when its Key equals AdminTicketInbox.DiscordKey of the
        // selected id.
        var selected = _selectedDiscordTicket is { } id && AdminTicketInbox.DiscordKey(id) == item.Key;
        var row = new Button
        {
            Content = stack, Style = Res("AdminRowButtonStyle"),
            Tag = selected ? "selected" : null,
            Padding = new Thickness(12, 10, 12, 8),
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(row, "AdminDiscordTicket_" + item.DisplayNumber);
        row.Click += (_, _) =>
        {
            // Parses the id back from the Key after the "discord:" prefix as 32 hex digits ("N"
            // format). A key that does not parse makes the click do nothing.
            if (Guid.TryParseExact(item.Key["discord:".Length..], "N", out var ticketId))
                SelectDiscordTicket(ticketId);
        };
        return row;
    }

    /// <summary>
    /// "open" and "waiting_for_support" map to Warning, "closed" to Disabled, and anything else to
    /// Accent. A null status is styled Accent but takes the "open" label.
    /// </summary>
    private Border DiscordStatusBadge(string status) =>
        StatusBadge(status switch { "open" or "waiting_for_support" => BadgeKind.Warning, "closed" => BadgeKind.Disabled, _ => BadgeKind.Accent },
            Loc.T("AdminDiscord_Status_" + (status ?? "open")));

    private void RenderDiscordThreadHeader(StackPanel header, Grid titleRow)
    {
        // Prefers the full detail but falls back to the inbox summary, so the header draws while
        // the detail loads. With neither, nothing is added.
        var detail = SelectedDiscordTicket ?? SelectedDiscordSummary;
        if (detail is not { } t) return;

        // Inserted at index 0 so the title comes before whatever the title row already holds.
        titleRow.Children.Insert(0, new TextBlock
        {
            Text = $"{AdminTicketInbox.DiscordNumber(t.Number)} · {t.Subject}",
            Style = Res("AdminPageTitleStyle"), FontSize = 18,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = t.Subject,
        });

        var meta = string.Join(" · ", new[] { t.CreatorName, t.CategoryLabel }.Where(v => !string.IsNullOrWhiteSpace(v)));
        if (meta.Length > 0)
            header.Children.Add(new TextBlock { Text = meta, FontSize = 12.5, Foreground = ResBrush("AdminBodyTextBrush"), Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });

        var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        chips.Children.Add(DiscordStatusBadge(t.Status));
        chips.Children.Add(StatusBadge(BadgeKind.Neutral, Loc.T("AdminDiscord_SourceBadge")));
        chips.Children.Add(StatusBadge(t.AccountLinked ? BadgeKind.Enabled : BadgeKind.Disabled,
            Loc.T(t.AccountLinked ? "AdminDiscord_AccountLinkedShort" : "AdminDiscord_AccountUnlinkedShort")));
        chips.Children.Add(new TextBlock
        {
            Text = string.Format(AdminText.TicketCreated, RelativeTime(t.CreatedAt.ToString("O"), null)),
            FontSize = 11.5, Foreground = ResBrush("AdminMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 4),
        });
        header.Children.Add(chips);

        // The description wraps but is capped at 80 units high.
        if (!string.IsNullOrWhiteSpace(t.Description))
            header.Children.Add(new TextBlock
            {
                Text = t.Description, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = ResBrush("AdminBodyTextBrush"), Margin = new Thickness(0, 8, 0, 0), MaxHeight = 80,
            });

        // Divider between the sticky ticket header and the scrolling conversation.
        header.Children.Add(new Border { Height = 1, Background = ResBrush("AdminDividerBrush"), Margin = new Thickness(0, 12, 0, 0) });
    }

    private void RenderDiscordThreadBody()
    {
        if (_threadBody is null) return;
        var t = SelectedDiscordTicket;
        // Messages come only with the full detail, so until it arrives four loading rows are shown
        // instead.
        if (t?.Messages is not { } messages) { LoadingRows(4, 72); return; }

        foreach (var m in messages)
        {
            // System messages are a centered italic line with their time, with no bubble or author
            // line.
            if (m.AuthorType == "system")
            {
                _threadBody.Children.Add(new TextBlock
                {
                    Text = $"{m.Body} · {FormatTime(m.CreatedAt.ToString("O"))}", FontSize = 11.5,
                    FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                    Foreground = ResBrush("AdminMutedTextBrush"), HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(S5, 0, S5, 12),
                });
                continue;
            }
            // Any author type other than "system" or "staff" is drawn on the user side.
            var staff = m.AuthorType == "staff";
            var content = new StackPanel();
            var who = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            who.Inlines.Add(new System.Windows.Documents.Run((staff ? AdminText.SenderStaff : Loc.T("AdminDiscord_SenderUser")).ToUpperInvariant())
            {
                FontWeight = FontWeights.SemiBold, FontSize = 10.5,
                Foreground = staff ? (Brush)Resources["AdminAccent"] : ResBrush("AdminMutedTextBrush"),
            });
            who.Inlines.Add(new System.Windows.Documents.Run($"   {m.DisplayName} · {FormatTime(m.CreatedAt.ToString("O"))}{(m.EditedAt is null ? "" : " · " + Loc.T("AdminDiscord_Edited"))}")
            {
                Foreground = ResBrush("AdminMutedTextBrush"),
            });
            content.Children.Add(who);
            if (!string.IsNullOrWhiteSpace(m.Body))
                content.Children.Add(new TextBlock { Text = m.Body, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19, Foreground = ResBrush("AdminHeadingTextBrush") });
            foreach (var a in m.Attachments) content.Children.Add(DiscordAttachmentLink(a));
            // A "failed" delivery gets the element from DiscordDeliveryFailed, built from the
            // ticket id and message, and "pending" gets a note. Other values add nothing.
            if (m.Delivery == "failed")
                content.Children.Add(DiscordDeliveryFailed(t.Id, m));
            else if (m.Delivery == "pending")
                content.Children.Add(new TextBlock { Text = Loc.T("AdminDiscord_Pending"), FontSize = 11.5, Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(0, 4, 0, 0) });

            // Staff bubbles are indented 48 from the left with a 2-wide accent bar; other bubbles
            // are indented 48 from the right.
            _threadBody.Children.Add(new Border
            {
                Child = content, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12),
                Background = ResBrush(staff ? "AdminStaffMessageBrush" : "AdminPlayerMessageBrush"),
                BorderBrush = staff ? (Brush)Resources["AdminAccent"] : Brushes.Transparent,
                BorderThickness = new Thickness(staff ? 2 : 0, 0, 0, 0),
                Margin = staff ? new Thickness(48, 0, 0, 12) : new Thickness(0, 0, 48, 12),
            });
        }

        // An empty message list still scrolls, but it shows the no-messages help text.
        if (messages.Count == 0) Help(AdminText.TicketNoMessages);
        // Scrolling is queued at Loaded priority so it runs after layout has measured the new
        // children, which lets ScrollToEnd reach the last bubble.
        _threadScroll?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => _threadScroll.ScrollToEnd());
    }

    /// <summary>
    /// Attachments open in the default browser; only Discord CDN links are enabled.
    /// </summary>
    private FrameworkElement DiscordAttachmentLink(OverlayAdminDiscordAttachmentDto a)
    {
        // Sizes of 1 MiB or more show one decimal in MB, e.g. 1572864 gives "1.5 MB". Smaller
        // sizes use whole KB with a floor of 1, e.g. 300 gives "1 KB" and 5000 gives "4 KB"; a
        // missing size adds nothing.
        var sizeText = a.Size is { } size
            ? (size >= 1024 * 1024 ? $" · {size / 1024.0 / 1024.0:0.0} MB" : $" · {Math.Max(1, size / 1024)} KB")
            : "";
        var btn = new Button
        {
            Content = $"📎 {a.FileName}{sizeText}", Style = Res("AdminGhostButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Left, Height = 26, Margin = new Thickness(-8, 4, 0, 0),
            ToolTip = Loc.T("AdminDiscord_AttachmentOpen"),
        };
        // The URL is captured once, so the click opens exactly the value that IsDiscordCdn
        // checked.
        var url = a.Url;
        btn.IsEnabled = IsDiscordCdn(url);
        btn.Click += (_, _) => SafeBrowserLauncher.TryOpen(url);
        return btn;
    }
}
