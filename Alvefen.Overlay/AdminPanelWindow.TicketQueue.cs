/*
 * Keeps the support ticket queue column in step with a cached queue page that has a freshness
 * window, and drives ticket selection and detail loading. LoadTicketQueue first applies the
 * session host's cached page for the current query. It starts FetchTicketQueueAsync only when that
 * page is missing, stale or forced. The fetch drops duplicate in-flight queries and discards
 * results for a query that is no longer current. ApplyQueueQuery normalizes filter changes, clears
 * the queue state and reloads. SelectTicket resets per-ticket state, and BeginTicketLoad runs the
 * capability and detail reads through a latest-request gate so only the newest selection applies
 * its result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Contracts;

namespace Alvefen.Overlay
{
    /// <summary>
    /// Support > Tickets: the filterable queue column, the cached queue page
    /// with its freshness window, and ticket selection with detail loading.
    /// </summary>
    public partial class AdminPanelWindow
    {
        /// <summary>
        /// Uses the cached page before any network call so the pane has rows at once. Each filter
        /// combination has its own cache entry, keyed by "tickets" plus the query string built from
        /// the query.
        /// </summary>
        private void LoadTicketQueue(bool force)
        {
            var session = AdminSessionHost;
            if (session == null)
            {
                // Without a session host there is nothing to read or fetch, so the current queue
                // state is left as it is.
                return;
            }
            // The query is captured once so the cache lookup and the fetch use the same value even
            // if _ticketQuery changes.
            var query = _ticketQuery;
            var (page, at) = session.GetCachedPageState<TicketQueuePage>(
                "tickets" + AldaDexAdminSessionHost.BuildTicketQueueQueryString(query));
            // On a cache miss the existing page, timestamp and error stay untouched until the
            // fetch finishes.
            if (page != null)
            {
                _ticketQueue = page;
                _ticketQueueAt = at;
                _ticketQueueError = null;
            }
            // A non-forced call stops here only when there is a cached page with a timestamp that
            // lies within TicketQueueFreshFor. A page without a timestamp counts as stale and is
            // refetched.
            if (page != null && at.HasValue
                && DateTimeOffset.UtcNow - at.Value < TicketQueueFreshFor
                && !force)
            {
                return;
            }
            // The fetch is started and not awaited; it records its own errors and re-renders when
            // it finishes.
            _ = FetchTicketQueueAsync(query);
        }

        /// <summary>
        /// The result is applied only if the query is still the selected one. After the await it
        /// re-renders the queue pane and the thread header while the Support tab is showing.
        /// </summary>
        private async Task FetchTicketQueueAsync(TicketQueueQuery query)
        {
            // A second call for the query already in flight returns here, so repeated loads for
            // one filter collapse into one request. A different query still runs and takes over
            // the in-flight marker.
            if (AdminSessionHost == null || _ticketQueueLoadingFor == query)
            {
                return;
            }
            _ticketQueueLoadingFor = query;
            // Renders before awaiting because RenderQueuePane treats a non-null
            // _ticketQueueLoadingFor as loading and shows the refreshing count.
            RenderQueuePane();
            try
            {
                var (page, error) = await AdminSessionHost.ReadTicketQueueAsync(query, _closed.Token);
                // If the filters changed during the await, this result is dropped so an older
                // query cannot overwrite the newer one's page.
                if (query != _ticketQuery)
                {
                    return;
                }
                if (page != null)
                {
                    _ticketQueue = page;
                    _ticketQueueAt = DateTimeOffset.UtcNow;
                    _ticketQueueError = null;
                }
                else
                {
                    // If a page was loaded earlier (its timestamp is set), it is kept so stale
                    // rows can still show under the QueueStale hint. The queue is cleared only
                    // when no page was ever loaded.
                    _ticketQueueError = error ?? "unexpected_response";
                    if (_ticketQueueAt == null)
                    {
                        _ticketQueue = null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from the window closing, so the method returns without a
                // re-render; the finally block still runs.
                return;
            }
            catch (Exception)
            {
                // Any other exception records a generic error and leaves the previous page in
                // place.
                _ticketQueueError = "unexpected_response";
            }
            finally
            {
                // The marker is cleared only if it still names this query, because a fetch for a
                // newer query may already have replaced it.
                if (_ticketQueueLoadingFor == query)
                {
                    _ticketQueueLoadingFor = null;
                }
            }
            // Re-renders only while the Support tab is showing and the window has not closed.
            if (_tab == "Support" && !_closed.IsCancellationRequested)
            {
                RenderQueuePane();
                RenderThreadHeader();
            }
        }


        /// <summary>
        /// Blank or whitespace search text becomes null and other text is trimmed, so " foo " and
        /// "foo" compare equal under record equality. An unchanged query is a no-op. The page,
        /// timestamp and error are cleared first so a cache hit for the new query can repopulate
        /// them, and a miss shows loading rows.
        /// </summary>
        private void ApplyQueueQuery(TicketQueueQuery query)
        {
            var normalized = query with
            {
                Search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim(),
            };
            if (normalized == _ticketQuery)
            {
                return;
            }
            _ticketQuery = normalized;
            _ticketQueue = null;
            _ticketQueueAt = null;
            _ticketQueueError = null;
            LoadTicketQueue(force: false);
            // Needed when LoadTicketQueue finds a fresh cached page and returns without starting a
            // fetch, since only the fetch renders on its own.
            RenderQueuePane();
        }

        /// <summary>
        /// Rebuilds the filter header, the count and the row list from the current state. It
        /// returns early until the three target controls exist.
        /// </summary>
        private void RenderQueuePane()
        {
            if (_queueList == null || _ticketFilters == null || _ticketCount == null)
            {
                return;
            }
            var filterStack = new StackPanel();
            var teamLinked = CanUseTeamTickets();
            if (teamLinked)
            {
                // Owner mode hides the player segment, so a selected AldaDex origin is moved to
                // All to keep a visible segment selected.
                if (_ownerMode && _ticketOrigin == AdminTicketOrigin.AldaDex)
                {
                    _ticketOrigin = AdminTicketOrigin.All;
                }
                string originKey;
                if (_archiveMode)
                {
                    originKey = "archive";
                }
                else
                {
                    originKey = _ticketOrigin switch
                    {
                        AdminTicketOrigin.AldaDex => "player",
                        AdminTicketOrigin.Team => "team",
                        AdminTicketOrigin.Discord => "discord",
                        _ => "all",
                    };
                }
                var originRow = Segments(new[]
                {
                    ("all", Loc.T("AdminTicket_OriginAll")),
                    ("player", Loc.T("AdminTicket_OriginPlayer")),
                    ("discord", Loc.T("AdminTicket_OriginDiscord")),
                    ("team", Loc.T("AdminTicket_OriginTeam")),
                    ("archive", Loc.T("AdminTicket_OriginArchive")),
                }.Where(choice => !_ownerMode || choice.Item1 != "player"), originKey, key =>
                {
                    // Switching origin only sets state and re-renders; the merge below filters
                    // locally, so the queue is not refetched. The archive load is started without
                    // being awaited.
                    _archiveMode = key == "archive";
                    if (_archiveMode)
                    {
                        LoadArchiveAsync();
                    }
                    else
                    {
                        _ticketOrigin = key switch
                        {
                            "player" => AdminTicketOrigin.AldaDex,
                            "team" => AdminTicketOrigin.Team,
                            "discord" => AdminTicketOrigin.Discord,
                            _ => AdminTicketOrigin.All,
                        };
                    }
                    RenderQueuePane();
                });
                originRow.Margin = new Thickness(0, 0, 0, 8);
                filterStack.Children.Add(originRow);
                // Archive mode replaces the status filter and the rows with the archive view and
                // stops here.
                if (_archiveMode)
                {
                    _ticketFilters.Content = filterStack;
                    RenderArchiveRows();
                    return;
                }
            }
            // A null status means "all", and choosing "all" writes null back so the query matches
            // the unfiltered cache key. A filter whose Value is null also maps to "all".
            var status = _ticketQuery.Status ?? "all";
            var segmented = Segments(AdminText.TicketQueueFilters.Select(
                f => (f.Value ?? "all", f.Label)), status, key => ApplyQueueQuery(
                    _ticketQuery with { Status = key == "all" ? null : key }));
            segmented.Margin = new Thickness(0, 0, 0, 12);
            filterStack.Children.Add(segmented);
            _ticketFilters.Content = filterStack;
            var queueRows = _ticketQueue?.Rows;
            // Team and Discord inbox rows are passed to the merge only when the window is linked
            // to team tickets.
            var teamRows = teamLinked ? _teamInbox : null;
            var discordRows = teamLinked ? _discordInbox : null;
            var rows = AdminTicketInbox.Merge(
                queueRows,
                teamRows,
                discordRows,
                _ticketOrigin,
                _ticketQuery);
            var loading = _ticketQueueLoadingFor != null || _teamInboxLoading || _discordInboxLoading;
            bool showPlayer, showTeam, showDiscord;
            string countText;
            // A source is shown only when the chosen origin includes it and its rows have loaded.
            // For example, origin Team with no team inbox yet shows no source, so the count is
            // blank and loading rows appear.
            var playerOrigin = _ticketOrigin is AdminTicketOrigin.All or AdminTicketOrigin.AldaDex;
            showPlayer = playerOrigin && queueRows != null;
            showTeam = _ticketOrigin is AdminTicketOrigin.All or AdminTicketOrigin.Team;
            showTeam = showTeam && teamRows != null;
            showDiscord = _ticketOrigin is AdminTicketOrigin.All or AdminTicketOrigin.Discord;
            showDiscord = showDiscord && discordRows != null;
            // The count is blank when nothing can be shown, "Refreshing" while any source is
            // loading, and otherwise the merged row count.
            if (!showPlayer && !showTeam && !showDiscord) countText = "";
            else if (loading) countText = AdminText.Refreshing;
            else countText = rows.Count.ToString(CultureInfo.InvariantCulture);
            _ticketCount.Text = countText;
            _queueList.Children.Clear();
            // The push is paired with the pop in the finally block, so every early return below
            // still leaves _cardTargets balanced.
            _cardTargets.Push(_queueList);
            try
            {
                // With no loaded source, owner-mode inbox errors take precedence, then a queue
                // error, and otherwise five placeholder rows are shown.
                if (!(showPlayer || showTeam || showDiscord))
                {
                    // Error panels appear only when nothing is loading, so a retry in progress
                    // shows the loading state instead.
                    if (_ownerMode && !loading && (_teamInboxError != null || _discordInboxError != null))
                    {
                        InlineError(AdminText.TicketsUnavailable,
                            (AdminText.Retry, () => RefreshSupport()));
                        return;
                    }
                    if (_ticketQueueError != null && !loading)
                    {
                        InlineError(AdminText.TicketsUnavailable,
                            (AdminText.Retry, () => RefreshSupport()),
                            (AdminText.OpenWebAdmin, () => SelectTab("WebAdmin")));
                        return;
                    }
                    LoadingRows(5, 64);
                    return;
                }
                if (_ownerMode)
                {
                    Help(Loc.T("AdminUi_OwnerMode_TicketsHint"));
                }
                // Hints stack above the rows, so a stale queue, failed inboxes and an unlinked
                // Discord guild can each add a note.
                if (playerOrigin && _ticketQueueError != null)
                {
                    Help(AdminText.QueueStale);
                }
                if (_ticketOrigin is AdminTicketOrigin.All or AdminTicketOrigin.Team
                    && teamLinked && _teamInboxError != null)
                {
                    Help(Loc.T("AdminTicket_TeamLoadFailed"));
                }
                if (_ticketOrigin is AdminTicketOrigin.All or AdminTicketOrigin.Discord
                    && teamLinked && _discordInboxError != null)
                {
                    Help(Loc.T("AdminDiscord_LoadFailed"));
                }
                if (_ticketOrigin == AdminTicketOrigin.Discord && discordRows != null && !_discordGuildLinked)
                {
                    Help(Loc.T("AdminDiscord_NotLinked"));
                }
                if (rows.Count == 0)
                {
                    EmptyState(AdminText.TicketsEmpty, AdminText.TicketsEmptyHint);
                    return;
                }
                // Indexes queue rows by their AldaDex key and keeps the first row for a duplicate
                // number, because ToDictionary would throw on a duplicate key. A merged player row
                // with no match is skipped.
                var queueByNumber = (queueRows ?? Array.Empty<TicketQueueRow>())
                    .GroupBy(r => AdminTicketInbox.AldaDexKey(r.Number))
                    .ToDictionary(g => g.Key, g => g.First());
                foreach (var row in rows)
                {
                    if (row.Source == AdminTicketSource.Team)
                    {
                        _queueList.Children.Add(TeamTicketRow(row));
                    }
                    else if (row.Source == AdminTicketSource.Discord)
                    {
                        _queueList.Children.Add(DiscordTicketRow(row));
                    }
                    else if (queueByNumber.TryGetValue(row.Key, out var item))
                    {
                        _queueList.Children.Add(TicketRow(item));
                    }
                }
            }
            finally
            {
                _cardTargets.Pop();
            }
        }

        /// <summary>
        /// The number is zero-padded to four digits, so "42" becomes "#0042"; longer numbers are
        /// unchanged.
        /// </summary>
        private Button TicketRow(TicketQueueRow row)
        {
            var content = new StackPanel();
            var topLine = new Grid();
            topLine.ColumnDefinitions.Add(new ColumnDefinition());
            topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topLine.Children.Add(new TextBlock
            {
                Text = $"#{row.Number.PadLeft(4, '0')}",
                FontFamily = (FontFamily)FindResource("AdminMonoFont"),
                FontSize = 11,
                Foreground = ResBrush("AdminMutedTextBrush"),
            });
            var timeText = new TextBlock
            {
                Text = RelativeTime(row.CreatedAt),
                FontSize = 11,
                Foreground = ResBrush("AdminMutedTextBrush"),
            };
            Grid.SetColumn(timeText, 1);
            topLine.Children.Add(timeText);
            content.Children.Add(topLine);
            content.Children.Add(new TextBlock
            {
                Text = row.Subject,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = ResBrush("AdminHeadingTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
                ToolTip = row.Subject,
            });
            // Joins the non-blank values of the player name and category with a middle dot; the
            // line is omitted when both are blank.
            var secondary = string.Join(" · ", new[] { row.PlayerName, row.CategoryLabel }
                .Where(v => !string.IsNullOrWhiteSpace(v)));
            if (secondary.Length > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = secondary,
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ResBrush("AdminMutedTextBrush"),
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
            var badges = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            if (!string.IsNullOrWhiteSpace(row.StatusLabel))
            {
                badges.Children.Add(TicketStatusBadge(
                    AdminText.TicketStatusKeyFromLabel(row.StatusLabel),
                    AdminText.TicketStatusDisplay(row.StatusLabel)));
            }
            if (row.Urgent)
            {
                badges.Children.Add(StatusBadge(BadgeKind.Danger, AdminText.PriorityUrgent));
            }
            content.Children.Add(badges);
            var button = new Button
            {
                Content = content,
                Style = Res("AdminRowButtonStyle"),
                Tag = row.Number == _selectedTicket ? "selected" : null,
                Padding = new Thickness(12, 10, 12, 8),
            };
            button.Click += (_, _) => SelectTicket(row.Number);
            return button;
        }

        /// <summary>
        /// Maps a status key to a badge colour kind; any key not listed falls back to Neutral.
        /// </summary>
        private Border TicketStatusBadge(string statusKey, string label)
        {
            var kind = statusKey switch
            {
                "new" or "open" => BadgeKind.Accent,
                "waiting_staff" or "assigned" => BadgeKind.Warning,
                "escalated" => BadgeKind.Danger,
                "resolved" or "closed" => BadgeKind.Disabled,
                _ => BadgeKind.Neutral,
            };
            return StatusBadge(kind, label);
        }

        /// <summary>
        /// Reselecting the open ticket only closes the drawer in the narrow layout and does not
        /// reload. A new selection clears the team and Discord selections, the reply draft and the
        /// old detail, then starts the load and redraws three panes.
        /// </summary>
        private void SelectTicket(string number)
        {
            if (_selectedTicket == number)
            {
                if (_supportNarrow)
                {
                    SetDrawer(open: false);
                }
                return;
            }
            _selectedTeamConversation = null;
            _selectedDiscordTicket = null;
            _selectedTicket = number;
            _replyDraft = "";
            _ticketDetailFor = null;
            _ticketDetail = null;
            _ticketDetailError = null;
            BeginTicketLoad(number);
            RenderQueuePane();
            RenderThreadPane();
            RenderManagementPane();
        }

        /// <summary>
        /// A cached detail is shown only when no detail is currently displayed, so a refresh of the
        /// same ticket keeps what is on screen. Begin() issues a new gate ticket, which makes older
        /// in-flight loads no longer current.
        /// </summary>
        private void BeginTicketLoad(string number)
        {
            if (AdminSessionHost == null)
            {
                return;
            }
            var (cached, _) = AdminSessionHost.GetCachedPageState<TicketDetailState>($"tickets/{number}");
            if (cached != null && _ticketDetail == null)
            {
                _ticketDetail = cached;
                _ticketDetailFor = number;
            }
            _ticketLoadingFor = number;
            _ = LoadTicketThenRerenderAsync(number, _supportView.Begin());
        }

        /// <summary>
        /// Capabilities are refreshed before the detail read. Each await also waits on the gate
        /// token, so a superseded load stops waiting and exits through the cancellation branch.
        /// </summary>
        private async Task LoadTicketThenRerenderAsync(string ticketNumber, LatestRequestGate.RequestTicket ticket)
        {
            TicketDetailState detail = null;
            string error = null;
            try
            {
                await AdminSessionHost.RefreshTicketCapabilitiesAsync(ticketNumber, _closed.Token)
                    .WaitAsync(ticket.Token);
                (detail, error) = await AdminSessionHost.ReadTicketDetailPageStateAsync(ticketNumber, _closed.Token)
                    .WaitAsync(ticket.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // Any failure other than cancellation becomes a generic error code.
                error ??= "unexpected_response";
            }
            finally
            {
                if (_ticketLoadingFor == ticketNumber)
                {
                    _ticketLoadingFor = null;
                }
            }
            // The result is applied only if the window is open, this request is still the latest,
            // and the ticket is still selected.
            if (_closed.IsCancellationRequested || !ticket.IsCurrent || _selectedTicket != ticketNumber)
            {
                return;
            }
            _capabilitiesSteamId = "ticket:" + ticketNumber;
            _ticketDetailFor = ticketNumber;
            // A failed read keeps a detail already on screen, such as one from the cache, and the
            // error is set only when no detail arrived.
            if (detail != null || _ticketDetail == null)
            {
                _ticketDetail = detail;
            }
            _ticketDetailError = detail == null ? error : null;
            UpdateSessionIndicator();
            if (_tab != "Support")
            {
                return;
            }
            RenderThreadPane();
            RenderManagementPane();
        }

        /// <summary>
        /// Shows a success or error toast. After a success it waits 0.8 seconds, then force-reloads
        /// the queue and reloads the selected ticket if the Support tab is still showing.
        /// </summary>
        private async Task ReportTicketWriteResultAsync(AdminActionResult result, string successMessage)
        {
            ToastWindow.ShowMessage(this, result.Success ? successMessage : DescribeAdminWriteError(result.ErrorCode), !result.Success);
            if (!result.Success)
            {
                return;
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(0.8), _closed.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (_closed.IsCancellationRequested || _tab != "Support")
            {
                return;
            }
            LoadTicketQueue(force: true);
            if (_selectedTicket is { } selected)
            {
                BeginTicketLoad(selected);
            }
        }

        /// <summary>
        /// Null when no queue page is loaded or the selected ticket is not on the current page.
        /// </summary>
        private TicketQueueRow SelectedQueueRow =>
            _ticketQueue?.Rows.FirstOrDefault(r => r.Number == _selectedTicket);
    }
}
