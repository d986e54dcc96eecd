/*
 * Builds the editors and refresh helpers behind the admin panel's server pages, each as a small
 * object whose public fields the window fills before wiring its methods to controls. Refresh
 * helpers check a LatestRequestGate ticket or a per-page age before re-reading or re-rendering, so
 * slower results do not overwrite newer ones. Each editor copies edited control values back into
 * its own lists before rebuilding rows, and its save path validates every field, builds an
 * immutable config, passes the window's Guard check and then writes through AdminSessionHost.
 * Writes and queued reads use the window's _closed token, so closing the window cancels them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    private sealed partial class CapabilitySweep
    {
        // Refreshes every capability page, then re-renders the slot only while the request is still
        // current and the capability snapshot changed since the sweep started.
        internal async Task SweepCapabilitiesAsync()
        {
            try
            {
                // Taken before any refresh, so the comparison below detects only changes made
                // while this sweep ran.
                var renderedFrom = window.CapabilitySnapshot();
                foreach (var page in capabilityPages)
                {
                    // Pages refresh one after another; WaitAsync ends the wait with
                    // OperationCanceledException once the ticket's token is cancelled, which the
                    // catch below turns into a silent exit without rendering.
                    await window.AdminSessionHost.RefreshServerCapabilitiesAsync(page).WaitAsync(ticket.Token);
                }

                // Re-check the gate after the last await and never re-render over newer content.
                if (ticket.IsCurrent && window.CapabilitySnapshot() != renderedFrom)
                {
                    window.Fill(slot, render);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Holds the overview page's slots and its request ticket so summaries are drawn only for the
    /// request that is still current.
    /// </summary>
    private sealed class OverviewRefresh
    {
        /// <summary>
        /// May be null, in which case the restart card is skipped.
        /// </summary>
        public System.Windows.Controls.StackPanel restarts;
        public AdminPanelWindow owner;
        public System.Windows.Controls.StackPanel environmentSlot;
        public System.Windows.Controls.StackPanel rulesSlot;
        public System.Windows.Controls.StackPanel communicationSlot;
        public System.Windows.Controls.StackPanel maintenanceSlot;
        public LatestRequestGate.RequestTicket ticket;
        public OverviewRefresh()
        {
        }
        internal void RenderRestarts()
        {
            if (restarts != null)
            {
                owner.Fill(restarts, owner.RenderRestartOverviewCard);
            }
        }
        /// <summary>
        /// The restart card is drawn unconditionally, while each summary slot is filled only when
        /// its group is visible, so a hidden group's slot keeps its previous content.
        /// </summary>
        internal void RenderSummaries()
        {
            RenderRestarts();
            if (owner.GroupVisible("Environment"))
            {
                owner.Fill(environmentSlot, owner.RenderEnvironmentSummary);
            }
            if (owner.GroupVisible("Rules"))
            {
                owner.Fill(rulesSlot, owner.RenderLimitsSummary);
            }
            if (owner.GroupVisible("Communication"))
            {
                owner.Fill(communicationSlot, owner.RenderCommunicationSummary);
            }
            if (owner.GroupVisible("Maintenance"))
            {
                owner.Fill(maintenanceSlot, owner.RenderMaintenanceSummary);
            }
        }
        internal void RenderIfCurrent()
        {
            // A newer refresh has replaced this ticket, so drawing now would overwrite its content
            // with older data.
            if (!ticket.IsCurrent)
            {
                return;
            }
            RenderSummaries();
        }
    }

    // Server-page refresh freshness. A page is re-read when it is missing, older than
    // DisplayStateTtl, or when the refresh is forced; reads run one at a time from a queue and
    // progress is reported after each one.
    private sealed class PageRefreshQueue
    {
        public IAldaDexAdminSessionHost host;
        public bool force;
        public AdminPanelWindow owner;
        public Queue<Func<Task>> jobs;
        public Action onProgress;
        public PageRefreshQueue()
        {
        }
        /// <summary>
        /// A page counts as stale when forced, never cached, cached without a fetch time, or older
        /// than the TTL; if DisplayStateTtl were 30 seconds, a page fetched 31 seconds ago is
        /// re-read.
        /// </summary>
        internal bool IsStale<T>(string page) where T : class
        {
            (var state, var fetchedAt) = host.GetCachedPageState<T>(page);
            return force
                || state == null
                || fetchedAt == null
                || DateTimeOffset.UtcNow - fetchedAt.Value > Alvefen.Overlay.AdminPanelWindow.DisplayStateTtl;
        }

        /// <summary>
        /// A page is queued only if the area is allowed and its cache is stale; nothing is fetched
        /// here, the read runs later in RunAsync.
        /// </summary>
        internal void EnqueueRead<T>(AdminArea area, string page, Func<CancellationToken, Task<(T Value, string Error)>> read) where T : class
        {
            if (owner.Allowed(area) && this.IsStale<T>(page))
            {
                // The token is read when the job runs, so a job started after the window closes
                // receives a cancelled token.
                jobs.Enqueue(() => read(owner._closed.Token));
            }
        }

        internal async Task RunAsync()
        {
            // Jobs run strictly one at a time; once the window is closed the loop stops and any
            // remaining jobs stay in the queue unrun.
            while (jobs.Count > 0 && !owner._closed.IsCancellationRequested)
            {
                var job = jobs.Dequeue();
                // Any failure in one read is swallowed so the remaining reads still run.
                try
                {
                    await job();
                }
                catch
                {
                }

                // Invoked after every job, failed or not, so progress advances once per dequeued
                // read.
                onProgress?.Invoke();
            }
        }
    }

    /// <summary>
    /// Edits the day/night cycle config; mode decides which length or speed fields are read on
    /// save.
    /// </summary>
    private sealed class DayCycleEditor
    {
        public AdminPanelWindow owner;
        public string mode;
        public System.Windows.Controls.ContentControl modeHost;
        public System.Windows.Controls.StackPanel minutesRow;
        public System.Windows.Controls.StackPanel speedRow;
        public System.Windows.Controls.StackPanel fixedRow;
        public System.Windows.Controls.CheckBox freeze;
        public DayCycleConfig c;
        public System.Windows.Controls.CheckBox enabled;
        public System.Windows.Controls.TextBox dayLen;
        public System.Windows.Controls.TextBox nightLen;
        public System.Windows.Controls.TextBox daySpeed;
        public System.Windows.Controls.TextBox nightSpeed;
        public System.Windows.Controls.TextBox fixedBox;
        public DayCyclePageState state;
        public DayCycleEditor()
        {
        }
        /// <summary>
        /// Rebuilds the segment control on each call so the highlighted segment matches mode; a
        /// mode other than "minutes" or "speed" collapses both rows.
        /// </summary>
        internal void RenderMode()
        {
            var segments = owner.Segments(new (string, string)[]
            {
                ("minutes", AdminText.ServerTexts.ModeMinutes),
                ("speed", AdminText.ServerTexts.ModeSpeed),
            }, mode, v =>
            {
                // Selecting a segment stores the new mode and redraws, which also swaps the
                // visible row.
                mode = v;
                RenderMode();
            }, false);
            segments.Margin = new System.Windows.Thickness(0);
            modeHost.Content = segments;
            minutesRow.Visibility = mode == "minutes" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            speedRow.Visibility = mode == "speed" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        internal void SelectMode(string v)
        {
            mode = v;
            RenderMode();
        }
        internal void UpdateFixedRow()
        {
            // A null IsChecked counts as unchecked, so the fixed-time row is hidden.
            fixedRow.Visibility = freeze.IsChecked.GetValueOrDefault() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Checking and unchecking both recompute visibility from the box, so either handler leaves
        /// the row matching the checkbox.
        /// </summary>
        internal void OnFreezeChecked(object s, System.Windows.RoutedEventArgs e)
        {
            UpdateFixedRow();
        }
        internal void OnFreezeUnchecked(object s, System.Windows.RoutedEventArgs e)
        {
            UpdateFixedRow();
        }
        internal async Task SaveAsync()
        {
            // Starting from the loaded config keeps every field the form does not edit, including
            // the lengths or speeds of the mode not chosen.
            var next = c with
            {
                Enabled = enabled.IsChecked == true,
                Mode = mode,
                Freeze = freeze.IsChecked == true,
            };
            if (mode == "minutes")
            {
                // The non-short-circuit & runs both reads even when the first fails, so both boxes
                // are checked in one pass; lengths must lie between 1 and 600.
                if (!(AdminNumber.TryRead(this.dayLen, 1, 600, true, out var day) & AdminNumber.TryRead(this.nightLen, 1, 600, true, out var night)))
                {
                    return;
                }

                next = next with
                {
                    DayLengthMin = (int)day,
                    NightLengthMin = (int)night,
                };
            }
            else
            {
                // Any mode other than "minutes" lands here; both speeds are read, each limited to
                // 0 to 100.
                if (!(AdminNumber.TryRead(daySpeed, 0, 100, false, out var daySpeedValue) & AdminNumber.TryRead(nightSpeed, 0, 100, false, out var nightSpeedValue)))
                {
                    return;
                }

                next = next with
                {
                    DaySpeed = daySpeedValue,
                    NightSpeed = nightSpeedValue,
                };
            }

            // FixedTimeOfDay is read only while freezing; otherwise the loaded value is kept
            // unchanged.
            if (next.Freeze)
            {
                if (!AdminNumber.TryRead(fixedBox, 0, 24.049, false, out var hour, true))
                {
                    return;
                }

                next = next with
                {
                    FixedTimeOfDay = hour,
                };
            }

            // Checked after validation, so invalid input returns before the capability is
            // consulted.
            if (!owner.Guard(AdminCapability.SetDayCycleConfig))
            {
                return;
            }

            // The loaded page state goes with the new config so the session host can relate the
            // write to what was displayed.
            var result = await owner.AdminSessionHost.SetDayCycleConfigAsync(state, next, owner._closed.Token);
            await owner.ReportServerWriteResultAsync(result, AdminText.Saved);
        }
    }

    private sealed class PopulationBoardEditor
    {
        public System.Windows.Controls.StackPanel discordRow;
        public System.Windows.Controls.CheckBox discord;
        public System.Windows.Controls.TextBox cadence;
        public System.Windows.Controls.CheckBox web;
        public AdminSelect channel;
        public PopulationBoard b;
        public AdminPanelWindow owner;
        public PopulationPageState state;
        public PopulationBoardEditor()
        {
        }
        internal void UpdateDiscordRow()
        {
            // Shows the channel row only while the Discord checkbox is ticked; a null IsChecked
            // hides it.
            discordRow.Visibility = discord.IsChecked.GetValueOrDefault() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        internal void OnDiscordChecked(object s, System.Windows.RoutedEventArgs e)
        {
            UpdateDiscordRow();
        }
        internal void OnDiscordUnchecked(object s, System.Windows.RoutedEventArgs e)
        {
            UpdateDiscordRow();
        }
        internal async Task SaveAsync()
        {
            // The parsed value only gates the save on the 0 to 1440 range; the value stored comes
            // from ParseCadenceMin on the same text.
            if (!AdminNumber.TryRead(cadence, 0, 1440, true, out var cadenceMin, true))
            {
                return;
            }

            // With no channel selected, the previously saved channel id is kept.
            var next = new PopulationBoard(web.IsChecked == true, discord.IsChecked == true, channel.SelectedValueKey ?? b.ChannelId, AldaDexAdminServerArgs.ParseCadenceMin(cadence.Text));
            if (!owner.Guard(AdminCapability.SetPopulationBoard))
            {
                return;
            }

            var result = await owner.AdminSessionHost.SetPopulationBoardAsync(state, next, owner._closed.Token);
            await owner.ReportServerWriteResultAsync(result, AdminText.Saved);
        }
    }

    private sealed class MixpackEditor
    {
        /// <summary>
        /// Holds each pair's maximum as raw text, so unsaved edits survive a rebuild of the rows.
        /// </summary>
        public List<(string A, string B, string Max)> pairs;
        public List<System.Windows.Controls.TextBox> maxBoxes;
        public System.Windows.Controls.StackPanel pairPanel;
        public AdminPanelWindow owner;
        public System.Windows.Controls.TextBox maxGroup;
        public System.Windows.Controls.TextBox cooldown;
        public System.Windows.Controls.TextBox maxDist;
        public System.Windows.Controls.CheckBox enabled;
        public System.Windows.Controls.CheckBox allPairs;
        public MixpackPageState state;
        public MixpackEditor()
        {
        }
        /// <summary>
        /// Copies typed maxima back into pairs by index; this relies on RenderPairs keeping
        /// maxBoxes aligned one to one with pairs.
        /// </summary>
        internal void CapturePairMaxima()
        {
            for (var i = 0; i < maxBoxes.Count && i < pairs.Count; i++)
            {
                pairs[i] = (pairs[i].A, pairs[i].B, maxBoxes[i].Text);
            }
        }
        /// <summary>
        /// Clears the panel and maxBoxes, then pushes pairPanel as the top card target while the
        /// header and rows are built, popping it afterwards.
        /// </summary>
        internal void RenderPairs()
        {
            pairPanel.Children.Clear();
            maxBoxes.Clear();
            owner._cardTargets.Push(pairPanel);
            if (pairs.Count == 0)
            {
                owner.Help(AdminText.ServerTexts.NoPairs);
            }
            else
            {
                owner.TableHeader(Alvefen.Overlay.AdminPanelWindow.PairColumns);
            }

            for (var i = 0; i < pairs.Count; i++)
            {
                // A per-iteration copy is needed because the for variable is shared by all
                // lambdas; without it every remove button would use the final value, pairs.Count.
                var index = i;
                var amount = AdminNumber.Numeric(owner.InputBox(pairs[i].Max, 72));
                amount.ToolTip = AdminText.ServerTexts.MaxGroupTooltip;
                maxBoxes.Add(amount);
                owner.TableRow(Alvefen.Overlay.AdminPanelWindow.PairColumns, new System.Windows.UIElement[]
                {
                    owner.Cell(pairs[i].A + " + " + pairs[i].B, true),
                    amount,
                    owner.RemoveIconButton(() =>
                    {
                        // Edits are saved back into pairs first because RenderPairs discards the
                        // current boxes; the removal then shifts later rows, which the redraw
                        // gives fresh indexes.
                        CapturePairMaxima();
                        pairs.RemoveAt(index);
                        RenderPairs();
                    }),
                });
            }

            owner._cardTargets.Pop();
        }
        internal async Task SaveAsync()
        {
            CapturePairMaxima();
            // All three reads run even if an earlier one fails, so every invalid top-level field
            // is checked at once.
            if (!(AdminNumber.TryRead(maxGroup, 0, 100, true, out var group) & AdminNumber.TryRead(cooldown, 0, 3600, true, out var cooldownValue) & AdminNumber.TryRead(maxDist, 0, 10000000, true, out var distance)))
            {
                return;
            }

            var rows = new List<MixpackPair>();
            var valid = true;
            // Every pair box is read even after a failure so each bad value is checked, and no
            // config is built while any is invalid.
            for (var i = 0; i < pairs.Count; i++)
            {
                if (!AdminNumber.TryRead(maxBoxes[i], 0, 100, true, out var max))
                {
                    valid = false;
                    continue;
                }

                rows.Add(new MixpackPair(pairs[i].A, pairs[i].B, (int)max));
            }

            if (!valid)
            {
                return;
            }

            var nextConfig = new MixpackConfig(enabled.IsChecked == true, allPairs.IsChecked == true, (int)group, (int)cooldownValue, (int)distance, rows);
            // The user must confirm replacing the whole mixpack configuration before the
            // capability guard and the write.
            if (!ConfirmDialogWindow.Ask(owner, AdminText.ServerTexts.ApplyMixpacking, AdminText.ServerTexts.MixpackingReplaceConfirm, AdminText.Apply, AdminText.Cancel))
            {
                return;
            }

            if (!owner.Guard(AdminCapability.SetMixpackConfig))
            {
                return;
            }

            var result = await owner.AdminSessionHost.SetMixpackConfigAsync(state, nextConfig, owner._closed.Token);
            await owner.ReportServerWriteResultAsync(result, AdminText.Saved);
        }
    }

    /// <summary>
    /// Adds a species pair to its MixpackEditor from two searchable pickers.
    /// </summary>
    private sealed class MixpackPairAdd
    {
        public AdminSearchableSelect pickA;
        public AdminSearchableSelect pickB;
        public AdminPanelWindow.MixpackEditor editor;
        public MixpackPairAdd()
        {
        }
        internal void OnAddClick(object s, System.Windows.RoutedEventArgs e)
        {
            // Typed maxima are captured first because adding a pair redraws every row.
            editor.CapturePairMaxima();
            var a = pickA.SelectedValueKey;
            var b = pickB.SelectedValueKey;
            if (a == null)
            {
                AdminFieldError.Show(pickA, AdminText.SelectSpecies);
                return;
            }

            if (b == null)
            {
                AdminFieldError.Show(pickB, AdminText.SelectSpecies);
                return;
            }

            if (a == b)
            {
                AdminFieldError.Show(pickB, AdminText.ServerTexts.PickTwoDifferent);
                return;
            }

            // Orders the two keys ordinally so a pair has one form; picking "raptor" then "carno"
            // stores ("carno", "raptor"), so the duplicate check below catches either order.
            var (lo, hi) = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
            if (editor.pairs.Any(p => p.A == lo && p.B == hi))
            {
                AdminFieldError.Show(pickB, AdminText.ServerTexts.PairExists);
                return;
            }

            // A new pair starts with a maximum of "0" until the user edits it.
            editor.pairs.Add((lo, hi, "0"));
            editor.RenderPairs();
        }
    }

    private sealed partial class MixpackRulesForm
    {
        /// <summary>
        /// Per-species limits held as raw text, mirrored by limitBoxes in the same order.
        /// </summary>
        public List<(string Id, string Max)> limits;
        public List<System.Windows.Controls.TextBox> limitBoxes;
        public System.Windows.Controls.StackPanel limitPanel;
        public AdminPanelWindow owner;
        /// <summary>
        /// Rule pairs keep their maximum and two minimums as text, with minBoxes holding the
        /// matching inputs.
        /// </summary>
        public List<(string Key, string Max, string MinA, string MinB)> rulePairs;
        public List<(System.Windows.Controls.TextBox MinA, System.Windows.Controls.TextBox MinB)> minBoxes;
        public System.Windows.Controls.StackPanel rulePairPanel;
        public System.Windows.Controls.TextBox maxDist;
        public System.Windows.Controls.TextBox minSpecies;
        public System.Windows.Controls.TextBox maxGroup;
        public System.Windows.Controls.TextBox grace;
        public System.Windows.Controls.TextBox minGrowth;
        public System.Windows.Controls.TextBox interval;
        public System.Windows.Controls.TextBox health;
        public System.Windows.Controls.TextBox hunger;
        public System.Windows.Controls.TextBox thirst;
        public System.Windows.Controls.TextBox stamina;
        public System.Windows.Controls.TextBox bleed;
        public System.Windows.Controls.TextBox combat;
        public MixpackRulesConfig c;
        public System.Windows.Controls.CheckBox enabled;
        public System.Windows.Controls.TextBox warnSeconds;
        public System.Windows.Controls.TextBox warnMessage;
        public System.Windows.Controls.TextBox punishMessage;
        public System.Windows.Controls.CheckBox percent;
        public AdminMultiSelect exempt;
        public AdminSelect pairMode;
        public MixpackRulesPageState state;
        public MixpackRulesForm()
        {
        }
        /// <summary>
        /// Copies typed limits back into limits by index before a rebuild would discard the boxes.
        /// </summary>
        internal void CaptureLimits()
        {
            for (var i = 0; i < limitBoxes.Count && i < limits.Count; i++)
            {
                limits[i] = (limits[i].Id, limitBoxes[i].Text);
            }
        }
        /// <summary>
        /// Rebuilds the limit table inside limitPanel, with the same push and pop of the card
        /// target as RenderPairs.
        /// </summary>
        internal void RenderLimits()
        {
            limitPanel.Children.Clear();
            limitBoxes.Clear();
            owner._cardTargets.Push(limitPanel);
            if (limits.Count == 0)
            {
                owner.Help(AdminText.ServerTexts.NoSpeciesLimits);
            }
            else
            {
                owner.TableHeader(Alvefen.Overlay.AdminPanelWindow.LimitColumns);
            }

            for (var i = 0; i < limits.Count; i++)
            {
                // Per-iteration copy, so each remove button removes its own row rather than the
                // loop's final index.
                var index = i;
                var amount = AdminNumber.Numeric(owner.InputBox(limits[i].Max, 72));
                limitBoxes.Add(amount);
                owner.TableRow(Alvefen.Overlay.AdminPanelWindow.LimitColumns, new System.Windows.UIElement[]
                {
                    owner.Cell(limits[i].Id, true),
                    amount,
                    owner.RemoveIconButton(() =>
                    {
                        // Captures edits before removing so the other rows keep their typed values
                        // after the redraw.
                        CaptureLimits();
                        limits.RemoveAt(index);
                        RenderLimits();
                    }),
                });
            }

            owner._cardTargets.Pop();
        }
    }
}
