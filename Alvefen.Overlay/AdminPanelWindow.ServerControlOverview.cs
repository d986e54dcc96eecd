/*
 * Builds the cards of the admin panel's Server Control page: killfeed settings, the live feed
 * switch, a server status overview with start, restart and stop actions, and the scheduled restart
 * overview. It also pushes population and group-limit values in the background. Each card pushes
 * its container onto _cardTargets so that helpers such as Toggle, Caption, MetricRow and Help add
 * to it, and pops it when finished. Write buttons check the capability again with Guard at click
 * time, await an AdminSessionHost call, and pass the result to ReportServerWriteResultAsync. The
 * status overview is drawn at once in a loading state and drawn again when its loader calls back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Draws the killfeed form from state.Config, and Apply turns the control values back into a
    /// new KillfeedConfig. A null state draws only the read-failure message with err and closes the
    /// card.
    /// </summary>
    private void AppendKillfeedCard(KillfeedPageState? state, string? err)
    {
        BeginCard();
        SectionHeader(AdminText.ServerTexts.Killfeed, AdminText.ServerTexts.KillfeedSubtitle);
        if (state is null)
        {
            ReadFailed("Killfeed", err);
            EndCard();
            return;
        }

        var config = state.Config;
        // The four switches share one wrapping row.
        var row = new WrapPanel();
        CurrentTarget.Children.Add(row);
        // The row is the active target only while the four toggles are created. Without the Pop,
        // every later caption and field would also go into the wrapping row.
        _cardTargets.Push(row);
        var enabled = Toggle(AdminText.ServerTexts.KillfeedEnabled, config.Enabled);
        var web = Toggle(AdminText.ServerTexts.WebFeed, config.WebEnabled);
        var noRole = Toggle(AdminText.ServerTexts.WebFeedWithoutRole, config.AllowNoRole);
        var hide = Toggle(AdminText.ServerTexts.HideIdentities, config.HideIdentities);
        _cardTargets.Pop();
        Caption(AdminText.ServerTexts.WebFeedVisibleFor, 4);
        var roles = RolePicker(state.Roles, config.RoleIds);
        // MinGrowth is held as a fraction but edited as a percent. For example, 0.25 becomes
        // Math.Round(25.0) and is shown as "25", and Apply divides the value it reads by 100
        // again.
        var minGrowth = AdminNumber.Numeric(InputBox(Num(Math.Round(config.MinGrowth * 100)), 96));
        // The first option has an empty key and stands for "no Discord". An empty selection is
        // turned back into a null ChannelId when the form is applied.
        var channels = new List<AdminOption> { new("", AdminText.ServerTexts.NoDiscord) };
        channels.AddRange(ChannelOptions(state.Channels, state.Threads, config.ChannelId));
        // A null ChannelId selects the empty "no Discord" option.
        var channel = Select(channels, config.ChannelId ?? "", PaletteFieldWidth);
        AddLabeled((AdminText.ServerTexts.MinVictimGrowth, minGrowth), (AdminText.ServerTexts.DiscordChannel, channel));
        var embed = Toggle(AdminText.ServerTexts.SendAsEmbed, config.UseEmbed);
        // Excluded Steam IDs are edited one per line and parsed back by ParseKillfeedSteamIds on
        // Apply.
        var excluded = TextArea(string.Join("\n", config.ExcludedSteamIds), double.NaN, 64);
        CurrentTarget.Children.Add(Field(AdminText.ServerTexts.ExcludedPlayers, excluded));

        // Without the verified capability the form is still drawn, but no warning and no Apply
        // button are added.
        if (!Verified(AdminCapability.SetKillfeedConfig))
        {
            NotVerifiedHint(AdminCapability.SetKillfeedConfig);
            EndCard();
            return;
        }

        CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.KillfeedReplaceWarning));
        CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
        {
            // An out-of-range or unreadable percentage (allowed range 0 to 100) ends the click
            // silently, with nothing sent.
            if (!AdminNumber.TryRead(minGrowth, 0, 100, true, out var growth))
            {
                return;
            }
            var channelId = channel.SelectedValueKey;
            // Every field is read from the controls at click time, so edits made after the card
            // was drawn are included. A toggle whose IsChecked is null counts as off.
            var updated = new KillfeedConfig(
                enabled.IsChecked == true,
                web.IsChecked == true,
                noRole.IsChecked == true,
                hide.IsChecked == true,
                roles.SelectedValues.ToList(),
                growth / 100,
                string.IsNullOrEmpty(channelId) ? null : channelId,
                embed.IsChecked == true,
                AldaDexAdminServerArgs.ParseKillfeedSteamIds(excluded.Text));
            // The capability is checked again at click time, after the inputs are read, because
            // the render-time Verified check may no longer hold.
            if (!Guard(AdminCapability.SetKillfeedConfig))
            {
                return;
            }
            // Both the state the card was drawn from and the new config are passed to the write.
            var result = await AdminSessionHost.SetKillfeedConfigAsync(state, updated, _closed.Token);
            await ReportServerWriteResultAsync(result, AdminText.Saved);
        }));
        EndCard();
    }

    /// <summary>
    /// Shows whether the live feed is on and offers one button that flips it. A null state shows
    /// only the read failure.
    /// </summary>
    private void RenderLiveFeedCard(LiveFeedPageState? state, string? err)
    {
        BeginCard();
        SectionHeader(AdminText.ServerTexts.LiveFeed, AdminText.ServerTexts.LiveFeedSubtitle);
        if (state is null)
        {
            ReadFailed("Live Feed", err);
            EndCard();
            return;
        }

        MetricRow(AdminText.TicketStatus, state.Enabled ? AdminText.On : AdminText.Off,
            state.Enabled ? BadgeKind.Enabled : BadgeKind.Disabled);
        if (!Verified(AdminCapability.SetLiveFeedEnabled))
        {
            NotVerifiedHint(AdminCapability.SetLiveFeedEnabled);
            EndCard();
            return;
        }

        // The label and the value sent both come from state.Enabled as captured when the card was
        // drawn. The click sends its negation, so an enabled feed is switched off.
        CurrentTarget.Children.Add(StyledButton(
            state.Enabled ? AdminText.ServerTexts.LiveFeedOff : AdminText.ServerTexts.LiveFeedOn,
            "AdminPrimaryButtonStyle",
            async () =>
            {
                if (!Guard(AdminCapability.SetLiveFeedEnabled))
                {
                    return;
                }
                var result = await AdminSessionHost.SetLiveFeedEnabledAsync(!state.Enabled, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.Saved);
            }));
        EndCard();
    }

    /// <summary>Sends the current population and group-limit values to Alvefen storage.
    /// Best-effort and off the UI thread; unchanged values are skipped.</summary>
    private void PushServerLimitsMirror(string aldaDexServerId, Contracts.MirrorPopulationDto? population, Contracts.MirrorGroupLimitsDto? groupLimits)
    {
        // Values are pushed only for the AldaDex server of the current context. A blank id or a
        // different id returns without sending anything.
        if (string.IsNullOrWhiteSpace(aldaDexServerId)
            || !string.Equals(aldaDexServerId, _context.AldaDexServerId, StringComparison.Ordinal))
        {
            return;
        }

        // Only the Admin and Owner roles push the mirror. Any other role, including null, returns.
        if (_context.Role is not ("Admin" or "Owner"))
        {
            return;
        }

        // Skip a record that has not changed since the last push.
        var now = DateTimeOffset.UtcNow;
        // ShouldPush is keyed by _context.ServerId and the record kind, and compares the signature
        // of the record. A record ShouldPush rejects is dropped from this update, while the other
        // record can still be sent.
        if (population is not null && !ServerLimitsMirrorSync.ShouldPush(_context.ServerId, "population",
                ServerLimitsMirrorSync.Signature(population), now))
        {
            population = null;
        }

        if (groupLimits is not null && !ServerLimitsMirrorSync.ShouldPush(_context.ServerId, "group",
                ServerLimitsMirrorSync.Signature(groupLimits), now))
        {
            groupLimits = null;
        }

        // When both records are unchanged, no request is made at all.
        if (population is null && groupLimits is null)
        {
            return;
        }

        var update = new Contracts.ServerLimitsMirrorUpdateDto(aldaDexServerId, population, groupLimits);
        // The request is fire-and-forget: the task is discarded, not awaited, and not cancellable.
        // The UI thread never waits for it.
        _ = Task.Run(async () =>
        {
            var result = await _api.UpdateServerLimitsMirrorAsync(update, CancellationToken.None);
            if (result.Error is not null)
            {
                // Release the record so the next attempt sends it again.
                if (population is not null)
                {
                    // Only the kinds that were part of this failed update are forgotten, so an
                    // unrelated record stays marked as pushed.
                    ServerLimitsMirrorSync.Forget(_context.ServerId, "population");
                }

                if (groupLimits is not null)
                {
                    ServerLimitsMirrorSync.Forget(_context.ServerId, "group");
                }
            }

            // Both outcomes are logged. A successful push of both records ends with
            // "sent=population group-limits".
            OverlayRuntimeLog.Lifetime(
                "serverlimits-mirror",
                result.Error is null
                    ? $"stored populationSpecies={result.Value.PopulationSpecies} groupLimitSpecies={result.Value.GroupLimitSpecies} sent={(population is not null ? "population " : "")}{(groupLimits is not null ? "group-limits" : "")}"
                    : $"rejected code={result.Error.Code}");
        });
    }

    /// <summary>
    /// The Server Control overview card: the server status as tiles, with the start/restart/stop
    /// actions directly underneath.
    /// </summary>
    private void ShowServerControlOverview(StackPanel slot, LatestRequestGate.RequestTicket ticket)
    {
        // These locals are captured by Render and by the loader callback. The first Render sees
        // loaded false and draws the loading placeholder, and the callback fills them in and draws
        // again.
        Contracts.OverlayAdminServerDto? status = null;
        ApiError? error = null;
        var loaded = false;
        void Render()
        {
            Fill(slot, () => RenderServerControlOverviewCard(status, error, loaded));
        }
        Render();
        // The ticket is handed to the loader along with the callback that stores the result or the
        // error.
        LoadAlvefenServerCardAsync(ticket, (result, loadError) =>
        {
            status = result;
            error = loadError;
            loaded = true;
            Render();
        });
    }

    /// <summary>
    /// Draws the status card in one of three states: loading, error with a Retry action, or status
    /// tiles. The control buttons follow only for an allowed area and a verified capability.
    /// </summary>
    private void RenderServerControlOverviewCard(Contracts.OverlayAdminServerDto? status, ApiError? error, bool loaded)
    {
        var stack = new StackPanel();
        var card = new Border { Style = Res("AdminPanelStyle"), Child = stack, Margin = new Thickness(0, 0, 0, S5), Padding = new Thickness(20, S4, 20, S4) };
        AutomationProperties.SetAutomationId(card, "AdminServerControl");
        CurrentTarget.Children.Add(card);
        // The finally block pops this entry on every path, including the early returns for a
        // disallowed area or an unverified capability.
        _cardTargets.Push(stack);
        try
        {
            stack.Children.Add(new TextBlock
            {
                Text = AdminText.ServerTexts.ServerControl.ToUpper(Loc.Culture),
                Style = Res("AdminCaptionStyle"),
                Margin = new Thickness(0, 0, 0, 4),
            });
            stack.Children.Add(new TextBlock
            {
                Text = _context.ServerName,
                Style = Res("AdminHeadingTextStyle"),
                FontSize = 22,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = _context.ServerName,
                Margin = new Thickness(0, 0, 0, 12),
            });
            if (!loaded)
            {
                LoadingRows(1, 44);
            }
            else if (status is null)
            {
                var message = MainWindow.DescribeAdminAccessError(error);
                // Retry reopens the server maintenance view instead of re-running only this card's
                // load.
                InlineError(message, (AdminText.Retry, () => ShowServerMaintenance()));
            }
            else
            {
                var columns = new ColumnsPanel { MinColumnWidth = 120, ColumnGap = 8, RowGap = 8 };
                AutomationProperties.SetAutomationId(columns, "AdminServerStatusTiles");
                foreach (var (label, value) in ServerStatusTiles(status))
                {
                    columns.Children.Add(InfoTile(label, value));
                }
                stack.Children.Add(columns);
            }
            // Users without the ServerControl area see only the name and status. The divider, help
            // text and buttons are skipped.
            if (!Allowed(AdminArea.ServerControl))
            {
                return;
            }

            Divider(S4, 12);
            Help(AdminText.ServerTexts.ServerControlSubtitle);
            if (!Verified(AdminCapability.RequestServerControl))
            {
                NotVerifiedHint(AdminCapability.RequestServerControl);
                return;
            }
            var (startButton, restartButton, stopButton) = ServerControlButtons();
            AutomationProperties.SetAutomationId(startButton, "AdminServerControlStart");
            AutomationProperties.SetAutomationId(restartButton, "AdminServerControlRestart");
            AutomationProperties.SetAutomationId(stopButton, "AdminServerControlStop");
            // Start and restart on the left, stop alone on the far right.
            var footer = new Grid();
            // Auto, star, Auto columns: the start and restart row stays in column 0, and the star
            // column pushes the stop column to the right edge.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var navigation = new WrapPanel();
            navigation.Children.Add(startButton);
            navigation.Children.Add(restartButton);
            footer.Children.Add(navigation);
            // Stop sits in its own column, set apart by a rule on its left.
            stopButton.Margin = new Thickness(0, 4, 0, 0);
            var stopColumn = new Border
            {
                Child = stopButton,
                BorderBrush = ResBrush("AdminChipDangerBorderBrush"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(S4, 0, 0, 0),
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(stopColumn, 2);
            footer.Children.Add(stopColumn);
            stack.Children.Add(footer);
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    /// <summary>
    /// This is a lazy iterator that always yields the status tile. The players and map tiles are
    /// yielded only when there is data for them.
    /// </summary>
    private IEnumerable<(string Label, UIElement Value)> ServerStatusTiles(Contracts.OverlayAdminServerDto status)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = ResBrush(status.Online ? "AdminOnlineBrush" : "AdminOfflineBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 8, 0),
        });
        stack.Children.Add(TileValue(status.Online ? AdminText.Online : AdminText.Offline));
        yield return (Loc.T("AdminUi_ServerOverview_Status"), stack);

        // Without a live head count the configured slot cap is shown instead.
        var players = status.PlayerCount is { } count
            ? status.MaxPlayers is { } max ? $"{count} / {max}" : count.ToString(Loc.Culture)
            : status.MaxPlayers is { } slots ? string.Format(AdminText.ServerSlots, slots) : null;
        if (players is not null)
        {
            yield return (Loc.T("AdminUi_ServerOverview_Players"), TileValue(players));
        }
        if (!string.IsNullOrWhiteSpace(status.MapName))
        {
            yield return (AdminText.ServerMap, TileValue(status.MapName));
        }
    }

    /// <summary>
    /// The full text is also set as the tooltip, because long values are cut off with an ellipsis.
    /// </summary>
    private TextBlock TileValue(string text) => new()
    {
        Text = text,
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        Foreground = ResBrush("AdminHeadingTextBrush"),
        TextTrimming = TextTrimming.CharacterEllipsis,
        ToolTip = text,
    };

    /// <summary>
    /// Wraps a caption, upper-cased with Loc.Culture, and any value element in an info tile.
    /// </summary>
    private Border InfoTile(string caption, UIElement value)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = caption.ToUpper(Loc.Culture),
            Style = Res("AdminCaptionStyle"),
            Margin = new Thickness(0, 0, 0, 4),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(value);
        return new Border { Style = Res("AdminInfoTileStyle"), Child = stack };
    }

    private void RenderRestartOverviewCard()
    {
        // The restart schedule comes only from the "auto-restart" cache entry, and no load is
        // started here. A null entry means nothing is cached yet.
        var config = Cached<AutoRestartConfig>("auto-restart");
        var section = new StackPanel();
        // One bordered card: the header row - title, status badge, edit action - then the time tiles
        // and the warnings underneath it.
        var card = new Border { Style = Res("AdminPanelStyle"), Child = section, Margin = new Thickness(0, 0, 0, S5), Padding = new Thickness(20, S4, 20, S4) };
        AutomationProperties.SetAutomationId(card, "AdminServerRestarts");
        CurrentTarget.Children.Add(card);
        _cardTargets.Push(section);
        try
        {
            // The header grid has three columns: the title in column 0, the on/off badge in column
            // 1 (only with a config), and the Edit link in column 2 (only when the Maintenance
            // group is visible).
            var head = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new TextBlock
            {
                Text = AdminText.ServerTexts.ScheduledRestarts, Style = Res("AdminSectionTitleStyle"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (config is not null)
            {
                var state = StatusBadge(OnOffKind(config.Enabled), OnOff(config.Enabled));
                state.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(state, 1);
                head.Children.Add(state);
            }
            if (GroupVisible("Maintenance", null))
            {
                var edit = LinkButton(Loc.T("AdminUi_ServerOverview_Edit"), () => ShowServerMaintenance());
                AutomationProperties.SetAutomationId(edit, "AdminServerRestartsEdit");
                Grid.SetColumn(edit, 2);
                head.Children.Add(edit);
            }
            section.Children.Add(head);
            if (config is null)
            {
                // With no cached config, the time zone row shows "loading" while a prefetch runs
                // and "not loaded" otherwise.
                MetricRow(AdminText.ServerTexts.TimeZone, null, null, _prefetchRunning ? AdminText.LoadingShort : AdminText.NotLoaded);
            }
            else
            {
                // The overview is worked out against the current UTC time. It supplies the time
                // zone, the slots, the index of the next slot, the warning offsets and the enabled
                // flag that the code below uses.
                var overview = AutoRestartSchedule.Overview(config, DateTimeOffset.UtcNow);
                MetricRow(AdminText.ServerTexts.TimeZone, overview.Timezone);
                if (overview.Slots.Count == 0)
                {
                    Help(Loc.T("AdminUi_ServerOverview_NoTimes"));
                }
                else
                {
                    section.Children.Add(RestartDayBar(overview));
                    var columns = new ColumnsPanel { MinColumnWidth = 150, ColumnGap = 8, RowGap = 8, Margin = new Thickness(0, 12, 0, 0) };
                    AutomationProperties.SetAutomationId(columns, "AdminServerRestartTimes");
                    // Only the tile whose index equals NextIndex gets the accent border.
                    for (var i = 0; i < overview.Slots.Count; i++)
                    {
                        columns.Children.Add(RestartTile(overview.Slots[i], i == overview.NextIndex, overview.Enabled));
                    }
                    section.Children.Add(columns);
                }
                // Each warning offset in seconds becomes one pill of text, drawn in the order the
                // overview lists them.
                if (overview.WarnSeconds.Count > 0)
                {
                    Caption(Loc.T("AdminUi_ServerOverview_Warnings"), S4);
                    var warnings = new WrapPanel();
                    AutomationProperties.SetAutomationId(warnings, "AdminServerRestartWarnings");
                    foreach (var seconds in overview.WarnSeconds)
                    {
                        warnings.Children.Add(Pill(RestartWarnText(seconds), ResBrush("AdminBodyTextBrush")));
                    }
                    section.Children.Add(warnings);
                }
            }
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    /// <summary>
    /// Draws one restart time. The label is muted when the schedule is disabled, and a countdown
    /// line is added only when Until has a value.
    /// </summary>
    private Border RestartTile(AutoRestartSlot slot, bool next, bool enabled)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = slot.Label, Style = Res("AdminHeadingTextStyle"), FontSize = 20,
            Foreground = ResBrush(enabled ? "AdminHeadingTextBrush" : "AdminMutedTextBrush"),
        });
        if (slot.Until is { } until)
        {
            stack.Children.Add(new TextBlock
            {
                Text = RestartCountdownText(until), FontSize = 11.5,
                Foreground = ResBrush("AdminMutedTextBrush"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        var tile = new Border { Style = Res("AdminInfoTileStyle"), Child = stack };
        if (next)
        {
            // A resource reference is set rather than a fixed brush, so the accent border follows
            // later changes to the AdminAccent resource.
            tile.SetResourceReference(Border.BorderBrushProperty, "AdminAccent");
        }
        return tile;
    }

    /// <summary>
    /// When WarnUnit reports a whole number of minutes, the minutes text is used. Otherwise the raw
    /// seconds are shown.
    /// </summary>
    internal static string RestartWarnText(int seconds)
    {
        var (minutes, whole) = AutoRestartSchedule.WarnUnit(seconds);
        return whole
            ? Loc.F("AdminUi_ServerOverview_WarnMinutes", minutes)
            : Loc.F("AdminUi_ServerOverview_WarnSeconds", seconds);
    }

    /// <summary>
    /// An hour count above zero uses the text with hours and minutes. Otherwise only the minutes
    /// are shown.
    /// </summary>
    internal static string RestartCountdownText(TimeSpan until)
    {
        var (hours, minutes) = AutoRestartSchedule.Countdown(until);
        return hours > 0
            ? Loc.F("AdminUi_ServerOverview_NextInHours", hours, minutes)
            : Loc.F("AdminUi_ServerOverview_NextInMinutes", minutes);
    }
}
