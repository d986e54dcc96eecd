/*
 * Builds the server section of the admin panel. Side-nav buttons store a group key and call
 * ShowServerSection, which settles on a visible group and sub-section, rebuilds the shell and lays
 * out that group's cards. Each card gets a StackPanel slot added to CurrentTarget in page order,
 * so async content can fill it later without reordering the page. LoadCard paints cached state or
 * a loading placeholder at once and then starts a background refresh. The _cardTargets stack
 * decides where helper-drawn controls land, so every push must be matched by a pop, and a request
 * ticket lets async work tell whether its page is still the one on screen.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Builds a horizontal icon-plus-label button. The icon comes from GroupMeta for the key, and
    /// the button is recorded in _serverNavButtons so ShowServerSection can mark the active group
    /// through its Tag.
    /// </summary>
    private Button SideNavItem(string key, string label)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = GroupMeta[key].Icon,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminIconFont"),
            FontSize = 14,
            Width = 20,
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Style = Res("AdminSideNavItemStyle") };
        // Clicking only changes the selected group and re-renders; ShowServerSection then checks
        // visibility and falls back if needed.
        button.Click += (_, _) => { _serverGroup = key; ShowServerSection(); };
        _serverNavButtons[key] = button;
        return button;
    }

    /// <summary>
    /// Entry point for every server-page redraw. forceRefresh is passed to the loaders, which then
    /// treat cached state as stale.
    /// </summary>
    private void ShowServerSection(bool forceRefresh = false)
    {
        if (_accessRevoked)
            return;

        // A stored group that is no longer visible is replaced by the first visible one. For
        // example, a stored "Voice" with visible keys ["Overview", "Rules"] becomes "Overview".
        var visibleGroupKeys = VisibleServerGroupKeys(includeOverview: true).ToList();
        if (visibleGroupKeys.Count == 0)
        {
            ShowNoPermissions();
            return;
        }
        if (!visibleGroupKeys.Contains(_serverGroup))
            _serverGroup = visibleGroupKeys[0];

        // The ?. leaves subs null when the group has no Sections list, and hidden sections are
        // filtered out before the choice below.
        var subs = ServerGroups.FirstOrDefault(g => g.Key == _serverGroup).Sections
            ?.Where(sb => GroupVisible(_serverGroup, sb.Key))
            .Select(sb => sb.Key).ToList();

        // A missing sub-key reads as "" via ??, so it fails Contains and the first visible section
        // is stored instead.
        if (subs is { Count: > 0 } && !subs.Contains(_serverSub.GetValueOrDefault(_serverGroup) ?? ""))
            _serverSub[_serverGroup] = subs[0];

        EnsureServerShell();
        _rootTarget = _serverContent;
        // Only the current group's button gets the "active" tag; all others are cleared to null.
        foreach (var (key, button) in _serverNavButtons)
            button.Tag = key == _serverGroup ? "active" : null;

        // The or-pattern binds to _serverGroup, so owner mode covers only the Rules and
        // Communication groups.
        bool ownerMode = _ownerMode
            && _serverGroup is "Rules" or "Communication";
        // Without a session host, only Voice and owner-mode pages can render. Everything else
        // switches to Overview and hands off to LoadServer without drawing.
        if (AdminSessionHost is null && _serverGroup != "Voice" && !ownerMode)
        {
            _serverGroup = "Overview";
            RunAuto(LoadServer);
            return;
        }
        // A new ticket is taken for this render; async fills check ticket.IsCurrent before
        // touching their slot, as FillAsync does.
        var ticket = _serverView.Begin();
        ClearRoot();
        _serverScroll?.ScrollToTop();
        FadeIn(_serverContent);
        // Diagnostics uses its own heading text; every other group takes the Title of its
        // ServerGroups entry.
        string heading = _serverGroup == "Diagnostics"
            ? AdminText.ServerDiagnostics : ServerGroups.First(g => g.Key == _serverGroup).Title;
        PageHeader(heading, GroupMeta[_serverGroup].Subtitle);
        AppendSubNavigation();

        var sub = _serverSub.GetValueOrDefault(_serverGroup);
        // Voice cards render without needing a host, so this branch comes before the host check.
        if (_serverGroup == "Voice")
        {
            RenderVoiceSettingsCard(NewSlot(), ticket);
            RenderVoiceGroupsCard(NewSlot(), ticket);
            if (_ownerMode)
                Help(Services.Loc.T("AdminUi_OwnerMode_AldaDexOnly"));
            return;
        }
        if (ownerMode)
        {
            RenderOwnerModeServerPage(_serverGroup, ticket);
            return;
        }
        var host = AdminSessionHost;
        if (host is null)
            return;
        // Bundles the window, ticket and host so page-scoped render methods can reach them without
        // extra parameters.
        var page = new ServerPageScope { window = this, ticket = ticket, host = host };
        // Guarded cases are tried in order, so the plain "Rules" and "Activity" cases only catch
        // sub-sections not matched above.
        switch (_serverGroup)
        {
            case "Overview":
                ShowOverview(ticket, forceRefresh);
                break;
            case "Environment":
            {
                var environmentState = NewSlot();
                var environment = new EnvironmentPageScope { environmentState = environmentState, page = page };
                environment.RefreshEnvironmentState();
                // Each card is added only when its area is allowed. The trailing strings are the
                // capability pages handed to the loader.
                if (Allowed(AdminArea.Weather))
                    LoadCard(NewSlot(), AdminText.Weather, "weather",
                             host.ReadWeatherPageStateAsync,
                             environment.RenderWeather, ticket, forceRefresh, "weather");
                if (Allowed(AdminArea.DayCycle))
                    LoadCard(NewSlot(), AdminText.ServerTexts.DayCycle, "day-cycle",
                             host.ReadDayCyclePageStateAsync, environment.RenderDayCycle,
                             ticket, forceRefresh, "day-cycle");
                break;
            }
            // The Population sub-page draws the limits panel and the population card without an
            // Allowed check of its own.
            case "Rules" when sub == "Population":
                RenderServerLimitsPanelCard(NewSlot(), ticket);
                LoadCard(NewSlot(), AdminText.ServerTexts.Population, "population",
                         host.ReadPopulationPageStateAsync, RenderPopulationCards, ticket, forceRefresh,
                         "population");
                break;
            case "Rules" when sub == "Mixpacking":
                if (Allowed(AdminArea.Mixpacking))
                    LoadCard(NewSlot(), AdminText.ServerTexts.Mixpacking, "mixpacking",
                             host.ReadMixpackPageStateAsync, AppendMixpackConfigCard, ticket, forceRefresh,
                             "mixpacking");
                if (Allowed(AdminArea.MixpackRules))
                    LoadCard(NewSlot(), AdminText.ServerTexts.MixpackRules, "mixpack-rules",
                             host.ReadMixpackRulesPageStateAsync,
                             page.RenderMixpackRules, ticket, forceRefresh,
                             "mixpack-rules");
                break;
            case "Rules":
                LoadCard(NewSlot(), AdminText.GroupLimits, "group-limits",
                         host.ReadGroupLimitsPageStateAsync, RenderGroupLimitsCard, ticket, forceRefresh,
                         "group-limits");
                break;
            case "Communication":
                if (Allowed(AdminArea.Announcements))
                    LoadCard(NewSlot(), AdminText.ServerTexts.Announcements, "announcements",
                             host.ReadAnnouncementsPageStateAsync, RenderAnnouncements, ticket, forceRefresh,
                             "announcements");
                if (Allowed(AdminArea.Messages))
                    LoadCard(NewSlot(), MessageTexts.Title, "messages",
                             host.ReadMessagesPageStateAsync, RenderMessagesCard, ticket, forceRefresh,
                             "messages");
                break;
            case "Maintenance":
                if (Allowed(AdminArea.ServerControl))
                    LoadCapabilityCard(NewSlot(), AdminText.ServerTexts.ServerControl,
                                       AppendServerControlCard, ticket, "overview");
                // The cards created between BeginCardRow and EndCardRow are grouped into one row.
                BeginCardRow(380);
                if (Allowed(AdminArea.AutoRestart))
                    LoadCard(NewSlot(), AdminText.ServerTexts.ScheduledRestarts, "auto-restart",
                             host.ReadAutoRestartPageStateAsync,
                             AppendAutoRestartCard, ticket, forceRefresh, "auto-restart");
                if (Allowed(AdminArea.AiWipe))
                    LoadCard(NewSlot(), AdminText.ServerTexts.WipeSchedule, "ai-wipe",
                             host.ReadAiWipePageStateAsync,
                             AppendAiWipeCard, ticket, forceRefresh, "ai-wipe");
                EndCardRow();
                if (Allowed(AdminArea.Purge))
                    LoadCapabilityCard(NewSlot(), AdminText.ServerTexts.DangerZone,
                                       AppendPurgeCard, ticket, "netcode");
                if (IsAldaDexOwner)
                    RenderConfigEditorNote();
                break;
            case "Activity" when sub == "LiveFeed":
                LoadCard(NewSlot(), AdminText.ServerTexts.LiveFeed, "live-feed",
                         host.ReadLiveFeedPageStateAsync,
                         RenderLiveFeedCard, ticket, forceRefresh, "live-feed");
                break;
            case "Activity":
            {
                // Takes a snapshot of the filter so the page key and ReadLogsAsync both use the
                // same query. The query string in the key gives each filter its own cache entry.
                var query = _logsQuery;
                if (Allowed(AdminArea.Logs))
                {
                    LoadCard(NewSlot(), AdminText.ServerTexts.ActivityLog,
                             "logs" + AldaDexAdminSessionHost.BuildLogsQueryString(query),
                             new EnvironmentPageScope { query = query, page = page }.ReadLogsAsync,
                             AppendLogViewerCard, ticket, forceRefresh);
                    LoadCard(NewSlot(), AdminText.ServerTexts.ChatLog, "logs",
                             host.ReadLogsConfigPageStateAsync,
                             page.RenderLogsConfig,
                             ticket, forceRefresh, "logs");
                }
                if (Allowed(AdminArea.Killfeed))
                    LoadCard(NewSlot(), AdminText.ServerTexts.Killfeed, "killfeed",
                             host.ReadKillfeedPageStateAsync, AppendKillfeedCard, ticket, forceRefresh,
                             "killfeed");
                break;
            }
            case "Diagnostics":
                var slot = NewSlot();
                // Fire-and-forget: FillAsync shows a placeholder first and swaps in the
                // diagnostics once the ticket is still current.
                _ = FillAsync(slot, ticket, page.RenderDiagnosticsAsync);
                break;
        }
    }

    /// <summary>
    /// Draws a segment switcher only when the group has more than one visible section.
    /// </summary>
    private void AppendSubNavigation()
    {
        var subs = ServerGroups
            .FirstOrDefault(g => g.Key == _serverGroup).Sections
            ?.Where(sb => GroupVisible(_serverGroup, sb.Key)).ToArray();
        if (subs is not { Length: > 1 })
            return;
        CurrentTarget.Children.Add(Segments(subs,
            _serverSub.GetValueOrDefault(_serverGroup),
            key =>
            {
                _serverSub[_serverGroup] = key;
                if (key == "Logs")
                    _logsQuery = new LogsQuery(null, null, null);
                ShowServerSection();
            },
            wrap: false));
    }

    /// <summary>
    /// A card in the chosen place — so async renders can open up later. A popped
    /// card slot first (a card nested inside another), else a ShowCard row.
    /// </summary>
    private StackPanel NewSlot()
    {
        // Adds the empty slot now, so the card keeps its place in the page even if its content
        // arrives later.
        var slot = new StackPanel();
        CurrentTarget.Children.Add(slot);
        return slot;
    }

    /// <summary>Renders a card into a slot.</summary>
    private void Fill(StackPanel slot, Action render)
    {
        // Pushing the slot makes the render's helpers add into it. The finally pops it even if the
        // render throws, so later cards are not misdirected.
        slot.Children.Clear();
        _cardTargets.Push(slot);
        try { render(); }
        finally { _cardTargets.Pop(); }
    }

    // ----- Async pages: instant cached repaint, then fetch behind it --------

    /// <summary>Loading placeholder for a card whose data hasn't arrived.</summary>
    private void LoadingCard(StackPanel slot, string title) => Fill(slot, () =>
    {
        // Three placeholder rows stand in for the data until the loader repaints the slot.
        BeginCard();
        SectionHeader(title);
        LoadingRows(3);
        EndCard();
    });

    /// <summary>
    /// A quiet line over a repainted card: "Updated 12s ago" from Repaint's
    /// displayed-at stamp, plus an error note when the background fetch failed
    /// — the card keeps showing what it had rather than blanking.
    /// </summary>
    private void AgeHint(DateTimeOffset? at, bool refreshing, string? refreshError = null)
    {
        // No timestamp means no hint. Under 5 s shows the "now" text, under a minute shows whole
        // seconds, and anything longer shows whole minutes, truncated: 42 s reads as 42 seconds
        // and 150 s as 2 minutes.
        if (at is null) return;
        var age = DateTimeOffset.UtcNow - at.Value;
        var text = age.TotalSeconds < 5 ? AdminText.ServerTexts.UpdatedNow
            : age.TotalMinutes < 1 ? string.Format(AdminText.ServerTexts.UpdatedSeconds, (int)age.TotalSeconds)
            : string.Format(AdminText.ServerTexts.UpdatedMinutes, (int)age.TotalMinutes);
        if (refreshing) text += " · " + AdminText.Refreshing;
        if (refreshError is not null) text += " · " + AdminText.ServerTexts.LastKnownState;
        // The negative top margin pulls the hint up against the card drawn before it.
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = text, FontSize = 10.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            Margin = new System.Windows.Thickness(0, -16, 0, 24)
        });
    }

    /// <summary>Fingerprint of capability availability for validation dedupe.</summary>
    private string CapabilitySnapshot()
    {
        // Empty without a host. Otherwise it is the capabilities as comma-joined Key=Value pairs
        // in enumeration order, so any change in availability changes the string.
        if (AdminSessionHost is null)
            return "";
        return string.Join(",", AdminSessionHost.Capabilities
            .Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>
    /// The async-card loader: cached-first when there's something to show,
    /// spinner when there isn't.
    /// </summary>
    private void LoadCard<T>(StackPanel slot, string title, string pageKey,
        Func<CancellationToken, Task<(T? State, string Error)>> read,
        Action<T, string> render,
        LatestRequestGate.RequestTicket ticket, bool forceRefresh, params string[] capabilityPages)
        where T : class
    {
        // The host is not null-checked here; the callers above reach this only after
        // ShowServerSection has returned on a null host.
        var host = AdminSessionHost;
        var (cached, at) = host.GetCachedPageState<T>(pageKey);
        // Cached state counts as stale when a refresh was forced, nothing is cached, there is no
        // timestamp, or its age exceeds DisplayStateTtl.
        bool stale = forceRefresh || cached is null || at is null
            || DateTimeOffset.UtcNow - at.Value > DisplayStateTtl;

        // Cached state is painted immediately with a null error; only an empty cache gets the
        // loading placeholder.
        if (cached is not null)
            Fill(slot, () => render(cached, null!));
        else
            LoadingCard(slot, title);
        // The refresh runs detached, carrying the cached value, its timestamp and the stale flag
        // so the loader can decide what to repaint.
        _ = new CachedCardLoader<T>
        {
            window = this, slot = slot, ticket = ticket, title = title, capabilityPages = capabilityPages,
            read = read, render = render, host = host, cached = cached, at = at, stale = stale,
        }.RefreshAsync();
    }

    /// <summary>
    /// `Allowed(...)` already renders its own notice — keep it outside the
    /// async path so a denied area still says so.
    /// </summary>
    private void LoadCapabilityCard(StackPanel slot, string title, Action render,
        LatestRequestGate.RequestTicket ticket, params string[] capabilityPages)
    {
        // Renders first so any notice from Allowed shows at once, then runs the capability sweep
        // in the background.
        Fill(slot, render);
        _ = new CapabilitySweep { window = this, slot = slot, capabilityPages = capabilityPages, ticket = ticket, render = render }
            .SweepCapabilitiesAsync();
    }

    /// <summary>
    /// Renders async content into a slot; keeps what already rendered on a
    /// failed render instead of clearing to a generic error.
    /// </summary>
    private async Task FillAsync(StackPanel slot, LatestRequestGate.RequestTicket ticket, Func<Task> render)
    {
        // The placeholder stays visible while render draws into a detached panel.
        LoadingCard(slot, AdminText.ServerTexts.AdminSession);
        // Render into a fresh child column, then swap it in once done.
        var content = new StackPanel();
        _cardTargets.Push(content);
        // Exceptions are swallowed, so whatever the render added before failing is still swapped
        // in.
        try { await render(); }
        catch { /* keep whatever rendered */ }
        finally { _cardTargets.Pop(); }
        // If a newer render has begun, the result is dropped and the slot is left untouched.
        if (!ticket.IsCurrent)
            return;
        slot.Children.Clear();
        slot.Children.Add(content);
    }

    // ----- Server Overview ---------------------------------------------------

    private void ShowOverview(LatestRequestGate.RequestTicket ticket, bool forceRefresh)
    {
        // The Main column gets the server-control slot and, if auto-restart is allowed, a restart
        // slot. The Aside column gets the game-agent slot only for users who can manage in-game
        // admins.
        var overviewColumns = new AdminServerOverviewColumnsPanel();
        CurrentTarget.Children.Add(overviewColumns);

        _cardTargets.Push(overviewColumns.Main);
        var serverControlSlot = NewSlot();
        StackPanel? restartSlot =
            Allowed(AdminArea.AutoRestart) ? NewSlot() : null;
        _cardTargets.Pop();
        _cardTargets.Push(overviewColumns.Aside);
        StackPanel? gameAgentSlot =
            CanManageIngameAdmins ? NewSlot() : null;
        _cardTargets.Pop();
        // The pops above restore the outer target, so the two card rows that follow land below the
        // columns panel.
        ShowServerControlOverview(serverControlSlot, ticket);
        if (gameAgentSlot is not null)
            _ = LoadOverviewGameAgentAsync(gameAgentSlot, ticket);
        BeginCardRow(300);
        var environmentSlot = NewSlot();
        var rulesSlot = NewSlot();
        EndCardRow();
        BeginCardRow(300);
        var communicationSlot = NewSlot();
        var maintenanceSlot = NewSlot();
        EndCardRow();

        // The restarts slot is null when auto-restart is not allowed; RenderRestarts is wired up
        // only when it exists.
        var overview = new OverviewRefresh
        {
            owner = this, ticket = ticket, restarts = restartSlot!, environmentSlot = environmentSlot,
            rulesSlot = rulesSlot, communicationSlot = communicationSlot, maintenanceSlot = maintenanceSlot,
        };
        // Paints the summaries from whatever is cached now; the prefetch repaints them through
        // RenderIfCurrent when its snapshot arrives.
        overview.RenderSummaries();

        // No cached server summary ⇒ the cards show "Loading…" stubs — but
        // the snapshot lands quietly, no panel-wide spinner.
        PrefetchServerSummaryAsync(overview.RenderIfCurrent, forceRefresh);
        if (restartSlot is not null)
            RenderSessionTimerOverview(ticket, overview.RenderRestarts);
    }

    /// <summary>A live-state summary card: small caps title, one line, tap opens.</summary>
    private void SummaryCard(string title, string openGroup, string? openSub, Action body)
    {
        // The card is pushed as the target so the header, divider and body all land inside it; the
        // pop at the end restores the caller's target.
        var card = new StackPanel();
        // 24px whitespace separates every homepage card — independent of
        // any shared panel layout helper.
        card.Margin = new System.Windows.Thickness(0, 0, 0, 24);
        CurrentTarget.Children.Add(card);
        _cardTargets.Push(card);
        var header = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto
        });
        // The caption is upper-cased with the app's localisation culture rather than the thread
        // culture.
        var caption = new TextBlock { Text = title.ToUpper(Services.Loc.Culture) };
        caption.Style = Res("AdminCaptionStyle");
        caption.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(caption);
        // Details jumps to the given group and, if one is given, pre-selects its sub-section
        // before redrawing.
        var link = LinkButton(AdminText.Details, () =>
        {
            _serverGroup = openGroup;
            if (openSub is not null) _serverSub[openGroup] = openSub;
            ShowServerSection();
        });
        Grid.SetColumn(link, 1);
        header.Children.Add(link);
        card.Children.Add(header);
        Divider(0, 12);

        body();
        _cardTargets.Pop();
    }

    /// <summary>
    /// A card line: label · value · badge, `Loading…` when no data has
    /// arrived yet.
    /// </summary>
    private void SummaryLine(string label, string? value,
        BadgeKind? badge = null)
    {
        // The fallback text depends on the prefetch: the short loading text while it is running,
        // otherwise the not-loaded text.
        MetricRow(label, value, badge,
            _prefetchRunning ? AdminText.LoadingShort : AdminText.NotLoaded);
    }

    /// <summary>
    /// Returns only the cached state, dropping its timestamp, and null when there is no session
    /// host.
    /// </summary>
    private T? Cached<T>(string page) where T : class =>
        AdminSessionHost?.GetCachedPageState<T>(page).Value;

    /// <summary>Locale-aware on/off toggle label shared by every summary card.</summary>
    private static string OnOff(bool on) => on ? AdminText.On : AdminText.Off;
    /// <summary>
    /// Badge kind matching OnOff: Enabled for true and Disabled for false.
    /// </summary>
    private static BadgeKind OnOffKind(bool on) =>
        on ? BadgeKind.Enabled : BadgeKind.Disabled;

    /// <summary>
    /// A disabled cycle shows the map default. A frozen one shows its fixed hour when set.
    /// Otherwise mode "minutes" shows the day and night lengths, and any other mode shows the
    /// speeds; for example, minutes mode with 40 and 20 formats DayNightMinutes with 40 and 20.
    /// </summary>
    private static string DayCycleText(DayCycleConfig day) => !day.Enabled
            ? AdminText.ServerTexts.MapDefault
            : day.Freeze
                ? day.FixedTimeOfDay is { } h
                    ? string.Format(AdminText.ServerTexts.FrozenAt, h)
                    : AdminText.ServerTexts.Frozen
                : day.Mode == "minutes"
                    ? string.Format(AdminText.ServerTexts.DayNightMinutes,
                        day.DayLengthMin, day.NightLengthMin)
                    : string.Format(AdminText.ServerTexts.DayNightSpeed,
                        day.DaySpeed, day.NightSpeed);
}
