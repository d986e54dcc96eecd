/*
 * Builds the admin panel cards for scheduled restarts, AI wipes, population purges, the activity
 * log viewer, chat logging and log feeds. Each card opens with BeginCard and a header, fills
 * CurrentTarget with inputs seeded from the data already read, and calls EndCard on every exit
 * path. A missing read result shows ReadFailed instead of inputs. When a capability is not
 * verified, the inputs stay visible but no write button is added. Write buttons check Guard again
 * when clicked, call AdminSessionHost with the window's _closed token, and pass the outcome to
 * ReportServerWriteResultAsync.
 */
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WpfBrushes = System.Windows.Media.Brushes;
using WinForms = System.Windows.Forms;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow : Window
    {
        private void AppendAutoRestartCard(AutoRestartConfig c, string err)
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.ScheduledRestarts, AdminText.ServerTexts.ScheduledRestartsSubtitle);
            // A null config means the read failed, so the card shows err and closes at once.
            // EndCard still runs, so BeginCard and EndCard stay paired.
            if (c == null) { ReadFailed("Auto Restart", err); EndCard(); return; }
            var enabled = Toggle(AdminText.ServerTexts.ScheduledRestartsEnabled, c.Enabled);
            // Times are shown joined by ", ", for example 04:00 and 16:00 become "04:00, 16:00".
            // Apply parses them back with ParseCommaList.
            var timesBox = InputBox(string.Join(", ", c.Times), 220);
            var tzBox = SearchSelect(TimeZoneOptions(c.Timezone), c.Timezone, 240);
            AddLabeled((AdminText.ServerTexts.RestartTimes, (FrameworkElement)timesBox),
                       (AdminText.ServerTexts.TimeZone, (FrameworkElement)tzBox));
            var warnBox = InputBox(string.Join(", ", c.WarnSeconds), 220);
            AddLabeled((AdminText.ServerTexts.WarningLeadTimes, (FrameworkElement)warnBox));
            var warnMsg = TextArea(c.WarnMessage); warnMsg.MaxLength = 200;
            CurrentTarget.Children.Add(Field(AdminText.ServerTexts.RestartWarningMessage, warnMsg));
            var announce = TextArea(c.AnnounceMessage); announce.MaxLength = 200;
            CurrentTarget.Children.Add(Field(AdminText.ServerTexts.RestartAnnouncement, announce));
            // Without the verified capability, the card stays read-only. The inputs are already
            // built, but the Apply button below is never added.
            if (!Verified(AdminCapability.SetAutoRestartConfig))
            {
                NotVerifiedHint(AdminCapability.SetAutoRestartConfig);
                EndCard();
                return;
            }
            CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.RestartReplaceWarning));
            CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
            {
                var zone = tzBox.SelectedValueKey;
                // With no zone picked, a field error appears and nothing is sent.
                if (zone == null) { AdminFieldError.Show(tzBox, AdminText.ChooseOption); return; }
                var next = new AutoRestartConfig(
                    enabled.IsChecked == true, AldaDexAdminServerArgs.ParseCommaList(timesBox.Text), zone,
                    AldaDexAdminServerArgs.ParseWarnSeconds(warnBox.Text), warnMsg.Text, announce.Text);
                // Guard is checked again here because the button may be clicked long after the
                // card was built.
                if (!Guard(AdminCapability.SetAutoRestartConfig)) return;
                // Both the config as first read (c) and the edited one are passed to the session
                // host.
                var result = await AdminSessionHost.SetAutoRestartConfigAsync(c, next, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.Saved);
            }));
            EndCard();
        }

        private void AppendAiWipeCard(AiWipePageState state, string err)
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.WipeSchedule, AdminText.ServerTexts.WipeScheduleSubtitle);
            if (state == null) { ReadFailed("AI Wipe", err); EndCard(); return; }
            var c = state.Config;
            var enabled = Toggle(AdminText.ServerTexts.WipeEnabled, c.Enabled);
            // The interval is shown in whole minutes using integer division. 5400 seconds shows as
            // 90, and 5430 also shows as 90, so Apply would write back 5400.
            var minutesBox = AdminNumber.Numeric(InputBox((c.IntervalSec / 60).ToString(CultureInfo.InvariantCulture), 96));
            var target = Select(new[]
            {
                ("corpses", AdminText.ServerTexts.WipeCorpses), ("ai", AdminText.ServerTexts.WipeAllAi)
            }, c.Target, 180);
            AddLabeled((AdminText.ServerTexts.IntervalMinutes, (FrameworkElement)minutesBox),
                       (AdminText.ServerTexts.WipeTarget, (FrameworkElement)target));
            var warnBox = InputBox(string.Join(", ", c.WarnSeconds), 220);
            AddLabeled((AdminText.ServerTexts.WarningLeadTimes, (FrameworkElement)warnBox));
            var warnMsg = TextArea(c.WarnMessage); warnMsg.MaxLength = 200;
            CurrentTarget.Children.Add(Field(AdminText.ServerTexts.WipeWarningMessage, warnMsg));
            var announce = TextArea(c.AnnounceMessage); announce.MaxLength = 200;
            CurrentTarget.Children.Add(Field(AdminText.ServerTexts.WipeAnnouncement, announce));
            if (!Verified(AdminCapability.SetAiWipeConfig))
            {
                NotVerifiedHint(AdminCapability.SetAiWipeConfig);
                EndCard();
                return;
            }
            CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.WipeReplaceWarning));
            CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
            {
                // The minutes must read as a number from 1 to 10080, which is 7 × 24 × 60, one
                // week. Otherwise the click ends without a request.
                if (!AdminNumber.TryRead(minutesBox, 1, 10080, true, out var minutes)) return;
                // The with-copy keeps any fields of c not edited here. An empty target selection
                // falls back to the current c.Target.
                var next = c with
                {
                    Enabled = enabled.IsChecked == true,
                    IntervalSec = 60 * (int)minutes,
                    Target = target.SelectedValueKey ?? c.Target,
                    WarnSeconds = AldaDexAdminServerArgs.ParseWarnSeconds(warnBox.Text),
                    WarnMessage = warnMsg.Text,
                    AnnounceMessage = announce.Text
                };
                if (!Guard(AdminCapability.SetAiWipeConfig)) return;
                // The whole page state is passed here, not just c, alongside the new config.
                var result = await AdminSessionHost.SetAiWipeConfigAsync(state, next, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.Saved);
            }));
            EndCard();
        }

        private void AppendPurgeCard()
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.DangerZone, AdminText.ServerTexts.DangerZoneSubtitle);
            // This card reads nothing, so the capability check alone decides whether any buttons
            // appear.
            if (!Verified(AdminCapability.PurgePopulation))
            {
                NotVerifiedHint(AdminCapability.PurgePopulation);
                EndCard();
                return;
            }
            var row = new WrapPanel();
            (string Target, string Label, string Question)[] rows =
            {
                ("ai", AdminText.ServerTexts.PurgeAllAi, AdminText.ServerTexts.PurgeAllAiConfirm),
                ("corpses", AdminText.ServerTexts.PurgeAllCorpses, AdminText.ServerTexts.PurgeAllCorpsesConfirm),
                ("plants", AdminText.ServerTexts.PurgeAllPlants, AdminText.ServerTexts.PurgeAllPlantsConfirm)
            };
            // Each loop pass gets its own target, label and question, so every button's closure
            // purges only its own population.
            foreach (var (target, label, question) in rows)
            {
                // Two confirmations: a misclick here deletes the whole map's population.
                row.Children.Add(StyledButton(label, "AdminDangerButtonStyle", async () =>
                {
                    if (!ConfirmDialogWindow.Ask(this, label,
                            question + " " + AdminText.ServerTexts.CannotBeUndone,
                            AdminText.ServerTexts.Purge, AdminText.Cancel)) return;
                    // The second dialog uses a different title and button text. The purge runs
                    // only if both dialogs return true.
                    if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminUi_Server_FinalConfirm"),
                            string.Format(AdminText.ServerTexts.PurgeFinalConfirm, label),
                            AdminText.ServerTexts.PurgeFinalButton, AdminText.Cancel)) return;
                    if (!Guard(AdminCapability.PurgePopulation)) return;
                    var result = await AdminSessionHost.PurgeAllAsync(target, _closed.Token);
                    await ReportServerWriteResultAsync(result, AdminText.ServerTexts.PurgeRequested);
                }));
            }
            CurrentTarget.Children.Add(row);
            EndCard();
        }

        private void AppendLogViewerCard(LogsPage page, string err)
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.ActivityLog, AdminText.ServerTexts.ActivityLogSubtitle);
            if (page == null) { ReadFailed("Logs", err); EndCard(); return; }
            // An option with an empty Type is shown as the "all types" entry. Every other option
            // gets a label built from its type and label.
            var opts = page.TypeOptions.Select(o =>
                    (o.Type, o.Type.Length == 0 ? AdminText.ServerTexts.AllTypes : AdminText.ServerTexts.LogTypeLabel(o.Type, o.Label)))
                .ToList();
            // If the server sent no empty-type option, one is inserted first, so there is always a
            // way to clear the filter.
            if (opts.All(o => o.Item1.Length > 0)) opts.Insert(0, ("", AdminText.ServerTexts.AllTypes));
            // A null query type maps to "", which preselects the all-types entry.
            var type = Select(opts, _logsQuery.Type ?? "", 220);
            var search = InputBox(_logsQuery.Search ?? "", 260);
            var filterRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            filterRow.Children.Add(Field(AdminText.ServerTexts.Type, type));
            filterRow.Children.Add(Field(AdminText.ServerTexts.SearchSteamIdOrName, search));
            var filter = StyledButton(AdminText.ServerTexts.Filter, "AdminPrimaryButtonStyle", async () =>
            {
                // An empty selection is stored as a null type. The query is rebuilt from scratch
                // with null as the third argument, not copied from _logsQuery.
                _logsQuery = new LogsQuery(string.IsNullOrEmpty(type.SelectedValueKey) ? null : type.SelectedValueKey,
                    search.Text, null);
                // The section is redrawn from _logsQuery without forcing a refresh. This card is
                // then rebuilt with the new filter.
                ShowServerSection(forceRefresh: false);
                // This await only lets the lambda fit the async handler StyledButton expects.
                await Task.CompletedTask;
            });
            filter.Margin = new Thickness(0, 22, 8, 0);
            filter.VerticalAlignment = VerticalAlignment.Top;
            filterRow.Children.Add(filter);
            // The "newest" button appears only while paging back through older entries. It clears
            // Before and jumps back to the latest page.
            if (_logsQuery.Before != null)
            {
                var newest = StyledButton(AdminText.ServerTexts.Newest, "AdminGhostButtonStyle", async () =>
                {
                    _logsQuery = _logsQuery with { Before = null };
                    ShowServerSection(forceRefresh: false);
                    await Task.CompletedTask;
                });
                newest.Margin = new Thickness(0, 22, 8, 0);
                newest.VerticalAlignment = VerticalAlignment.Top;
                filterRow.Children.Add(newest);
            }
            CurrentTarget.Children.Add(filterRow);
            var cols = new[]
            {
                (AdminText.ServerTexts.Time, new GridLength(160)),
                (AdminText.ServerTexts.Entry, Star)
            };
            // Cap the list height by the panel, else a long page outgrows a short
            // panel and the window frame clips before the ScrollViewer can scroll.
            var grid = new StackPanel();
            // While grid is on top of _cardTargets, the rows that TableRow builds go into grid
            // rather than into the card.
            _cardTargets.Push(grid);
            foreach (var e in page.Entries)
            {
                TableRow(cols, [
                    Cell(e.Timestamp, false, true, true),
                    new TextBlock { Text = e.Text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminMonoFont"),
                        Foreground = ResBrush("AdminBodyTextBrush") }
                ]);
            }
            // Popping restores the card as the target. TableHeader then lands above the
            // ScrollViewer and stays put while the rows scroll.
            _cardTargets.Pop();
            if (page.Entries.Count == 0)
            {
                EmptyState(AdminText.ServerTexts.NoEntries, AdminText.ServerTexts.NoEntriesHint, "\uE81C");
            }
            else
            {
                TableHeader(cols);
                CurrentTarget.Children.Add(new ScrollViewer
                {
                    Content = grid,
                    MaxHeight = Math.Max(320, ActualHeight - 380),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            // The cursor is copied into a local, so "load older" continues from the page shown,
            // whatever _logsQuery later holds.
            var before = page.NextBefore;
            if (before != null)
            {
                CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.LoadOlder, "AdminSecondaryButtonStyle", async () =>
                {
                    _logsQuery = _logsQuery with { Before = before };
                    ShowServerSection(forceRefresh: false);
                    await Task.CompletedTask;
                }));
            }
            EndCard();
        }

        private void AppendChatLogCard(LogsConfigPageState state, string err)
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.ChatLog, AdminText.ServerTexts.ChatLogSubtitle);
            // A null state and a null ChatLog are both treated as a failed read.
            var chat = state?.ChatLog;
            if (chat == null) { ReadFailed("Chat Log", err); EndCard(); return; }
            var enabled = Toggle(AdminText.ServerTexts.ChatLogEnabled, chat.Enabled);
            var chip = Res("AdminChipStyle");
            var modePanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // ToList runs the Select once. Each chip is added to modePanel a single time, and
            // modeBoxes holds those same chips for Apply to read.
            var modeBoxes = AldaDexAdminKnownValues.ChatLogModes.Select(m =>
            {
                // Each chip is tagged with its mode value and starts checked only if the saved
                // config already has that mode.
                var box = ChipToggle(AdminText.ServerTexts.ChatModeLabel(m), chat.Modes.Contains(m), m, chip);
                modePanel.Children.Add(box);
                return box;
            }).ToList();
            CurrentTarget.Children.Add(modePanel);
            if (!Verified(AdminCapability.SetChatLogConfig))
            {
                NotVerifiedHint(AdminCapability.SetChatLogConfig);
                EndCard();
                return;
            }
            CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
            {
                if (!Guard(AdminCapability.SetChatLogConfig)) return;
                // The new config takes the toggle state and the tags of the chips checked at click
                // time.
                var next = new ChatLogConfig(enabled.IsChecked == true, CheckedTags(modeBoxes));
                var result = await AdminSessionHost.SetChatLogConfigAsync(state, next, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.Saved);
            }));
            EndCard();
        }

        private void AppendLogsFeedsCard(LogsConfigPageState state, string err)
        {
            BeginCard();
            SectionHeader(AdminText.ServerTexts.DiscordFeeds, AdminText.ServerTexts.DiscordFeedsSubtitle);
            var feeds = state?.Feeds;
            if (feeds == null) { ReadFailed("Discord Log Feeds", err); EndCard(); return; }
            // Channels and threads are merged and grouped by Id, keeping the first name. A
            // duplicate Id therefore doesn't make ToDictionary throw.
            var chanName = state.Channels.Concat(state.Threads).GroupBy(c => c.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
            (string, GridLength)[] cols = [
                (AdminText.ServerTexts.Channel, new GridLength(180)), (AdminText.ServerTexts.LogTypes, Star),
                (AdminText.ServerTexts.Format, new GridLength(90)), ("", new GridLength(96))];
            // An empty feed list shows a help line instead of a header over no rows.
            if (feeds.Count == 0) Help(AdminText.ServerTexts.NoFeeds); else TableHeader(cols);
            foreach (var feed in feeds)
            {
                // A feed whose channel isn't in the known channels or threads is listed under the
                // unknown-channel label.
                var name = chanName.TryGetValue(feed.ChannelId, out var n) ? "#" + n : AdminText.ServerTexts.UnknownChannel;
                // remove stays null without the remove capability, so that row's last cell is
                // empty.
                UIElement remove = null;
                if (Verified(AdminCapability.RemoveLogsFeed))
                    remove = StyledButton(AdminText.Remove, "AdminDangerButtonStyle", async () =>
                    {
                        if (!ConfirmDialogWindow.Ask(this, AdminText.ServerTexts.RemoveFeedTitle,
                                string.Format(AdminText.ServerTexts.RemoveFeedConfirm, name), AdminText.Remove, AdminText.Cancel)) return;
                        if (!Guard(AdminCapability.RemoveLogsFeed)) return;
                        var result = await AdminSessionHost.RemoveLogsFeedAsync(feed.Id, _closed.Token);
                        await ReportServerWriteResultAsync(result, AdminText.ServerTexts.FeedRemoved);
                    });
                // The pattern match skips null. A real button loses its margin and is set to 28
                // high to fit the row.
                if (remove is FrameworkElement f) { f.Margin = new Thickness(0); ((Button)f).Height = 28; }
                TableRow(cols, [
                    Cell(name, strong: true), Cell(string.Join(", ", feed.Types.Select(t => AdminText.ServerTexts.LogTypeLabel(t, t)))),
                    Cell(feed.UseEmbed ? "Embed" : AdminText.ServerTexts.PlainMessage, false, false, true), remove]);
            }
            // Existing feeds stay listed above. Only the form for adding a new one depends on this
            // capability.
            if (!Verified(AdminCapability.AddLogsFeed))
            {
                NotVerifiedHint(AdminCapability.AddLogsFeed);
                EndCard();
                return;
            }
            // With no channels or threads to route to, a hint is shown in place of the add form.
            if (state.Channels.Count == 0 && state.Threads.Count == 0)
            {
                Help(AdminText.ServerTexts.ConnectDiscordHint);
                EndCard();
                return;
            }
            Caption(AdminText.ServerTexts.NewRouting, S4);
            // Nothing is preselected, so SelectedValueKey stays null until the user picks a
            // channel.
            var channel = Select(ChannelOptions(state.Channels, state.Threads, ""), "", width: PaletteFieldWidth);
            AddLabeled((AdminText.ServerTexts.ChannelOrThread, (FrameworkElement)channel));
            var chip = Res("AdminChipStyle");
            var typePanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var typeBoxes = AldaDexAdminKnownValues.LogsFeedTypes.Select(t =>
            {
                // Type chips start unchecked, so at least one must be ticked before Add sends
                // anything.
                var box = ChipToggle(AdminText.ServerTexts.LogTypeLabel(t.Type, t.Label), false, t.Type, chip);
                typePanel.Children.Add(box);
                return box;
            }).ToList();
            CurrentTarget.Children.Add(typePanel);
            // New feeds default to embed format unless the user turns the toggle off.
            var embed = Toggle(AdminText.ServerTexts.SendAsEmbed, true);
            CurrentTarget.Children.Add(StyledButton(AdminText.Add, "AdminPrimaryButtonStyle", async () =>
            {
                var sel = channel.SelectedValueKey;
                if (sel == null) { AdminFieldError.Show(channel, AdminText.ServerTexts.PickChannel); return; }
                var types = CheckedTags(typeBoxes);
                // A missing type is reported as an error toast rather than a field error, since no
                // single input holds it.
                if (types.Count == 0) { ToastWindow.ShowMessage(this, AdminText.ServerTexts.PickLogType, true); return; }
                if (!Guard(AdminCapability.AddLogsFeed)) return;
                var result = await AdminSessionHost.AddLogsFeedAsync(sel, types, embed.IsChecked == true, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.ServerTexts.FeedAdded);
            }));
            EndCard();
        }
    }
}
