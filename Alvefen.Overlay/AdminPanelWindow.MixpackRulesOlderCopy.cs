/*
 * Builds the editor for the server's mixpack rules: a general card, a punishments card, a
 * per-species minimum-health table and a species-pair table. The input boxes are seeded from the
 * loaded rules. The two tables keep their rows in local lists of text values that live alongside
 * the boxes drawn for them. Each add or remove first copies the typed text back into those lists
 * and then rebuilds the table, so unsaved edits survive. Saving validates every field, builds a
 * copy of the loaded rules with the new values, asks for confirmation, checks the capability and
 * sends the result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    private void RenderMixpackRulesPanel(MixpackPageState state)
    {
        var rules = state.Rules;
        // A missing status counts as not archived, which gives the warning badge.
        var archived = state.Status?.ServerArchivePresent == true;

        var enabled = new CheckBox { IsChecked = rules.Enabled };
        var maxDist = AdminNumber.Numeric(InputBox(FormatNumber(rules.MaxDist, "0"), 80));
        var minSpecies = AdminNumber.Numeric(InputBox(FormatNumber(rules.MinSpecies, "0"), 80));
        var maxGroup = AdminNumber.Numeric(InputBox(FormatNumber(rules.MaxGroup, "0"), 80));
        var grace = AdminNumber.Numeric(InputBox(FormatNumber(rules.GraceSec, "0"), 80));
        // MinGrowth is held as a fraction and edited as a percent: 0.25 shows as "25", and saving
        // divides by 100 again.
        var minGrowth = AdminNumber.Numeric(InputBox(FormatNumber(rules.MinGrowth * 100, "0"), 80));
        var interval = AdminNumber.Numeric(InputBox(FormatNumber(rules.PunishIntervalSec, "0"), 80));

        var health = AdminNumber.Numeric(InputBox(FormatNumber(rules.HealthDrain), 80));
        var hunger = AdminNumber.Numeric(InputBox(FormatNumber(rules.HungerDrain), 80));
        var thirst = AdminNumber.Numeric(InputBox(FormatNumber(rules.ThirstDrain), 80));
        var stamina = AdminNumber.Numeric(InputBox(FormatNumber(rules.StaminaDrain), 80));
        var bleed = AdminNumber.Numeric(InputBox(FormatNumber(rules.BleedDamage), 80));
        var combat = AdminNumber.Numeric(InputBox(FormatNumber(rules.CombatSec, "0"), 80));

        // The warn times are edited as one comma-separated line and parsed back by
        // ParseWarnSeconds on save.
        var warnSeconds = InputBox(string.Join(", ", rules.WarnSeconds), 160);
        var warnMessage = InputBox(rules.WarnMessage, 320);
        var punishMessage = InputBox(rules.PunishMessage, 320);
        var percent = new CheckBox { IsChecked = rules.PercentDrain };
        var exempt = SpeciesMultiPick(rules.ExemptSpecies);
        var pairMode = PairModePick(rules.PairMode);

        // Each limit is held as a species id plus min health as raw text, so values that have been
        // typed but not yet checked outlive a rebuild. limitBoxes lines up with this list by
        // index.
        var limits = new List<(string, string)>(rules.SpeciesLimits
            .Select(limit => (limit.SpeciesId, limit.MinHealth.ToString("0", CultureInfo.InvariantCulture))));
        var limitBoxes = new List<TextBox>();
        var limitPanel = new StackPanel();

        // Pairs hold species A, species B and the balance and favorite minimums as text. minBoxes
        // lines up with this list by index.
        var rulePairs = new List<(string, string, string, string)>(rules.Pairs
            .Select(pair => (pair.SpeciesA, pair.SpeciesB,
                pair.MinBalance.ToString("0", CultureInfo.InvariantCulture),
                pair.MinFavorite.ToString("0", CultureInfo.InvariantCulture))));
        var minBoxes = new List<(TextBox Balance, TextBox Favorite)>();
        var rulePairPanel = new StackPanel();

        void SyncLimits()
        {
            // Stopping at the shorter list keeps the copy in range while the two lists differ in
            // length.
            for (var index = 0; index < limitBoxes.Count && index < limits.Count; index++)
            {
                limits[index] = (limits[index].Item1, limitBoxes[index].Text);
            }
        }

        void RenderLimits()
        {
            limitPanel.Children.Clear();
            limitBoxes.Clear();
            // The panel is pushed onto _cardTargets for the rebuild and popped at the end, so the
            // header, help and rows land in the limit panel rather than in the enclosing card.
            _cardTargets.Push(limitPanel);
            if (limits.Count == 0)
            {
                Help(AdminText.ServerTexts.NoLimits);
            }
            else
            {
                TableHeader(MixpackLimitColumns);
            }

            for (var index = 0; index < limits.Count; index++)
            {
                // A C# for-loop variable is shared by every closure, so without this copy each
                // remove button would see the final index.
                var removeIndex = index;
                var minHealth = AdminNumber.Numeric(InputBox(limits[index].Item2, 64));
                limitBoxes.Add(minHealth);

                TableRow(MixpackLimitColumns,
                [
                    Cell(limits[index].Item1, true),
                    minHealth,
                    RemoveIconButton(() =>
                    {
                        // Typed values are copied back before the removal shifts indexes, then the
                        // rebuild lines the boxes up with the list again.
                        SyncLimits();
                        limits.RemoveAt(removeIndex);
                        RenderLimits();
                    }),
                ]);
            }

            _cardTargets.Pop();
        }

        void Sync()
        {
            for (var index = 0; index < minBoxes.Count && index < rulePairs.Count; index++)
            {
                rulePairs[index] = (
                    rulePairs[index].Item1, rulePairs[index].Item2,
                    minBoxes[index].Balance.Text, minBoxes[index].Favorite.Text);
            }
        }

        void RenderList()
        {
            rulePairPanel.Children.Clear();
            minBoxes.Clear();
            _cardTargets.Push(rulePairPanel);
            if (rulePairs.Count == 0)
            {
                Help(AdminText.ServerTexts.NoPairs);
            }
            else
            {
                TableHeader(RulePairColumns);
            }

            for (var index = 0; index < rulePairs.Count; index++)
            {
                // Copied for the same closure reason as removeIndex.
                var pairIndex = index;
                var minBalance = AdminNumber.Numeric(InputBox(rulePairs[index].Item3, 64));
                var minFavorite = AdminNumber.Numeric(InputBox(rulePairs[index].Item4, 64));
                minBoxes.Add((minBalance, minFavorite));

                TableRow(RulePairColumns,
                [
                    Cell($"{rulePairs[index].Item1} ↔ {rulePairs[index].Item2}", true),
                    minBalance, minFavorite,
                    RemoveIconButton(() =>
                    {
                        // Unsaved balance and favorite text is kept before the row removal and
                        // rebuild.
                        Sync();
                        rulePairs.RemoveAt(pairIndex);
                        RenderList();
                    }),
                ]);
            }

            _cardTargets.Pop();
        }

        async Task SaveMixpackRulesAsync()
        {
            // Both syncs run first so the lists hold what is on screen.
            SyncLimits();
            Sync();

            // Slot order matches the entries below, from 0 for maxDist to 11 for combat, and the
            // config copy reads them back by these same indexes.
            var numbers = new double[12];
            var all = true;
            var pairs = new (TextBox Box, double Min, double Max)[]
            {
                (maxDist, 0, 1_000_000), (minSpecies, 2, 100), (maxGroup, 0, 100),
                (grace, 0, 3600), (minGrowth, 0, 100), (interval, 1, 3600),
                (health, 0, 1_000_000), (hunger, 0, 1_000_000), (thirst, 0, 1_000_000),
                (stamina, 0, 1_000_000), (bleed, 0, 1_000_000), (combat, 0, 3600),
            };

            // There is no early exit, so every box is read even after one fails.
            for (var index = 0; index < pairs.Length; index++)
            {
                if (!AdminNumber.TryRead(pairs[index].Box, pairs[index].Min, pairs[index].Max, false, out numbers[index]))
                {
                    all = false;
                }
            }

            var speciesLimits = new List<MixpackSpeciesLimit>();
            for (var index = 0; index < limits.Count; index++)
            {
                // Min health must be 2 to 100. limitBoxes[index] lines up with limits because
                // every change to limits is followed by RenderLimits.
                if (AdminNumber.TryRead(limitBoxes[index], 2, 100, true, out var minHealth))
                {
                    speciesLimits.Add(new MixpackSpeciesLimit(limits[index].Item1, minHealth));
                }
                else
                {
                    all = false;
                }
            }

            var pairRules = new List<MixpackRulePair>();
            for (var index = 0; index < rulePairs.Count; index++)
            {
                // Both minimums (1 to 100) are read before the check, so both boxes are validated.
                var okBalance = AdminNumber.TryRead(minBoxes[index].Balance, 1, 100, true, out var minBalance);
                var okFavorite = AdminNumber.TryRead(minBoxes[index].Favorite, 1, 100, true, out var minFavorite);
                if (okBalance && okFavorite)
                {
                    pairRules.Add(new MixpackRulePair(
                        rulePairs[index].Item1, rulePairs[index].Item2, minBalance, minFavorite));
                }
                else
                {
                    all = false;
                }
            }

            // Any invalid field sends nothing. The boxes keep their text.
            if (!all)
            {
                return;
            }

            // The record copy keeps every rule field not listed here as it was loaded.
            var config = rules with
            {
                Enabled = enabled.IsChecked == true,
                MaxDist = numbers[0],
                MinSpecies = numbers[1],
                MaxGroup = numbers[2],
                GraceSec = numbers[3],
                MinGrowth = numbers[4] / 100,
                PunishIntervalSec = numbers[5],
                HealthDrain = numbers[6],
                HungerDrain = numbers[7],
                ThirstDrain = numbers[8],
                StaminaDrain = numbers[9],
                BleedDamage = numbers[10],
                CombatSec = numbers[11],
                WarnSeconds = AldaDexAdminServerArgs.ParseWarnSeconds(warnSeconds.Text),
                WarnMessage = warnMessage.Text,
                PunishMessage = punishMessage.Text,
                PercentDrain = percent.IsChecked == true,
                SpeciesLimits = speciesLimits,
                ExemptSpecies = exempt.SelectedValues.ToList(),
                PairMode = pairMode.SelectedValueKey ?? rules.PairMode,
                Pairs = pairRules,
            };

            // Confirmation comes before the capability check and the network write. Cancelling
            // leaves the form as it is.
            if (!ConfirmDialogWindow.Ask(this, AdminText.ServerTexts.ApplyMixpackRules,
                AdminText.ServerTexts.MixpackRulesReplaceConfirm, AdminText.Apply, AdminText.Cancel))
            {
                return;
            }

            if (!Guard(AdminCapability.SetMixpackRules))
            {
                return;
            }

            // The loaded page state goes along with the new config.
            var result = await AdminSessionHost.SetMixpackRulesAsync(state, config, _closed.Token);
            await ReportServerWriteResultAsync(result, AdminText.Saved);
        }

        BeginCard();
        SectionHeader(AdminText.MixpackRules, AdminText.MixpackRulesHelp,
            StyledButton(AdminText.ServerTexts.ApplyMixpackRules, "AdminPrimaryButtonStyle",
                SaveMixpackRulesAsync, primary: true));

        ActionRow(Target, AdminText.RuleEnable, enabled,
            StatusBadge(
                archived ? BadgeKind.Enabled : BadgeKind.Warning,
                archived ? AdminText.FileArchived : AdminText.FileNotFound));

        TableHeader(MixpackRuleColumns);
        TableRow(MixpackRuleColumns, [Label(AdminText.MaxDist), maxDist,
            Label(AdminText.MinSpecies), minSpecies, MixpackUnitLabel(AdminText.Count), Tail()]);
        TableRow(MixpackRuleColumns, [Label(AdminText.MaxGroup), maxGroup,
            Label(AdminText.Grace), grace, Label(AdminText.Seconds), Tail()]);
        TableRow(MixpackRuleColumns, [Label(AdminText.MinGrowth), minGrowth,
            Label(AdminText.RuleInterval), interval, MixpackUnitLabel(AdminText.Second), Tail()]);
        ActionRow(Target, AdminText.ExemptSpecies, exempt);
        EndCard();

        BeginCard();
        SectionHeader(AdminText.Punishments, null);

        TableHeader(MixpackPunishmentColumns);
        TableRow(MixpackPunishmentColumns, [Label(AdminText.Health), health,
            Label(AdminText.Hunger), hunger, MixpackUnitLabel(AdminText.Unit), Tail()]);
        TableRow(MixpackPunishmentColumns, [Label(AdminText.Thirst), thirst,
            Label(AdminText.Stamina), stamina, MixpackUnitLabel(AdminText.Unit), Tail()]);
        TableRow(MixpackPunishmentColumns, [Label(AdminText.BleedDamage), bleed,
            Label(AdminText.CombatCd), combat, MixpackUnitLabel(AdminText.Second), Tail()]);
        ActionRow(Target, AdminText.PercentDrain, percent);
        ActionRow(Target, AdminText.WarnSeconds, warnSeconds);
        ActionRow(Target, AdminText.WarnMessage, warnMessage);
        ActionRow(Target, AdminText.PunishMessage, punishMessage);

        EndCard();

        BeginCard();
        SectionHeader(AdminText.MixpackLimits, AdminText.MixpackLimitsHelp);
        // The panel is placed in the card before it is filled, so later rebuilds replace its
        // contents in place.
        CurrentTarget.Children.Add(limitPanel);
        RenderLimits();

        var pick = SpeciesPick(value: null, includeSpeciesId: true);
        var add = new Button
        {
            Content = AdminText.AddLimit, Style = Style("AdminPrimaryButtonStyle"),
            ToolTip = AdminText.AddLimit, Width = 40,
        };
        add.Click += (_, _) =>
        {
            // The add handler syncs first, because RenderLimits rebuilds every box from the list.
            SyncLimits();

            var key = pick.SelectedValueKey;
            if (key is null)
            {
                AdminFieldError.Show(pick, AdminText.SelectSpecies);
                return;
            }

            // Each species may have only one limit.
            if (limits.Any(limit => limit.Item1 == key))
            {
                AdminFieldError.Show(pick, AdminText.ServerTexts.LimitExists);
                return;
            }

            // A new limit starts at "2", the lowest value that saving accepts.
            limits.Add((key, "2"));
            RenderLimits();
        };
        ActionRow(Target, AdminText.AddLimit, pick, add);

        EndCard();

        BeginCard();
        SectionHeader(AdminText.MixpackPairRules, AdminText.MixpackPairsHelp);
        ActionRow(Target, AdminText.PairMode, pairMode);
        CurrentTarget.Children.Add(rulePairPanel);
        RenderList();

        var pickA = SpeciesPick();
        var pickB = SpeciesPick();
        var addPair = new Button
        {
            Content = AdminText.AddRule, Style = Style("AdminPrimaryButtonStyle"),
            ToolTip = AdminText.AddRule, Width = 40,
        };
        addPair.Click += (_, _) =>
        {
            Sync();
            var speciesA = pickA.SelectedValueKey;
            var speciesB = pickB.SelectedValueKey;
            if (speciesA is null)
            {
                AdminFieldError.Show(pickA, AdminText.SelectSpecies);
                return;
            }

            if (speciesB is null)
            {
                AdminFieldError.Show(pickB, AdminText.SelectSpecies);
                return;
            }

            // A pair needs two different species.
            if (speciesA == speciesB)
            {
                AdminFieldError.Show(pickB, AdminText.ServerTexts.PickTwoDifferent);
                return;
            }

            // Both minimums start at "1", the lowest value accepted.
            rulePairs.Add((speciesA, speciesB, "1", "1"));
            RenderList();
        };

        ActionRow(Target, AdminText.MixpackPair, pickA, pickB, addPair);

        EndCard();
    }
}
