/*
 * Builds the ticket side of the admin panel: the status, priority, assignee and escalation
 * controls for the selected in-app ticket, a team-conversation section on a player's card, and the
 * list of deleted tickets in the archive. RenderTicketActions first hands off to the team or
 * Discord renderer, then shows a hint or placeholder rows until the loaded detail matches the
 * selection. Each write action checks its capability again with Guard when clicked, calls
 * AdminSessionHost with the window's _closed token, and passes the outcome to
 * ReportTicketWriteResultAsync. Archive loading uses _archiveLoading to block overlapping loads
 * and stores either the ticket list or an error code. RenderArchiveRows then draws that state into
 * _queueList, pushing it onto _cardTargets and popping it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using AldaDexAdmin = Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    // Tickets
    private void RenderTicketActions()
    {
        // The checks run in a fixed order: a selected team conversation wins over a Discord
        // ticket, and both win over an in-app ticket, so only one renderer ever draws.
        if (this._selectedTeamConversation is not null)
        {
            this.RenderTeamTicketActions(); return;
        }

        if (this._selectedDiscordTicket is not null)
        {
            this.RenderDiscordTicketActions();
            return;
        }

        if (this._selectedTicket is null)
        {
            this.Caption(AdminText.TicketManagement);
            this.Help(AdminText.TicketManageHint);
            return;
        }

        // Detail is used only when it has loaded and belongs to the current selection; a detail
        // left over from the previously selected ticket (_ticketDetailFor differs) shows five
        // placeholder rows instead of stale data.
        if (this._ticketDetail is not { } t || this._ticketDetailFor != this._selectedTicket)
        {
            this.Caption(AdminText.TicketManagement);
            LoadingRows(count: 5, height: 38);
            return;
        }

        // The target is captured once here, and every click handler below uses it, so an action
        // applies to the ticket that was rendered.
        AldaDexAdmin.TicketTarget target = t.Target;
        RenderTicketPlayerContext(t);
        Caption(AdminText.TicketManagement);
        this.Caption(AdminText.TicketStatus);
        if (this.Can(AldaDexAdmin.AdminCapability.SetTicketStatus))
        {
            var status = this.Select(
                AldaDexAdmin.AldaDexAdminKnownValues.TicketStatuses
                    .Select(s => (s, AdminText.TicketStatusLabel(s))),
                t.Status, double.NaN);
            status.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.CurrentTarget.Children.Add(status);
            var set = this.ApplyButton(AdminText.SetStatus, async () =>
            {
                // With no option chosen, a field error is shown and no request is sent.
                var chosen = status.SelectedValueKey;
                if (chosen is null)
                {
                    AdminFieldError.Show(status, AdminText.ChooseOption);
                    return;
                }

                // Can was evaluated when the panel was built; Guard checks the capability again at
                // click time, just before the write.
                if (!this.Guard(AldaDexAdmin.AdminCapability.SetTicketStatus))
                {
                    return;
                }

                AldaDexAdmin.AdminActionResult r = await AdminSessionHost.SetTicketStatusAsync(target, chosen, this._closed.Token);
                await this.ReportTicketWriteResultAsync(r, AdminText.StatusUpdated);
            }, "AdminSecondaryButtonStyle");
            set.Margin = new Thickness(0, 8, 0, 0);
            // The button starts disabled and, through the handler below, is enabled only while the
            // chosen status differs from the ticket's current one, so choosing "open" on an open
            // ticket leaves it disabled.
            set.IsEnabled = false;
            status.SelectionChanged += (_, _) => { set.IsEnabled = status.SelectedValueKey is { } c && c != t.Status; };
            this.CurrentTarget.Children.Add(set);
        }
        else
        {
            this.CurrentTarget.Children.Add(TicketStatusBadge(t.Status, AdminText.TicketStatusLabel(t.Status)));
        }

        Divider(S4, S4);

        this.Caption(AdminText.TicketPriority);
        if (this.Can(AldaDexAdmin.AdminCapability.SetTicketPriority))
        {
            // Any priority other than "urgent" is shown as "normal", so a value such as "low"
            // preselects the normal segment.
            var precedence = Segments(
                new (string Value, string Label)[] { ("normal", AdminText.PriorityNormal), ("urgent", AdminText.PriorityUrgent) },
                t.Priority == "urgent" ? "urgent" : "normal", async (key) =>
                {
                    // Clicking the segment that is already selected sends nothing; the comparison
                    // uses the same normalised value as the preselection above.
                    if (key == (t.Priority == "urgent" ? "urgent" : "normal"))
                    {
                        return;
                    }

                    if (!this.Guard(AldaDexAdmin.AdminCapability.SetTicketPriority))
                    {
                        return;
                    }

                    AldaDexAdmin.AdminActionResult r = await AdminSessionHost.SetTicketPriorityAsync(target, key, this._closed.Token);
                    await this.ReportTicketWriteResultAsync(r, AdminText.PriorityUpdated);
                }, false);
            if (t.Priority == "urgent")
            {
                // Index 1 is the urgent entry in the array above; the cast assumes the segment row
                // holds its buttons in that order and that they are Buttons.
                if (precedence.Child is StackPanel segmentRow)
                {
                    ((Button)segmentRow.Children[1]).Tag = "urgent";
                }
            }

            precedence.Margin = new Thickness(0);
            this.CurrentTarget.Children.Add(precedence);
        }
        else
        {
            // Without the capability, priority is shown read-only: a Danger badge for urgent,
            // Neutral for everything else.
            this.CurrentTarget.Children.Add(StatusBadge(t.Priority == "urgent" ? BadgeKind.Danger : BadgeKind.Neutral, AdminText.PriorityLabel(t.Priority)));
        }

        Divider(S4, S4);

        this.Caption(AdminText.TicketAssignees);
        // The chips panel is filled even when there are no assignees, but it is added only if at
        // least one chip exists; otherwise a hint is shown.
        WrapPanel chips = new WrapPanel();
        foreach (AldaDexAdmin.TicketStaff assignee in t.Assignees)
        {
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 2, 4, 2),
                Margin = new Thickness(0, 0, 8, 8),
                Background = this.ResBrush("AdminCardBrush"),
            };
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new TextBlock { Text = assignee.Name, FontSize = 12, Foreground = this.ResBrush("AdminHeadingTextBrush"), VerticalAlignment = VerticalAlignment.Center });
            if (this.Can(AldaDexAdmin.AdminCapability.RemoveTicketAssignee))
            {
                var remove = new Button
                {
                    Content = "\uE711",
                    Style = this.Res("AdminIconButtonStyle"),
                    Width = 20,
                    Height = 20,
                    FontSize = 8,
                    Margin = new Thickness(4, 0, 0, 0),
                    ToolTip = Loc.F("AdminUi_Support_RemoveAttachment", assignee.Name),
                };
                // Each handler captures its own loop variable, so a click removes the user on that
                // chip.
                remove.Click += async (_, _) =>
                {
                    if (!this.Guard(AldaDexAdmin.AdminCapability.RemoveTicketAssignee))
                    {
                        return;
                    }

                    AldaDexAdmin.AdminActionResult r = await AdminSessionHost.RemoveTicketAssigneeAsync(target, assignee.UserId, this._closed.Token);
                    await this.ReportTicketWriteResultAsync(r, string.Format(AdminText.AssigneeRemoved, assignee.Name));
                };
                inner.Children.Add(remove);
            }
            else
            {
                // Without a remove button the right margin of 6 plus the chip's right padding of 4
                // gives 10, matching the left padding of 10.
                inner.Margin = new Thickness(0, 0, 6, 0);
            }

            chip.Child = inner;
            chips.Children.Add(chip);
        }

        if (t.Assignees.Count == 0)
        {
            this.Help(AdminText.TicketNobodyAssigned);
        }
        else
        {
            this.CurrentTarget.Children.Add(chips);
        }

        if (this.Can(AldaDexAdmin.AdminCapability.AddTicketAssignee))
        {
            // Candidates are staff whose UserId is not already assigned; with staff A, B and C and
            // assignee B, the picker offers A and C, and with no candidates no picker is shown.
            var candidates = t.Staff.Where(s => t.Assignees.All(a => a.UserId != s.UserId))
                .Select(s => new AdminOption(s.UserId, s.Name)).ToList();
            if (candidates.Count > 0)
            {
                var pick = new AdminSearchableSelect(candidates, null, AdminText.AddAssignee) { HorizontalAlignment = HorizontalAlignment.Stretch };
                this.CurrentTarget.Children.Add(pick);
                Button add = this.ApplyButton(AdminText.Add, async () =>
                {
                    AdminOption? staffUser = pick.SelectedOption;
                    if (staffUser is null)
                    {
                        AdminFieldError.Show(pick, AdminText.SelectStaff);
                        return;
                    }

                    if (!this.Guard(AldaDexAdmin.AdminCapability.AddTicketAssignee))
                    {
                        return;
                    }

                    AldaDexAdmin.AdminActionResult r = await AdminSessionHost.AddTicketAssigneeAsync(target, staffUser.Value, this._closed.Token);
                    await this.ReportTicketWriteResultAsync(r, string.Format(AdminText.AssigneeAdded, staffUser.Label));
                }, "AdminSecondaryButtonStyle");
                add.Margin = new Thickness(0, 8, 0, 0);
                add.IsEnabled = false;
                // Add stays disabled until a staff member is picked; the null check inside the
                // handler still covers the case where the selection is cleared again.
                pick.SelectionChanged += (_, _) => { add.IsEnabled = pick.SelectedOption is not null; };
                this.CurrentTarget.Children.Add(add);
            }
        }

        Divider(S4, S4);

        // Escalation
        if (this.Can(AldaDexAdmin.AdminCapability.EscalateTicket))
        {
            this.Caption(AdminText.TicketEscalation);
            // A ticket already in the "escalated" status shows a note instead of the button.
            if (t.Status == "escalated")
            {
                this.Help(AdminText.AlreadyEscalated);
            }
            else
            {
                Button escalate = new Button { Content = AdminText.Escalate, Style = this.Res("AdminWarningButtonStyle") };
                escalate.Click += async (_, _) =>
                {
                    // Confirmation comes before the capability check; cancelling the dialog sends
                    // nothing.
                    if (!ConfirmDialogWindow.Ask(this, AdminText.EscalateConfirmTitle, AdminText.EscalateConfirmText,
                            AdminText.Escalate, AdminText.Cancel))
                    {
                        return;
                    }

                    if (!this.Guard(AldaDexAdmin.AdminCapability.EscalateTicket))
                    {
                        return;
                    }

                    AldaDexAdmin.AdminActionResult r = await AdminSessionHost.EscalateTicketAsync(target, this._closed.Token);
                    await this.ReportTicketWriteResultAsync(r, AdminText.TicketEscalated);
                };
                this.CurrentTarget.Children.Add(escalate);
            }

            // This divider sits inside the capability block, so users without escalation rights
            // see no empty section.
            Divider(S4, S4);
        }
    }

    // A player's team conversations surface on their admin card, so staff can start or open them
    // where the player is.
    private bool CanUseTeamTickets() => !this._accessRevoked && this.Allowed(AldaDexAdmin.AdminArea.Tickets);

    // Owner mode can read conversations but not start new ones.
    private bool CanStartTeamConversations() => this.CanUseTeamTickets() && !this._ownerMode;

    private void AppendTeamConversations(OverlayAdminPlayerDto p)
    {
        // The whole section is skipped when access has been revoked or the Tickets area is not
        // allowed.
        if (!this.CanUseTeamTickets())
        {
            return;
        }

        this.Caption(Loc.T("AdminTeam_Section"), top: 8);
        var cell = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (this.CanStartTeamConversations())
        {
            Button open = new()
            {
                Content = Loc.T("AdminTeam_Open"),
                Style = this.Res("AdminPrimaryButtonStyle"),
                Height = 30,
                Margin = new Thickness(0, 0, 8, 4),
            };
            AutomationPropertiesHelper(open, "AdminTeamOpen");
            open.Click += async (_, _) => await this.OpenTeamConversationDialogAsync(p);
            cell.Children.Add(open);
        }

        // A null inbox means it has not been fetched yet; the button label then has no count, and
        // a load is started at the end of this method.
        IReadOnlyList<OverlayAdminConversationDto>? inbox = this._teamInbox;
        // Newest first by UpdatedAt, so mine[0] is the player's most recently updated
        // conversation.
        List<OverlayAdminConversationDto>? mine = inbox?.Where(c => c.PlayerSteamId == p.SteamId)
            .OrderByDescending(c => c.UpdatedAt).ToList();
        Button show = new()
        {
            Content = mine is null ? Loc.T("AdminTeam_ShowInTickets") : Loc.F("AdminTeam_ShowInTicketsCount", mine.Count),
            Style = this.Res("AdminSecondaryButtonStyle"),
            Height = 30,
            Margin = new Thickness(0, 0, 8, 4),
        };
        AutomationPropertiesHelper(show, "AdminTeamShowInTickets");
        // The handler uses the list captured at render time; a later inbox load does not change it
        // until the card is rendered again.
        show.Click += (_, _) =>
        {
            if (mine is { Count: > 0 })
            {
                this.OpenTeamConversationInTickets(mine[0].Id);
                return;
            }

            // With no known conversation for this player, the Support tab opens on the team ticket
            // origin instead.
            this._ticketOrigin = AldaDexAdmin.AdminTicketOrigin.Team;
            this.SelectTab("Support");
        };
        cell.Children.Add(show);
        this.CurrentTarget.Children.Add(cell);

        // Load the inbox when it has not been fetched yet, so the count can be shown.
        if (mine is null)
        {
            // force: false lets an existing inbox or a load already in progress stand; the count
            // appears only once the card is rendered again.
            this.LoadTeamInbox(force: false);
        }
    }

    private static void AutomationPropertiesHelper(FrameworkElement element, string id)
    {
        AutomationProperties.SetAutomationId(element, id);
    }

    private async Task OpenTeamConversationDialogAsync(OverlayAdminPlayerDto p)
    {
        if (!this.CanStartTeamConversations())
        {
            return;
        }

        // Load the support categories for the dialog.
        IReadOnlyList<PlayerTicketCategoryDto> categories = Array.Empty<PlayerTicketCategoryDto>();
        try
        {
            // Categories are optional: with no API client, a failed or empty result, or an
            // exception, the list stays empty and the dialog still opens.
            if (App.AlvefenApi is { } api &&
                await api.GetSupportCategoriesAsync(this._closed.Token) is { Ok: true, Value: not null } loaded)
            {
                categories = loaded.Value.Categories;
            }
        }
        catch
        {
            // Categories stay empty when they cannot be loaded.
        }

        // A player without a name is shown by SteamId here and in the success toast.
        var dialog = new TeamConversationDialog(this, p.Name ?? p.SteamId, categories);
        // Closing the dialog without confirming, or without a request, ends the flow with no call.
        if (dialog.ShowDialog() is not true || dialog.Request is not { } draft)
        {
            return;
        }

        OverlayAdminConversationCreateRequest request = new(
            p.SteamId, p.Name, draft.Category?.Id, draft.Category?.Label, draft.Subject, draft.Body);
        ApiResult<OverlayAdminConversationDto> result = await this._api.CreateAdminConversationAsync(request, this._closed.Token);
        if (!result.Ok)
        {
            // On failure, the error is shown as a toast and the local inbox is left unchanged.
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), error: true);
            return;
        }

        ToastWindow.ShowMessage(this, Loc.F("AdminTeam_Created", result.Value.Number, p.Name ?? p.SteamId), error: false);
        // The new conversation is put at the front of the local inbox, and any existing entry with
        // the same Id is dropped, so it shows without duplicates before the forced reload below
        // returns.
        this._teamInbox = new[] { result.Value }.Concat((this._teamInbox ?? Array.Empty<OverlayAdminConversationDto>())
            .Where(c => c.Id != result.Value.Id)).ToList();
        this.OpenTeamConversationInTickets(result.Value.Id);
        this.LoadTeamInbox(force: true);
    }

    // Archive review: clicking a row opens the transcript viewer. A load already in progress is
    // not started again.
    private async Task LoadArchiveAsync()
    {
        // A second call while a load is running returns at once rather than waiting for the first.
        if (this._archiveLoading)
        {
            return;
        }

        this._archiveLoading = true;
        try
        {
            ApiResult<OverlayAdminArchiveListDto?> result = await this._api.GetAdminTicketArchiveAsync(this._closed.Token);
            if (result.Ok && result.Value is not null)
            {
                this._archive = result.Value.Tickets;
                this._archiveError = null;
            }
            else
            {
                // A failed result keeps any archive already loaded and records the server's error
                // code, or "unavailable" when there is none.
                this._archiveError = result.Error?.Code ?? "unavailable";
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the finally block still clears _archiveLoading, but nothing is
            // re-rendered because the window is closing.
            return;
        }
        catch
        {
            this._archiveError = "unavailable";
        }
        finally
        {
            this._archiveLoading = false;
        }

        // Only re-render if the window is still open and still showing the archive.
        if (this._tab == "Support" && this._archiveMode && !this._closed.IsCancellationRequested)
        {
            this.RenderQueuePane();
        }
    }

    private void RenderArchiveRows()
    {
        // Rows can only be drawn once the queue pane has created its list and count controls.
        if (this._queueList is null || this._ticketCount is null)
        {
            return;
        }

        // The count is blank while the archive has not loaded, rather than showing 0.
        this._ticketCount.Text = this._archive is {} archived ? archived.Count.ToString(CultureInfo.InvariantCulture) : "";
        this._queueList.Children.Clear();
        this._cardTargets.Push(this._queueList);
        try
        {
            // Before the first successful load, a failure that has finished shows an error text;
            // while loading, or before any attempt, four skeleton rows are shown.
            if (this._archive is null)
            {
                if (this._archiveError is not null && !this._archiveLoading)
                {
                    this.Help(Loc.T("AdminArchive_LoadFailed"));
                }
                else
                {
                    LoadingRows(count: 4, height: 64);
                }

                return;
            }

            // An empty list that did load shows the empty state, which is different from the
            // failure text above.
            if (this._archive.Count == 0)
            {
                this.EmptyState(Loc.T("AdminArchive_Empty"), Loc.T("AdminArchive_EmptyHint"));
                return;
            }

            foreach (OverlayAdminArchivedTicketDto ticket in this._archive)
            {
                this._queueList.Children.Add(ArchiveRow(ticket));
            }
        }
        finally
        {
            this._cardTargets.Pop();
        }
    }

    private Button ArchiveRow(OverlayAdminArchivedTicketDto ticket)
    {
        StackPanel textStack = new();
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = ticket.Label, FontFamily = (System.Windows.Media.FontFamily)this.FindResource("AdminMonoFont"), FontSize = 11, Foreground = this.ResBrush("AdminMutedTextBrush") });
        TextBlock deleted = new()
        {
            Text = RelativeTime(ticket.DeletedAt?.ToString("O")),
            FontSize = 11,
            Foreground = this.ResBrush("AdminMutedTextBrush"),
        };
        Grid.SetColumn(deleted, 1);
        header.Children.Add(deleted);
        textStack.Children.Add(header);
        textStack.Children.Add(new TextBlock
        {
            Text = ticket.Subject,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = this.ResBrush("AdminHeadingTextBrush"),
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = ticket.Subject,
        });

        // Who made it, who deleted it when, and why: why a ticket is gone is the one thing you
        // cannot see by glancing at the list.
        string deletedLine = string.IsNullOrWhiteSpace(ticket.DeletedBy) ? "" : Loc.F("AdminArchive_By", ticket.DeletedBy);
        // Blank parts are dropped before joining; with no creator name and category "Bug" the line
        // reads "Bug · " followed by the deleted phrase.
        string meta = string.Join(" · ", new[]
        {
            ticket.CreatorName,
            ticket.Category,
            Loc.F("AdminArchive_DeletedBy", RelativeTime(ticket.DeletedAt?.ToString("O")), deletedLine),
        }.Where(v => !string.IsNullOrWhiteSpace(v)));
        textStack.Children.Add(new TextBlock
        {
            Text = meta,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.ResBrush("AdminMutedTextBrush"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        // The reason line appears only when a reason was given.
        if (!string.IsNullOrWhiteSpace(ticket.DeleteReason))
        {
            textStack.Children.Add(new TextBlock
            {
                Text = Loc.F("AdminArchive_Reason", ticket.DeleteReason),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = this.ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        // Badges: archived, the kind of ticket, and whether a transcript was saved.
        WrapPanel badges = new() { Margin = new Thickness(0, 6, 0, 0) };
        badges.Children.Add(StatusBadge(BadgeKind.Disabled, Loc.T("AdminTicket_OriginArchive")));
        // Only a Kind of exactly "discord" gets the Discord label; every other value is labelled
        // as a team ticket.
        badges.Children.Add(StatusBadge(BadgeKind.Neutral, Loc.T(ticket.Kind == "discord" ? "AdminArchive_KindDiscord" : "AdminArchive_KindTeam")));
        // The transcript badge appears only when at least one transcript version was saved.
        if (ticket.TranscriptVersions > 0)
        {
            badges.Children.Add(StatusBadge(BadgeKind.Accent, Loc.T("AdminArchive_Transcript")));
        }

        textStack.Children.Add(badges);

        Button row = new()
        {
            Content = textStack,
            Style = this.Res("AdminRowButtonStyle"),
            Padding = new Thickness(12, 10, 12, 8),
            ToolTip = Loc.T("AdminArchive_Transcript"),
        };
        // The automation id is built from the ticket label, so two tickets with the same label
        // share an id.
        AutomationProperties.SetAutomationId(row, "AdminArchivedTicket_" + ticket.Label);
        // Every row opens the transcript viewer when clicked, whether or not the ticket has the
        // transcript badge.
        row.Click += async (_, _) => await this.OpenTranscriptAsync(ticket);
        return row;
    }
}
