/*
 * Builds two parts of the admin panel: the Discord support-ticket views and the extras shop.
 * Discord actions (retry a failed delivery, send a reply, claim, close, reopen, delete) call the
 * admin API, pass a returned ticket to ApplyDiscordDetail, and turn any error into an error toast.
 * The shop is drawn by RenderExtrasShop, which shows a loading state and starts LoadExtrasAsync.
 * That method may first push a fresh read of the game server's shop into the mirror, then stores
 * the overview in _extras for RenderExtrasView. RenderExtrasView shows either an editor or the
 * offer cards, and the _extrasVersion counter and the _tab check drop results that arrive too
 * late.
 */
namespace Alvefen.Overlay;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.AldaDexAdmin;
using BadgeKind = Alvefen.Overlay.AdminPanelWindow.BadgeKind;
using TextBox = System.Windows.Controls.TextBox;

public partial class AdminPanelWindow : Window
{
    /// <summary>Discord CDN URLs only.</summary>
    internal static bool IsDiscordCdn(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
        u.Host is "cdn.discordapp.com" or "media.discordapp.net";

    /// <summary>Delivery failure notice with a retry button.</summary>
    private FrameworkElement DiscordDeliveryFailed(Guid ticketId, OverlayAdminDiscordMessageDto m)
    {
        // The error text from the server is appended only when DeliveryError is not blank;
        // otherwise the notice shows only the localized message.
        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminDiscord_DeliveryFailed") + (string.IsNullOrWhiteSpace(m.DeliveryError) ? "" : " " + m.DeliveryError),
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Foreground = ResBrush("AdminDangerBrush"),
        });
        // Capturing the id means the retry lambda always targets the message this notice was drawn
        // for.
        var messageId = m.Id;
        var retry = ApplyButton(Loc.T("AdminDiscord_Retry"), new Func<Task>(async () =>
        {
            // On success the returned ticket detail is applied, which redraws the thread. On
            // failure, or when the value is null, the error is shown as an error toast.
            var r = await _api.RetryAdminDiscordMessageAsync(ticketId, messageId, _closed.Token);
            if (r.Ok && r.Value != null) ApplyDiscordDetail(r.Value, true);
            else ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
        }), "AdminSecondaryButtonStyle");
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        retry.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(retry);
        return stack;
    }

    /// <summary>Renders the reply composer as its own panel area; closed tickets get a hint instead.</summary>
    private void RenderDiscordReplyComposer()
    {
        // Nothing can be drawn before the host control exists.
        if (_replyHost is null) return;
        var ticket = SelectedDiscordTicket;
        // The signature keys the composer to the ticket and to its closed state. For ticket X it
        // is "discord:X" while open and "discord:X:closed" once closed, so closing or reopening a
        // ticket forces a rebuild.
        var signature = ticket is null ? null
            : ticket.Status == "closed" ? "discord:" + ticket.Id + ":closed" : "discord:" + ticket.Id;
        // This skips the rebuild when the signature is unchanged and the host state matches it:
        // empty for a null signature, filled for a ticket. Skipping keeps the live TextBox and its
        // caret across re-renders, and a host cleared elsewhere still gets rebuilt.
        if (signature == _replyComposerFor && (signature == null) == (_replyHost.Content == null)) return;
        _replyComposerFor = signature;
        _replyHost.Content = null;
        if (ticket is null) return;

        var panel = new StackPanel();
        panel.Children.Add(new Border { Height = 1, Background = ResBrush("AdminDividerBrush"), Margin = new Thickness(0, 0, 0, 12) });
        if (ticket.Status == "closed")
        {
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminDiscord_ClosedHint"), FontSize = 12,
                Foreground = ResBrush("AdminMutedTextBrush"),
            });
            _replyHost.Content = panel;
            return;
        }
        // The box starts from the stored draft, so typed text survives a rebuild caused by
        // switching tickets or a status change.
        var reply = TextArea(_discordReplyDraft, double.NaN, 84);
        reply.MaxWidth = double.PositiveInfinity;
        reply.HorizontalAlignment = HorizontalAlignment.Stretch;
        reply.MaxLength = 2000;
        // Each edit stores the draft and clears the request id. The changed text is then treated
        // as a new reply and gets a new id when it is sent.
        reply.TextChanged += (_, _) => { _discordReplyDraft = reply.Text; _discordReplyRequestId = ""; };
        panel.Children.Add(reply);
        // Capturing the id keeps a reply that is still in flight aimed at the ticket it was
        // written for, even after the selection moves on.
        var ticketId = ticket.Id;
        var send = ApplyButton(Loc.T("AdminTeam_Send"), async () =>
        {
            // A null draft counts as empty, and a draft of only whitespace is refused with a toast
            // instead of being sent.
            var text = (_discordReplyDraft ?? "").Trim();
            if (text.Length == 0)
            {
                ToastWindow.ShowMessage(this, Loc.T("AdminTicket_EmptyComment"));
                return;
            }
            // A resend of the same draft keeps its request id, so the reply is never posted twice.
            if (string.IsNullOrEmpty(_discordReplyRequestId)) _discordReplyRequestId = Guid.NewGuid().ToString("N");
            // The request id goes with the text. A retry after a failed or lost response sends the
            // same id because the draft is unchanged.
            var r = await _api.ReplyAdminDiscordTicketAsync(ticketId, text, _discordReplyRequestId, _closed.Token);
            if (r.Ok && r.Value is { } updated)
            {
                // Only a successful result with a value clears the draft and the id. The detail is
                // applied only if the same ticket is still selected, so a late reply cannot
                // replace another ticket's view.
                _discordReplyDraft = "";
                _discordReplyRequestId = "";
                if (_selectedDiscordTicket == ticketId) ApplyDiscordDetail(updated, true);
            }
            else if (!r.Ok) ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
        }, "AdminPrimaryButtonStyle");
        send.HorizontalAlignment = HorizontalAlignment.Right;
        send.Margin = new Thickness(0, 8, 0, 0);
        send.ToolTip = Loc.T("AdminUi_Composer_SendShortcut");

        // The native TextBox swallows Enter, so Enter sends while Shift+Enter stays a newline.
        reply.PreviewKeyDown += (_, e) =>
        {
            // Keys other than Enter, events already handled, and Shift+Enter all pass through
            // unchanged.
            if (e.Key != Key.Enter || e.Handled || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
            e.Handled = true;
            // Raising Click runs the send button's own handler, so Enter and a mouse click follow
            // the same path, including the empty-draft check.
            send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        panel.Children.Add(send);
        _replyHost.Content = panel;
    }

    /// <summary>Discord actions in the action column. Section headings, labels and values keep distinct roles.</summary>
    private void RenderDiscordTicketActions()
    {
        // The summary stands in while the full detail is not loaded. With neither, the column
        // shows a heading and four loading rows.
        var ticket = SelectedDiscordTicket ?? SelectedDiscordSummary;
        if (ticket is null)
        {
            Caption(AdminText.TicketManagement);
            LoadingRows(4);
            return;
        }
        Caption(Loc.T("AdminDiscord_User"));
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = ticket.CreatorName, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = ResBrush("AdminHeadingTextBrush"),
        });
        // The linked-account block appears only when the link flag is set and a Steam id is
        // present. A flag without an id falls to the "unlinked" text.
        if (ticket.AccountLinked && ticket.LinkedSteamId is { } steam)
        {
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminDiscord_Account") + ": " + Loc.T("AdminDiscord_AccountLinkedShort") + (ticket.LinkedPlayerName is { } n ? " · " + n : ""),
                FontSize = 12, Foreground = ResBrush("AdminBodyTextBrush"),
                Margin = new Thickness(0, 4, 0, 0),
            });
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminTicket_SteamId") + " " + steam, FontSize = 11.5,
                FontFamily = (FontFamily)FindResource("AdminMonoFont"),
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(0, 4, 0, 8),
            });
            // Jumps to the full profile; never auto-bans or auto-deletes the player.
            var openProfile = new Button
            {
                Content = Loc.T("AdminTicket_FullPlayerProfile"),
                Style = Res("AdminSecondaryButtonStyle"), Height = 30,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            openProfile.Click += (_, _) => OpenPlayerProfile(steam);
            CurrentTarget.Children.Add(openProfile);
        }
        else
        {
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminDiscord_AccountUnlinked"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(0, 4, 0, 0),
            });
        }
        // The "opened by" line is added only for a name that is not blank.
        if (!string.IsNullOrWhiteSpace(ticket.OpenedByName))
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.F("AdminDiscord_OpenedBy", ticket.OpenedByName),
                FontSize = 12, Foreground = ResBrush("AdminBodyTextBrush"), Margin = new Thickness(0, 8, 0, 0),
            });
        Divider(S4, S4);
        Caption(AdminText.TicketStatus);
        CurrentTarget.Children.Add(DiscordStatusBadge(ticket.Status));
        if (!string.IsNullOrWhiteSpace(ticket.CategoryLabel))
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.T("AdminDiscord_Category") + ": " + ticket.CategoryLabel,
                FontSize = 12, Foreground = ResBrush("AdminBodyTextBrush"),
                Margin = new Thickness(0, 8, 0, 0),
            });
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = ticket.AssignedName is { } a
                ? string.Format(Loc.T("AdminDiscord_AssignedTo"), a) : AdminText.TicketNobodyAssigned,
            FontSize = 12, Foreground = ResBrush("AdminBodyTextBrush"), Margin = new Thickness(0, 4, 0, 0),
        });
        // LastActivityAt is passed to RelativeTime as a round-trip "O" string.
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.T("AdminTicket_LastActivity"), RelativeTime(ticket.LastActivityAt.ToString("O"))),
            FontSize = 11.5, Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(0, 8, 0, 0),
        });
        var ticketId = ticket.Id;
        // Open tickets get Claim and Close. Closed tickets show their close reason and, for team
        // managers, Reopen.
        if (ticket.Status != "closed")
        {
            var claim = ApplyButton(Loc.T("AdminDiscord_Claim"), new Func<Task>(async () =>
            {
                var r = await _api.ClaimAdminDiscordTicketAsync(ticketId, _closed.Token);
                if (r.Ok && r.Value != null) ApplyDiscordDetail(r.Value, true);
                else ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
            }), "AdminSecondaryButtonStyle");
            claim.Margin = new Thickness(0, 12, 0, 0);
            CurrentTarget.Children.Add(claim);
            var closeDone = ApplyButton(Loc.T("AdminTicket_CloseConversation"), new Func<Task>(async () =>
            {
                // Closing from this button passes no reason.
                var r = await _api.CloseAdminDiscordTicketAsync(ticketId, null, _closed.Token);
                if (r.Ok && r.Value != null) { ToastWindow.ShowMessage(this, Loc.T("AdminTicket_ConversationClosed")); ApplyDiscordDetail(r.Value, true); }
                else ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
            }), "AdminSecondaryButtonStyle");
            closeDone.Margin = new Thickness(0, 8, 0, 0);
            CurrentTarget.Children.Add(closeDone);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(ticket.CloseReason))
                CurrentTarget.Children.Add(new TextBlock
                {
                    Text = ticket.CloseReason, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(0, 8, 0, 0),
                });
            // Reopening is offered only when CanManageTeamTickets allows it.
            if (CanManageTeamTickets())
            {
                var reopen = ApplyButton(Loc.T("AdminTicket_Reopen"), new Func<Task>(async () =>
                {
                    var r = await _api.ReopenAdminDiscordTicketAsync(ticketId, _closed.Token);
                    if (r.Ok && r.Value != null) { ToastWindow.ShowMessage(this, Loc.T("AdminTicket_ConversationReopened")); ApplyDiscordDetail(r.Value, true); }
                    else ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
                }), "AdminSecondaryButtonStyle");
                reopen.Margin = new Thickness(0, 12, 0, 0);
                CurrentTarget.Children.Add(reopen);
            }
        }
        if (CanManageTeamTickets())
        {
            // The confirm flag lives in this render's closure. The first click only relabels the
            // button, and any re-render starts over at an unconfirmed button.
            var confirm = false;
            var delete = new Button
            {
                Content = Loc.T("AdminTicket_Delete"),
                Style = Res("AdminGhostButtonStyle"), Height = 30,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0),
            };
            AutomationProperties.SetAutomationId(delete, "AdminDiscordTicketDelete");
            delete.Click += async (_, _) =>
            {
                // Destructive action needs a deliberate second click.
                if (!confirm)
                {
                    confirm = true;
                    delete.Content = Loc.T("AdminDiscord_ConfirmDelete");
                    return;
                }
                // The button is disabled while the request runs so a second click cannot send a
                // second delete. It is enabled again only on failure.
                delete.IsEnabled = false;
                var r = await _api.DeleteAdminDiscordTicketAsync(ticketId, _closed.Token);
                if (!r.Ok)
                {
                    delete.IsEnabled = true;
                    ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(r.Error), true);
                    return;
                }
                // The ticket is removed from the local inbox, and the selection, detail and
                // composer signature are cleared. This lets all three panes redraw without it at
                // once.
                _discordInbox = _discordInbox?.Where(t => t.Id != ticketId).ToList();
                _selectedDiscordTicket = null;
                _discordDetail = null;
                _replyComposerFor = null;
                ToastWindow.ShowMessage(this, Loc.T("AdminTicket_Deleted"), false);
                RenderQueuePane();
                RenderThreadPane();
                RenderManagementPane();
                // The inbox is then reloaded from the server, which replaces the locally filtered
                // list.
                LoadDiscordInbox(true);
            };
            CurrentTarget.Children.Add(delete);
        }
    }

    /// <summary>
    /// True when the current feature registry reports the "extras" feature.
    /// </summary>
    private static bool ExtrasLicensed => OverlayFeatureRegistry.Current.Has("extras");

    /// <summary>Opens the shop, drawing a loading state and revalidating the list against the source.</summary>
    private void RenderExtrasShop(bool forceRefresh = false)
    {
        // The page shows a header and four loading rows right away. The load runs in the
        // background and its task is not awaited.
        ClearRoot();
        PageHeader(ExtrasTexts.Title, ExtrasTexts.Subtitle);
        LoadingRows(4);
        _ = LoadExtrasAsync(forceRefresh);
    }

    private async Task LoadExtrasAsync(bool forceRefresh)
    {
        // Each load takes a new version number, and only the newest load may write _extras or
        // draw.
        var version = ++_extrasVersion;
        // The mirror is re-read when forced or when the last read is older than two minutes. A
        // read 90 seconds ago skips this step; one 150 seconds ago reads again.
        if (forceRefresh || DateTimeOffset.UtcNow - _extrasMirrorReadAt > TimeSpan.FromMinutes(2))
        {
            // A mirror read needs an AldaDex session host and a server id that is not blank.
            // Otherwise the cached overview is fetched directly.
            if (AdminSessionHost is AldaDexAdminSessionHost pilot
                && !string.IsNullOrWhiteSpace(_context.AldaDexServerId))
            {
                // The read time is stamped before the attempt, so a failing read also waits two
                // minutes before the next try unless the refresh is forced.
                _extrasMirrorReadAt = DateTimeOffset.UtcNow;
                try
                {
                    var (shop, carcass) = await pilot.ReadExtrasShopAsync(_closed.Token);
                    // The mirror is uploaded only when at least one of the shop or carcass parts
                    // was read.
                    if (shop is not null || carcass is not null)
                    {
                        var updated = await _api.UpdateExtrasMirrorAsync(
                            new ExtrasMirrorUpdateDto(_context.AldaDexServerId, shop, carcass), _closed.Token);
                        if (updated.Error is null && updated.Value is not null)
                        {
                            // A newer load or a different tab makes this result stale, and it is
                            // dropped without drawing.
                            if (version != _extrasVersion || _tab != "Shop") return;
                            _extras = updated.Value;
                            RenderExtrasView();
                            return;
                        }
                    }
                }
                catch (OperationCanceledException) { return; }
                catch
                {
                    // Detection and reading are fail-soft; the cached mirror still renders.
                }
            }
        }
        // This step is reached when no refresh was due, when the read failed, when nothing was
        // read, or when the upload did not return a value.
        var result = await _api.GetAdminExtrasAsync(_closed.Token);
        // Results are dropped if a newer load started, the tab changed, or the window is closing.
        if (version != _extrasVersion || _tab != "Shop" || _closed.IsCancellationRequested) return;
        if (result.Error is not null || result.Value is null)
        {
            // On error the loading page is replaced by an inline error whose retry forces a fresh
            // mirror read.
            ClearRoot();
            PageHeader(ExtrasTexts.Title, ExtrasTexts.Subtitle);
            InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded),
                (AdminText.Retry, () => RenderExtrasShop(true)));
            return;
        }
        _extras = result.Value;
        RenderExtrasView();
    }

    private void RenderExtrasView()
    {
        // A local copy keeps the rest of the render on one consistent overview.
        var data = _extras;
        if (data is null) return;
        ClearRoot();
        // While editing, the offer is looked up by kind and id. The tier editor opens only when
        // the tier state belongs to that same base offer. If the offer is gone, the code falls
        // through to the list and clears the editing state.
        if (_extrasEditing is { } editing)
        {
            var offer = data.Offers.FirstOrDefault(o => o.Kind == editing.Kind && o.OfferId == editing.Id);
            if (offer is not null)
            {
                var tierState = _extrasTiers;
                if (tierState is not null && tierState.Snapshot.Kind == offer.Kind && tierState.BaseOfferId == offer.OfferId)
                {
                    RenderExtrasTierEditor(data, offer, tierState.Snapshot);
                    return;
                }
                RenderExtrasEditor(data, offer);
                return;
            }
        }
        // Leaving the editors resets both editing states, so the next Edit click starts clean.
        _extrasTiers = null;
        _extrasEditing = null;
        PageHeader(ExtrasTexts.Title, ExtrasTexts.Subtitle);
        // The safety note stays on every reachable shop screen.
        CurrentTarget.Children.Add(WarningBox(ExtrasTexts.Bypass));
        // Users who cannot manage still see the shop, with a read-only hint.
        if (!data.CanManage) Hint(ExtrasTexts.ReadOnly);
        // Without a mirror there is nothing to list, so only the empty state is shown.
        if (!data.MirrorAvailable)
        {
            EmptyState(ExtrasTexts.NoMirrorTitle, ExtrasTexts.NoMirrorText);
            return;
        }
        if (data.MirrorUpdatedAt is { } read) Hint(Loc.F("AdminUi_Extras_MirrorReadAt", RelativeTime(read.ToString("O"))));
        // The segment keys are passed to Enum.Parse, so they must match ExtrasOfferKind member
        // names exactly.
        CurrentTarget.Children.Add(Segments(
            [("Growth", ExtrasTexts.Growth), ("Carcass", ExtrasTexts.Carcass)],
            _extrasCategory.ToString(),
            key => { _extrasCategory = Enum.Parse<ExtrasOfferKind>(key); RenderExtrasView(); }));
        // The licence check follows the selected category. A Carcass view with CarcassLicensed
        // false shows the warning even when Growth is licensed.
        var categoryLicensed = _extrasCategory == ExtrasOfferKind.Growth ? data.GrowthLicensed : data.CarcassLicensed;
        if (!categoryLicensed) CurrentTarget.Children.Add(WarningBox(ExtrasTexts.NotLicensed));
        if (_extrasCategory == ExtrasOfferKind.Carcass && data.CarcassGlobalText is { } global)
            Help(Loc.F("AdminUi_Extras_CarcassGlobal", global));
        // The surcharge hint shows when surcharges are off but some offer has a species rule whose
        // PriceMode is set and not 0.
        if (!data.SurchargeEnabled && data.Offers.Any(o => o.SpeciesRules.Any(r => r.PriceMode is not null and not 0)))
            Hint(ExtrasTexts.SurchargeOff);
        // Only base offers of the current category get cards, because tiers are listed inside
        // their base offer's card.
        var offers = data.Offers.Where(o => o.Kind == _extrasCategory && o.TierOfOfferId is null).ToList();
        if (offers.Count == 0)
        {
            EmptyState(Loc.T("AdminUi_Extras_NoOffersTitle"), Loc.T("AdminUi_Extras_NoOffersText"));
            return;
        }
        // Cards flow into columns at least 260 wide.
        BeginCardRow(minColumnWidth: 260);
        foreach (var o in offers) ExtrasOfferCard(o, ActiveTiersOf(data, o));
        EndCardRow();
    }

    /// <summary>The offer's still-active tiers, ordered by price.</summary>
    internal static IReadOnlyList<AdminExtrasOfferDto> ActiveTiersOf(AdminExtrasOverviewDto data, AdminExtrasOfferDto baseOffer) =>
        data.Offers.Where(t => t.Kind == baseOffer.Kind && t.TierOfOfferId == baseOffer.OfferId && !t.TierRemoved)
            .OrderBy(t => t.Price).ToList();

    /// <summary>
    /// Draws one offer card: name, type, price and limit, status badges, one row per active tier,
    /// and an Edit link.
    /// </summary>
    private void ExtrasOfferCard(AdminExtrasOfferDto o, IReadOnlyList<AdminExtrasOfferDto> tiers)
    {
        BeginPanel();
        var name = new TextBlock { Text = o.Name, Style = Res("AdminSectionTitleStyle"), TextTrimming = TextTrimming.CharacterEllipsis };
        // The tooltip shows the offer id, since long names are trimmed with an ellipsis.
        name.ToolTip = o.OfferId;
        CurrentTarget.Children.Add(name);
        Help(o.TypeText);
        // Price and limit are shown only when the base offer still exists.
        if (!o.BaseMissing)
        {
            MetricRow(Loc.T("AdminUi_Extras_PriceAldaDex"), Loc.F("AdminUi_Extras_Coins", Loc.Number(o.Price)));
            MetricRow(Loc.T("AdminUi_Extras_LimitAldaDex"), o.DefaultLimitText);
        }

        var status = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Only one main badge is shown, chosen in this order: orphaned, then switched off in
        // AldaDex, then the active or inactive setting.
        if (o.BaseMissing) status.Children.Add(StatusBadge(BadgeKind.Danger, ExtrasTexts.Orphaned));
        else if (!o.AldaDexEnabled) status.Children.Add(StatusBadge(BadgeKind.Warning, ExtrasTexts.AldaDexOff));
        else status.Children.Add(StatusBadge(o.Setting.Active ? BadgeKind.Enabled : BadgeKind.Neutral, o.Setting.Active ? ExtrasTexts.Active : ExtrasTexts.Inactive));
        if (o.Setting.DefaultAvailability == SpeciesAvailability.Disabled)
            status.Children.Add(StatusBadge(BadgeKind.Warning, Loc.T("AdminUi_Extras_DefaultBlocked")));
        // Count badges appear only when there is at least one species rule or tier.
        if (o.SpeciesRules.Count > 0) status.Children.Add(StatusBadge(BadgeKind.Accent, Loc.Plural("AdminUi_Extras_SpeciesRuleCount", o.SpeciesRules.Count)));
        if (tiers.Count > 0) status.Children.Add(StatusBadge(BadgeKind.Accent, Loc.Plural("AdminUi_Extras_TierCount", tiers.Count)));
        CurrentTarget.Children.Add(status);
        foreach (var tier in tiers)
        {
            var line = Loc.F("AdminUi_Extras_TierRow", Loc.Number(tier.Price));
            // A null species list joins to empty text. A tier whose base is missing wraps its
            // species in the "missing" text and gets a warning badge.
            var species = tier.BaseMissing
                ? Loc.F("AdminUi_Extras_TierSpeciesMissing", string.Join(", ", tier.TierSpecies ?? []))
                : string.Join(", ", tier.TierSpecies ?? []);
            MetricRow(line, species, tier.BaseMissing ? BadgeKind.Warning : null);
        }
        // Edit records the offer's kind and id and redraws, which routes RenderExtrasView into the
        // editor.
        CurrentTarget.Children.Add(LinkButton(ExtrasTexts.Edit, () => { _extrasEditing = (o.Kind, o.OfferId); RenderExtrasView(); }));
        EndPanel();
    }
}
