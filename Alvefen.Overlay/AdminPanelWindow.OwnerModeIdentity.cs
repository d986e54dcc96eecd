/*
 * Builds parts of the admin panel: sending player messages, owner-mode access checks and pages,
 * and the player identity and action cards. A message send validates the draft, asks the rate
 * limiter, confirms with the user, checks the capability and session, then sends through the
 * session host and re-reads the messages page to see whether delivery was recorded. The owner-mode
 * recheck re-fetches admin access and shows the revoked view when the server changes or the API
 * denies access. The card builders bracket their content with a push and a pop on _cardTargets,
 * and BeginPlayerIdentityCard leaves its stack pushed until EndPlayerIdentityCard runs.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    private async Task SendPlayerMessageAsync(MessagesPageState state)
    {
        // Only recipients still listed in the supplied page state are kept, so selected players
        // missing from state.Players are dropped silently.
        var recipients = _messageRecipients.Where(r => state.Players.Any(p => p.SteamId == r.SteamId)).ToList();
        var body = _messageDraft.Trim();
        var error = AdminEditRules.ValidateMessage(recipients.Select(r => r.SteamId).ToList(), body);
        if (error is not null)
        {
            ToastWindow.ShowMessage(this, error, error: true);
            return;
        }
        // The wait is rounded up to whole seconds with a minimum of one: 0.2 s shows 1 and 2.1 s
        // shows 3.
        var wait = _messageLimiter.WaitBefore(DateTimeOffset.UtcNow);
        if (wait is { } waitFor)
        {
            ToastWindow.ShowMessage(this, string.Format(CultureInfo.CurrentCulture, MessageTexts.Wait, Math.Max(1, (int)Math.Ceiling(waitFor.TotalSeconds))), error: true);
            return;
        }
        // Up to three recipients are named; four or more are replaced by a count text.
        var names = recipients.Count <= 3 ? string.Join(", ", recipients.Select(r => r.Name)) : Loc.F("AdminUi_Messages_PlayerCount", recipients.Count);
        if (!ConfirmDialogWindow.Ask(this, MessageTexts.ConfirmTitle, string.Format(CultureInfo.CurrentCulture, MessageTexts.ConfirmText, names, body), MessageTexts.Send, AdminText.Cancel)) return;
        // The capability and the session are checked only after the user has confirmed.
        if (!Guard(AdminCapability.SendMessages)) return;
        var host = AdminSessionHost;
        if (host is null) { ToastWindow.ShowMessage(this, MessageTexts.ErrorSession, error: true); return; }
        // If TryBegin refuses, nothing is shown. Once it succeeds, the finally block always calls
        // End with the sent flag and refreshes the Server section when that tab is open and the
        // window is not closing.
        if (!_messageLimiter.TryBegin(DateTimeOffset.UtcNow)) return;
        // The flag turns true as soon as the host reports success. The limiter and the exception
        // text both rely on it, so a failure after sending reads as sent but unconfirmed.
        var sent = false;
        try
        {
            var ids = recipients.Select(r => r.SteamId).ToList();
            var result = await host.SendMessagesAsync(ids, body, _closed.Token);
            sent = result.Success;
            if (!result.Success) { ToastWindow.ShowMessage(this, DescribeMessageSendError(result.ErrorCode), error: true); return; }
            // The notification is started without awaiting its task, and its result is discarded.
            _ = _api.NotifyPlayerMessagesSentAsync(ids, _closed.Token);
            var (after, _) = await host.ReadMessagesPageStateAsync(_closed.Token);
            // Delivery counts as confirmed only when every recipient id has a sent entry with
            // exactly this body. A null page state counts as unconfirmed.
            var confirmed = after is not null && ids.All(id => after.Sent.Any(m => m.SteamId == id && m.Body == body));
            // Recipients with no row in _data, or whose overlay presence is not active, are named
            // in an extra line under the toast.
            var withoutOverlay = recipients.Where(r => !AdminOverlayPresenceText.IsActive(_data.FirstOrDefault(d => d.SteamId == r.SteamId)?.Overlay)).ToList();
            var hint = withoutOverlay.Count == 0 ? ""
                : "\n" + (withoutOverlay.Count == 1
                    ? string.Format(CultureInfo.CurrentCulture, MessageTexts.WithoutOverlay, withoutOverlay[0].Name)
                    : string.Format(CultureInfo.CurrentCulture, MessageTexts.WithoutOverlayMany, withoutOverlay.Count));
            ToastWindow.ShowMessage(this, (confirmed ? string.Format(CultureInfo.CurrentCulture, MessageTexts.Sent, names) : MessageTexts.NotInHistory) + hint, error: !confirmed);
            // Draft and recipients are cleared only on confirmation, so an unconfirmed send keeps
            // them for another attempt.
            if (confirmed) { _messageDraft = ""; _messageRecipients.Clear(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through the filter. Other exceptions are logged and shown in a
            // dialog with the diagnostic id.
            var diagnostic = DiagnosticLog.RecordException("Spieler-Nachricht senden", ex);
            NoticeDialogWindow.ShowMessage(this, MessageTexts.Title, (sent ? MessageTexts.SentButUnconfirmed : MessageTexts.ErrorUnexpected) + "\n\n" + string.Format(CultureInfo.CurrentCulture, MessageTexts.TechnicalDetails, diagnostic.Id));
        }
        finally { _messageLimiter.End(DateTimeOffset.UtcNow, sent); if (_tab == "Server" && !_closed.IsCancellationRequested) ShowServerSection(forceRefresh: false); }
    }

    /// <summary>
    /// Null errors and any code outside this list return false.
    /// </summary>
    internal static bool OwnerModeDenied(ApiError? error) => error?.Code is "forbidden" or "unauthorized" or "session_expired" or "http_403" or "http_401" or "no_server_selected";

    private async Task RecheckOwnerModeAccessAsync()
    {
        // _ownerRecheckRunning stops overlapping rechecks. Nothing runs outside owner mode, after
        // revocation or while closing.
        if (!_ownerMode || _accessRevoked || _closed.IsCancellationRequested || _ownerRecheckRunning) return;
        _ownerRecheckRunning = true;
        try
        {
            var result = await _api.GetAdminAccessAsync(_closed.Token);
            // State is checked again after the await, because the window may have closed or access
            // been revoked in the meantime.
            if (_closed.IsCancellationRequested || _accessRevoked) return;
            if (result.Ok && result.Value is { } resolved)
            {
                // A different server id revokes access; the same id refreshes the context.
                // Failures without a deny code and all exceptions leave the current access
                // unchanged.
                if (resolved.ServerId != _context!.ServerId) ShowAccessRevoked();
                else ApplyAlvefenContext(resolved);
            }
            else if (OwnerModeDenied(result.Error)) ShowAccessRevoked();
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally { _ownerRecheckRunning = false; }
    }

    /// <summary>
    /// _context must be non-null here. The role row reads Yes only when StaffPermissions is
    /// non-null and has at least one entry.
    /// </summary>
    private void AppendOwnerModeCard()
    {
        BeginCard();
        SectionHeader(Loc.T("AdminUi_OwnerMode_CardTitle"), Loc.T("AdminUi_OwnerMode_CardSubtitle"));
        MetricRow(Loc.T("AdminUi_OwnerMode_CardServer"), _context!.ServerName);
        MetricRow(Loc.T("AdminUi_OwnerMode_CardAldaDexServer"), _context.AldaDexServerId, null, AdminText.No, mono: true);
        MetricRow(Loc.T("AdminUi_OwnerMode_CardAldaDexRole"), _context.StaffPermissions is { Count: > 0 } ? AdminText.Yes : AdminText.No);
        Help(Loc.T("AdminUi_OwnerMode_CardAudit"));
        Help(Loc.T("AdminUi_OwnerMode_AldaDexOnly"));
        EndCard();
    }

    /// <summary>
    /// "Rules" renders the limits card; every other group renders the announcement card.
    /// </summary>
    private void RenderOwnerModeServerPage(string group, LatestRequestGate.RequestTicket ticket)
    {
        if (group == "Rules") RenderServerLimitsPanelCard(NewSlot(), ticket);
        else RenderOwnerModeAnnounceCard(NewSlot(), ticket);
        Help(Loc.T("AdminUi_OwnerMode_AldaDexOnly"));
    }

    /// <summary>
    /// The card is built inside the given slot. After a successful send it is rebuilt into the same
    /// slot, which clears the inputs, but only while the ticket is still current.
    /// </summary>
    private void RenderOwnerModeAnnounceCard(StackPanel slot, LatestRequestGate.RequestTicket ticket)
    {
        Fill(slot, () =>
        {
            BeginCard();
            SectionHeader(Loc.T("AdminUi_OwnerMode_AnnounceTitle"), Loc.T("AdminUi_OwnerMode_AnnounceSubtitle"));
            var title = InputBox("", 320);
            // The title is capped at 100 characters and the message at 500.
            title.MaxLength = 100;
            var message = TextArea("", 520, 88);
            message.MaxLength = 500;
            FieldRow(Field(Loc.T("AdminUi_OwnerMode_AnnounceTitleField"), title, Loc.T("AdminUi_OwnerMode_AnnounceTitleHelp")));
            FieldRow(Field(Loc.T("AdminUi_OwnerMode_AnnounceMessageField"), message, Loc.T("AdminUi_OwnerMode_AnnounceMessageHelp")));
            CurrentTarget.Children.Add(StyledButton(Loc.T("AdminUi_OwnerMode_AnnounceSend"), "AdminPrimaryButtonStyle", async () =>
            {
                var body = message.Text.Trim();
                // A message that is empty after trimming shows a field error and sends nothing. An
                // empty title is sent as null.
                if (body.Length == 0)
                {
                    AdminFieldError.Show(message, Loc.T("AdminUi_OwnerMode_AnnounceEmpty"));
                    return;
                }
                if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminUi_OwnerMode_AnnounceTitle"),
                    Loc.T("AdminUi_OwnerMode_AnnounceConfirm"), Loc.T("AdminUi_OwnerMode_AnnounceSend"),
                    AdminText.Cancel)) return;
                var heading = title.Text.Trim();
                var result = await _api.SendAdminAnnouncementAsync(
                    new OverlayAdminAnnounceRequestDto(body, heading.Length == 0 ? null : heading), _closed.Token);
                // A call-level error and a reply with Ok false are reported separately; a refusal
                // without a code falls back to "announce_refused".
                if (result.Error is { } error)
                {
                    ToastWindow.ShowMessage(this, AdminText.ApiError(error, AdminText.NotLoaded), error: true);
                    return;
                }
                if (result.Value is { Ok: false } refused)
                {
                    ToastWindow.ShowMessage(this, AdminText.ApiError(
                        new ApiError(refused.Code ?? "announce_refused", refused.Message),
                        Loc.T("AdminUi_OwnerMode_AnnounceRefused")), error: true);
                    return;
                }
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_OwnerMode_AnnounceSent"));
                if (ticket.IsCurrent) RenderOwnerModeAnnounceCard(slot, ticket);
            }));
            EndCard();
        });
    }

    /// <summary>
    /// The manual read is started first and awaited after the agent request. Cancellation at either
    /// step ends silently.
    /// </summary>
    private async Task ShowOwnerModeIngameAdminsAsync(int version)
    {
        var manualRead = StartIngameAdminManualRead();
        ApiResult<GameAgentIngameAdminStatusDto?> read;
        try { read = await _api.GetIngameAdminGameAgentAsync(_closed.Token); }
        catch (OperationCanceledException) { return; }
        try { await ApplyIngameAdminManualReadAsync(manualRead); }
        catch (OperationCanceledException) { return; }
        // Results are discarded when a newer load changed _ingameAdminsVersion, the Team tab is no
        // longer shown, or the window is closing.
        if (version != _ingameAdminsVersion || _tab != "Team" || _closed.IsCancellationRequested) return;
        _ingameAdminAgent = read.Value;
        ShowOwnerModeIngameAdmins(read.Error);
    }

    private void ShowOwnerModeIngameAdmins(ApiError? agentError)
    {
        // The agent error is stored in a field before the page is rebuilt.
        _ownerModeIngameAgentError = agentError;
        ClearRoot();
        PageHeader(IngameAdminTexts.Title, IngameAdminTexts.Subtitle, IngameAdminRefreshButton());
        // An error shows an inline message with a retry that re-renders the page. Otherwise the
        // agent line is shown, or the no-agent text when it returns null.
        if (agentError is not null)
        {
            var error = agentError;
            InlineError(AdminText.ApiError(error, AdminText.NotLoaded),
                (AdminText.Retry, () => RenderIngameAdmins()));
        }
        else Hint(IngameAdminTexts.AgentLine(_ingameAdminAgent) ?? Loc.T("AdminUi_OwnerMode_NoAgent"));
        Help(Loc.T("AdminUi_OwnerMode_AldaDexOnly"));
        RenderIngameAdminManual();
    }

    internal static string InitialOf(string? name)
    {
        var text = name?.Trim();
        // The first text element is taken, so a base letter with combining marks stays whole: "
        // anna " gives "A", while null or blank input gives "?".
        return string.IsNullOrEmpty(text) ? "?" : new StringInfo(text).SubstringByTextElements(0, 1).ToUpper(Loc.Culture);
    }

    /// <summary>
    /// The card's stack stays pushed on _cardTargets after return, including the early return for
    /// players without a character, so the caller must call EndPlayerIdentityCard.
    /// </summary>
    private void BeginPlayerIdentityCard(OverlayAdminPlayerDto p)
    {
        var stack = new StackPanel();
        var card = new Border { Style = Res("AdminPanelStyle"), Child = stack, Margin = new Thickness(0, 0, 0, S4), Padding = new Thickness(20, 18, 20, 12) };
        AutomationProperties.SetAutomationId(card, "AdminPlayerIdentity");
        CurrentTarget.Children.Add(card);
        _cardTargets.Push(stack);

        // A blank name falls back to the Steam id as the heading.
        var heading = string.IsNullOrWhiteSpace(p.Name) ? p.SteamId : p.Name;
        var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var nameBlock = new StackPanel();
        nameBlock.Children.Add(new TextBlock { Text = heading, Style = Res("AdminHeadingTextStyle"), FontSize = 28, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = heading });
        nameBlock.Children.Add(new TextBlock { Text = p.SteamId, FontFamily = (FontFamily)FindResource("AdminMonoFont"), FontSize = 12, Foreground = ResBrush("AdminMutedTextBrush"), Margin = new(0, 4, 0, 0) });
        header.Children.Add(nameBlock);

        var badges = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(12, 4, 0, 0), MaxWidth = 300 };
        badges.Children.Add(StatusBadge(p.Online ? BadgeKind.Online : BadgeKind.Danger, p.Online ? AdminText.Online : AdminText.Offline));
        // The presence badge appears only when ListLine returns a line. Its leading bullet and
        // spaces are trimmed, and an active overlay gets the enabled style.
        if (AdminOverlayPresenceText.ListLine(p.Overlay, DateTimeOffset.UtcNow) is { } line)
            badges.Children.Add(StatusBadge(AdminOverlayPresenceText.IsActive(p.Overlay) ? BadgeKind.Enabled : BadgeKind.Neutral, line.TrimStart('●', ' ')));
        Grid.SetColumn(badges, 1);
        header.Children.Add(badges);
        stack.Children.Add(header);

        if (p.Character is not { } c) return;
        var facts = new WrapPanel { Margin = new(0, 0, 0, 8) };
        facts.Children.Add(Fact(AdminText.Species, c.Species));
        if (c.Female is { } female) facts.Children.Add(Fact(AdminText.Gender, AdminText.GenderLabel(female)));
        if (c.Prime is { } prime) facts.Children.Add(Fact(AdminText.PrimeEligible, prime.Eligible ? AdminText.Yes : AdminText.No));
        stack.Children.Add(facts);
    }

    private void EndPlayerIdentityCard()
    {
        // This pops the stack pushed by BeginPlayerIdentityCard; calling it without that push
        // unbalances _cardTargets.
        _cardTargets.Pop();
    }

    private FrameworkElement Fact(string label, string value)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 0, S5, 4) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = ResBrush("AdminMutedTextBrush"), Margin = new(0, 0, 8, 0) });
        // Blank values show an em dash.
        stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ResBrush("AdminHeadingTextBrush") });
        return stack;
    }

    private void AppendPlayerMeters(OverlayAdminPlayerDto p)
    {
        // Meters need a character with vitals. Growth is drawn against a maximum of 1.
        if (p.Character is not { Vitals: { } v } character) return;
        var grid = new ColumnsPanel { MinColumnWidth = 150, ColumnGap = S5, RowGap = 4, Margin = new(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(grid, "AdminPlayerMeters");
        VitalMeter(grid, AdminText.Health, v.Health, v.MaxHealth);
        VitalMeter(grid, AdminText.Growth, character.Growth, 1);
        VitalMeter(grid, AdminText.Hunger, v.Hunger, v.MaxHunger);
        VitalMeter(grid, AdminText.Thirst, v.Thirst, v.MaxThirst);
        // Stamina is shown only when the fresh player page has both the current and the maximum
        // value.
        if (FreshPlayerPage(p.SteamId)?.Stamina is { Stamina: { } stamina, MaxStamina: { } maxStamina })
            VitalMeter(grid, AdminText.Stamina, stamina, maxStamina);
        // The grid is added only when it holds at least one meter.
        if (grid.Children.Count > 0) CurrentTarget.Children.Add(grid);
    }

    private void AppendPlayerQuickActions(OverlayAdminPlayerDto p)
    {
        var tiles = PlayerPositionTiles(p).ToList();
        if (IsTabAllowed("Garage")) tiles.Add(NavigationTile("\uE7B8", AdminText.NavGarage, "Garage", Loc.T("AdminUi_Player_OpenGarageTooltip"), "AdminPlayerOpenGarage"));
        if (IsTabAllowed("Wallet")) tiles.Add(NavigationTile("\uE8C7", AdminText.NavWallet, "Wallet", Loc.T("AdminUi_Player_OpenWalletTooltip"), "AdminPlayerOpenWallet"));
        var write = PlayerWriteChecks(p);
        // The danger zone appears when any of the four capabilities is allowed. A null write check
        // means no danger zone.
        var hasDanger = write is not null && (write(AdminCapability.WarnPlayer) || write(AdminCapability.KickPlayer) || write(AdminCapability.SlayPlayer) || write(AdminCapability.BanPlayer));
        // With no tiles and no danger actions, no card is added at all.
        if (tiles.Count == 0 && !hasDanger) return;

        var stack = new StackPanel();
        var card = new Border { Style = Res("AdminPanelStyle"), Child = stack, Margin = new Thickness(0, 0, 0, S5), Padding = new Thickness(20, S4, 20, S4) };
        AutomationProperties.SetAutomationId(card, "AdminPlayerActions");
        CurrentTarget.Children.Add(card);
        _cardTargets.Push(stack);
        if (tiles.Count > 0)
        {
            Caption(Loc.T("AdminUi_Player_QuickActions"), 0);
            // The width is capped at 160 per tile plus 8 per gap: three tiles give 3 × 160 + 2 × 8
            // = 496.
            var quick = new ColumnsPanel { MinColumnWidth = 112, ColumnGap = 8, RowGap = 8, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = tiles.Count * 160 + (tiles.Count - 1) * 8 };
            AutomationProperties.SetAutomationId(quick, "AdminPlayerQuickActions");
            foreach (var tile in tiles) quick.Children.Add(tile);
            CurrentTarget.Children.Add(quick);
        }
        // write is non-null here, because hasDanger can be true only when write is not null.
        if (hasDanger) AppendPlayerDangerZone(p, write!);
        _cardTargets.Pop();
    }
}
