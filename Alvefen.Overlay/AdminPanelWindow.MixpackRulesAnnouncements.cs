/*
 * Builds the admin panel cards for mixpack enforcement rules, announcements and server control.
 * Each card loads current values from a page state into input controls. Editable lists live in
 * local working lists that event handlers keep in step with the controls, and rows are rebuilt
 * from those lists. Each action button checks its fields with AdminNumber.TryRead, builds a config
 * or draft, calls Guard on the needed capability, and then hands the call to AdminSessionHost to
 * ReportServerWriteResultAsync. The _announcementSelected field is shared across renders and
 * decides whether the announcement detail card edits an existing entry or shows the create form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Renders the whole mixpack rules card into CurrentTarget. The species list feeds the limit
    /// picker, the exempt options and the pair selectors, so an empty or single-entry list hides
    /// the matching add controls. Every return path calls EndCard, so each BeginCard is closed.
    /// </summary>
    private void AppendMixpackRulesCard(
        MixpackRulesPageState? state,
        string? err,
        IReadOnlyList<string> species)
    {
        BeginCard();
        SectionHeader(AdminText.ServerTexts.MixpackRules, AdminText.ServerTexts.MixpackRulesSubtitle, null, null);
        // A null state means the read failed. The card shows the error and closes before any field
        // is built.
        if (state == null)
        {
            ReadFailed("Mixpack Rules", err);
            EndCard();
            return;
        }

        var c = state.Config;
        var enabled = Toggle(AdminText.ServerTexts.EnforcementEnabled, c.Enabled);

        Caption(AdminText.ServerTexts.Detection);
        var maxDist = AdminNumber.Numeric(InputBox(Num(c.MaxDist), 96));
        var minSpecies = AdminNumber.Numeric(InputBox(Num(c.MinSpecies), 96));
        var maxGroup = AdminNumber.Numeric(InputBox(Num(c.MaxGroup), 96));
        var grace = AdminNumber.Numeric(InputBox(Num(c.GraceSec), 96));
        // MinGrowth is held as a fraction but edited as a whole percent. For example, 0.25 becomes
        // Math.Round(25.0) and shows "25". On apply, minGrowth_ / 100 turns it back into 0.25, so
        // any precision finer than one percent is lost on save.
        var minGrowth = AdminNumber.Numeric(InputBox(Num(Math.Round(c.MinGrowth * 100)), 96));
        AddLabeled(
            (AdminText.ServerTexts.DistanceCm, maxDist),
            (AdminText.ServerTexts.SpeciesNeeded, minSpecies),
            (AdminText.ServerTexts.MaxGroupOff, maxGroup),
            (AdminText.ServerTexts.GraceSeconds, grace),
            (AdminText.ServerTexts.MinGrowthPercent, minGrowth));

        Caption(AdminText.ServerTexts.GroupLimitPerSpecies, 12);
        // This is the working copy of the per-species limits. Counts are kept as text so unsaved
        // edits survive a row rebuild. The rows are always regenerated from this list.
        var limits = c.SpeciesLimits
            .Select(l => (Species: l.Species, Count: Num(l.Count)))
            .ToList();
        var limitPanel = new StackPanel();
        var limitBoxes = new List<TextBox>();
        // Clears and rebuilds both the panel and limitBoxes in the same order as limits. The apply
        // handler relies on this, because it pairs limitBoxes[i] with limits[i] by index.
        void BuildLimitRows()
        {
            limitPanel.Children.Clear();
            limitBoxes.Clear();
            foreach (var limit in limits)
            {
                var name = limit.Species;
                var count = TextArea(limit.Count, double.NaN, MinHeight);
                // The handler writes typed text back into limits, matched by species name. Without
                // it, the next rebuild after an add or remove would reset the box to its old
                // value.
                count.TextChanged += (_, _) =>
                {
                    var i = limits.FindIndex(l => l.Species == name);
                    if (i >= 0) limits[i] = (name, count.Text);
                };
                limitBoxes.Add(count);
                var remove = new Button
                {
                    Content = AdminText.Remove,
                    Style = Res("AdminSecondaryButtonStyle"),
                    Margin = new Thickness(8, 22, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Removes the entry by name and rebuilds all rows. Rebuilding replaces the old
                // boxes, so limitBoxes stays aligned with limits.
                remove.Click += (_, _) => { limits.RemoveAll(l => l.Species == name); BuildLimitRows(); };
                var row = new WrapPanel
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    VerticalAlignment = VerticalAlignment.Top
                };
                row.Children.Add(Field(name, new TextBox
                {
                    Width = 220,
                    IsReadOnly = true,
                    Text = name,
                    VerticalAlignment = VerticalAlignment.Top
                }));
                row.Children.Add(Field(AdminText.ServerTexts.MaxCount, count));
                row.Children.Add(remove);
                limitPanel.Children.Add(row);
            }
        }

        BuildLimitRows();
        CurrentTarget.Children.Add(limitPanel);
        // With no species available there is no add row, only a help text. Existing limits can
        // still be edited and removed.
        if (species.Count > 0)
        {
            var pick = SearchSelect(species.Select(s => new AdminOption(s, s)), null, width: 220);
            var add = new Button { Content = AdminText.ServerTexts.AddLimit, Style = Res("AdminSecondaryButtonStyle"), Margin = new Thickness(0, 22, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            add.Click += (_, _) =>
            {
                var selected = pick.SelectedValueKey ?? "";
                if (selected.Length == 0)
                {
                    AdminFieldError.Show(pick, AdminText.ChooseOption);
                    return;
                }

                // Duplicate species are rejected with case-sensitive string equality. A new limit
                // starts at "1", the lowest count the apply step accepts.
                if (limits.Any(l => l.Species == selected))
                {
                    AdminFieldError.Show(pick, AdminText.ServerTexts.LimitExists);
                    return;
                }

                limits.Add((selected, "1"));
                pick.SelectedOption = null;
                BuildLimitRows();
            };
            var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(Field(AdminText.Species, pick));
            row.Children.Add(add);
            CurrentTarget.Children.Add(row);
        }
        else
        {
            Help(AdminText.ServerTexts.SpeciesListNeeded);
        }

        Caption(AdminText.ServerTexts.Warnings, 12);
        // WarnSeconds is shown as one comma-separated line. For example, a list of 60, 30 and 10
        // shows as "60, 30, 10". ParseWarnSeconds turns the text back into a list on apply.
        var warnSeconds = InputBox(string.Join(", ", c.WarnSeconds), 220);
        AddLabeled((AdminText.ServerTexts.WarnSeconds, warnSeconds));
        var warnMessage = TextArea(c.WarnMessage, double.NaN, 48);
        CurrentTarget.Children.Add(Field(AdminText.ServerTexts.WarnMessage, warnMessage));
        var punishMessage = TextArea(c.PunishMessage, double.NaN, 48);
        CurrentTarget.Children.Add(Field(AdminText.ServerTexts.PunishMessage, punishMessage));

        Caption(AdminText.ServerTexts.Punishment, 12);
        var interval = AdminNumber.Numeric(InputBox(Num(c.PunishIntervalSec), 96));
        var health = AdminNumber.Numeric(InputBox(Num(c.HealthDrain), 96));
        var hunger = AdminNumber.Numeric(InputBox(Num(c.HungerDrain), 96));
        var thirst = AdminNumber.Numeric(InputBox(Num(c.ThirstDrain), 96));
        var stamina = AdminNumber.Numeric(InputBox(Num(c.StaminaDrain), 96));
        var bleed = AdminNumber.Numeric(InputBox(Num(c.BleedDamage), 96));
        var combat = AdminNumber.Numeric(InputBox(Num(c.CombatSec), 96));
        AddLabeled(
            (AdminText.ServerTexts.EverySeconds, interval),
            (AdminText.Health, health),
            (AdminText.Hunger, hunger),
            (AdminText.Thirst, thirst),
            (AdminText.Stamina, stamina),
            (AdminText.ServerTexts.Bleed, bleed),
            (AdminText.ServerTexts.IgnoreWhileFighting, combat));
        var percent = Toggle(AdminText.ServerTexts.PercentDrain, c.PercentDrain);

        Caption(AdminText.ServerTexts.ExemptSpecies, 12);
        // The options are the known species plus those already exempt. An exempt species missing
        // from the current species list therefore still appears and stays selected. The second
        // Distinct removes overlap between the two sources.
        var exemptOptions = species.Distinct().Concat(c.ExemptSpecies).Distinct().ToList();
        var exempt = SpeciesPicker(exemptOptions, c.ExemptSpecies);

        Caption(AdminText.ServerTexts.Pairs, 12);
        var pairMode = Select(
            [("block", AdminText.ServerTexts.PairModeBlock), ("allow", AdminText.ServerTexts.PairModeAllow)],
            c.PairMode,
            width: 420);
        AddLabeled((AdminText.ServerTexts.PairMode, pairMode));
        // This is the working copy of the rule pairs, with minimums kept as text. Unlike the limit
        // rows, handlers here find their entry by the row index captured at build time.
        var rulePairs = c.Pairs.Select(p => (A: p.A, B: p.B, MinA: Num(p.MinA), MinB: Num(p.MinB))).ToList();
        var rulePairPanel = new StackPanel();
        var minBoxes = new List<(TextBox A, TextBox B)>();
        void BuildRulePairRows()
        {
            rulePairPanel.Children.Clear();
            minBoxes.Clear();
            // Each row captures its own index. Every add and remove rebuilds all rows, so the
            // captured indices always match the current positions in rulePairs, and
            // RemoveAt(index) removes the right entry.
            var rowIndex = 0;
            foreach (var pair in rulePairs)
            {
                var index = rowIndex++;
                var minA = TextArea(pair.MinA, double.NaN, MinHeight);
                var minB = TextArea(pair.MinB, double.NaN, MinHeight);
                minA.TextChanged += (_, _) => { var p = rulePairs[index]; rulePairs[index] = (p.A, p.B, minA.Text, p.MinB); };
                minB.TextChanged += (_, _) => { var p = rulePairs[index]; rulePairs[index] = (p.A, p.B, p.MinA, minB.Text); };
                minBoxes.Add((minA, minB));
                var remove = new Button { Content = AdminText.Remove, Style = Res("AdminSecondaryButtonStyle"), Margin = new Thickness(8, 22, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                remove.Click += (_, _) => { rulePairs.RemoveAt(index); BuildRulePairRows(); };
                var row = new WrapPanel
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    VerticalAlignment = VerticalAlignment.Top
                };
                var selectA = SearchSelect(species.Select(s => new AdminOption(s, s)), pair.A, width: PaletteChipsMinWidth);
                var selectB = SearchSelect(species.Select(s => new AdminOption(s, s)), pair.B, width: PaletteChipsMinWidth);
                // If the selection is cleared, SelectedValueKey is null and the previous species
                // is kept, so a pair never loses a side.
                selectA.SelectionChanged += (_, _) => { var p = rulePairs[index]; rulePairs[index] = (selectA.SelectedValueKey ?? p.A, p.B, p.MinA, p.MinB); };
                selectB.SelectionChanged += (_, _) => { var p = rulePairs[index]; rulePairs[index] = (p.A, selectB.SelectedValueKey ?? p.B, p.MinA, p.MinB); };
                row.Children.Add(Field(AdminText.ServerTexts.SpeciesA, selectA));
                row.Children.Add(Field(AdminText.ServerTexts.LimitA, minA));
                row.Children.Add(Field(AdminText.ServerTexts.SpeciesB, selectB));
                row.Children.Add(Field(AdminText.ServerTexts.LimitB, minB));
                row.Children.Add(remove);
                rulePairPanel.Children.Add(row);
            }
        }

        BuildRulePairRows();
        CurrentTarget.Children.Add(rulePairPanel);

        // The add row appears only when at least two species exist, because a pair must name two
        // different species.
        if (species.Count > 1)
        {
            var options = species.Select(s => new AdminOption(s, s)).ToList();
            var pa = SearchSelect(options, null, width: PaletteChipsMinWidth);
            var pb = SearchSelect(options, null, width: PaletteChipsMinWidth);
            var addPair = new Button { Content = AdminText.ServerTexts.AddPair, Style = Res("AdminSecondaryButtonStyle"), Margin = new Thickness(0, 22, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            addPair.Click += (_, _) =>
            {
                var selectedA = pa.SelectedValueKey ?? "";
                var selectedB = pb.SelectedValueKey ?? "";
                if (selectedA.Length == 0)
                {
                    AdminFieldError.Show(pa, AdminText.ChooseOption);
                    return;
                }

                if (selectedB.Length == 0)
                {
                    AdminFieldError.Show(pb, AdminText.ChooseOption);
                    return;
                }

                // The two sides are compared case-sensitively to reject picking the same species
                // twice. The duplicate check below ignores case and order, so an existing pair
                // (wolf, bear) also blocks adding (Bear, Wolf).
                if (string.Equals(selectedA, selectedB, StringComparison.Ordinal))
                {
                    AdminFieldError.Show(pb, AdminText.ServerTexts.PickTwoDifferent);
                    return;
                }

                if (rulePairs.Any(p =>
                        (string.Equals(p.A, selectedA, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(p.B, selectedB, StringComparison.OrdinalIgnoreCase))
                        || (string.Equals(p.A, selectedB, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(p.B, selectedA, StringComparison.OrdinalIgnoreCase))))
                {
                    AdminFieldError.Show(pb, AdminText.ServerTexts.PairExists);
                    return;
                }

                // A new pair starts with both minimums at "1", clears both pickers and rebuilds
                // the rows, which adds boxes for it to minBoxes.
                rulePairs.Add((selectedA, selectedB, "1", "1"));
                pa.SelectedOption = null;
                pb.SelectedOption = null;
                BuildRulePairRows();
            };
            var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(Field(AdminText.ServerTexts.SpeciesA, pa));
            row.Children.Add(Field(AdminText.ServerTexts.SpeciesB, pb));
            row.Children.Add(addPair);
            CurrentTarget.Children.Add(row);
        }

        // Without SetMixpackRules verification, the fields stay visible but no apply button is
        // added.
        if (!Verified(AdminCapability.SetMixpackRules))
        {
            NotVerifiedHint(AdminCapability.SetMixpackRules);
            EndCard();
            return;
        }

        CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.MixpackRulesReplaceWarning));
        CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.ApplyMixpackRules, "AdminWarningButtonStyle", async () =>
        {
            // Warn seconds are parsed before any numeric validation. Their result goes into the
            // draft without a range check here.
            var warnSecondsList = AldaDexAdminServerArgs.ParseWarnSeconds(warnSeconds.Text);

            // Every field is validated before anything is sent. The pair boxes use the
            // non-short-circuit & so both boxes of each pair are read. The other fields use ||,
            // which stops at the first failure, and any failure ends the handler. The ranges are:
            // distance 0 to int.MaxValue; species count and group 0 to 64; grace and combat 0 to
            // 3600; growth and every drain 0 to 100; interval 1 to 3600.
            if (!minBoxes.All(box =>
                    AdminNumber.TryRead(box.A, 0, 64, true, out _) & AdminNumber.TryRead(box.B, 0, 64, true, out _))
                || !AdminNumber.TryRead(maxDist, 0, int.MaxValue, true, out var maxDist_) || !AdminNumber.TryRead(minSpecies, 0, 64, true, out var minSpecies_)
                || !AdminNumber.TryRead(maxGroup, 0, 64, true, out var maxGroup_) || !AdminNumber.TryRead(grace, 0, 3600, true, out var grace_)
                || !AdminNumber.TryRead(combat, 0, 3600, true, out var combat_) || !AdminNumber.TryRead(minGrowth, 0, 100, true, out var minGrowth_)
                || !AdminNumber.TryRead(interval, 1, 3600, true, out var interval_) || !AdminNumber.TryRead(health, 0, 100, true, out var health_)
                || !AdminNumber.TryRead(hunger, 0, 100, true, out var hunger_) || !AdminNumber.TryRead(thirst, 0, 100, true, out var thirst_)
                || !AdminNumber.TryRead(stamina, 0, 100, true, out var stamina_) || !AdminNumber.TryRead(bleed, 0, 100, true, out var bleed_))
            {
                return;
            }

            var limitList = new List<MixpackSpeciesLimit>();
            for (var i = 0; i < limitBoxes.Count; i++)
            {
                // Species limits must be between 1 and 64, which is stricter than the zero lower
                // bound used elsewhere. One bad box aborts the whole apply.
                if (!AdminNumber.TryRead(limitBoxes[i], 1, 64, true, out var limitCount))
                {
                    return;
                }

                limitList.Add(new MixpackSpeciesLimit(limits[i].Species, (int)limitCount));
            }

            var pairList = new List<MixpackRulePair>();
            for (var i = 0; i < minBoxes.Count; i++)
            {
                // The return values are ignored because every pair box already passed this same 0
                // to 64 check at the top of the handler.
                AdminNumber.TryRead(minBoxes[i].A, 0, 64, true, out var pairMinA);
                AdminNumber.TryRead(minBoxes[i].B, 0, 64, true, out var pairMinB);
                pairList.Add(new MixpackRulePair(rulePairs[i].A, rulePairs[i].B, (int)pairMinA, (int)pairMinB));
            }

            // The enabled and percent toggles count only when IsChecked is exactly true. PairMode
            // falls back to "block" when nothing is selected. Exempt species come from the
            // picker's current selection.
            var draft = new MixpackRulesConfig(
                enabled.IsChecked == true,
                (int)maxDist_,
                (int)minSpecies_,
                (int)maxGroup_, (int)grace_, warnSecondsList, warnMessage.Text, punishMessage.Text,
                PunishIntervalSec: (int)interval_, CombatSec: (int)combat_, HungerDrain: (int)hunger_, ThirstDrain: (int)thirst_,
                StaminaDrain: (int)stamina_, HealthDrain: (int)health_, BleedDamage: (int)bleed_, PercentDrain: percent.IsChecked == true,
                SpeciesLimits: limitList, MinGrowth: minGrowth_ / 100, ExemptSpecies: exempt.SelectedValues.ToList(),
                PairMode: pairMode.SelectedValueKey ?? "block",
                Pairs: pairList);
            // Guard is checked again after validation and just before the server call.
            if (!Guard(AdminCapability.SetMixpackRules))
            {
                return;
            }

            // Both the originally loaded state and the new draft are passed. _closed.Token cancels
            // the call when the window closes.
            await ReportServerWriteResultAsync(await AdminSessionHost.SetMixpackRulesAsync(state, draft, _closed.Token), AdminText.Saved);
        }));
        EndCard();
    }

    /// <summary>
    /// Renders the announcement table followed by one detail card: either the edit card for the
    /// selected entry or the create form. The slot is captured first so row clicks and the header
    /// button redraw into the same container through Rerender.
    /// </summary>
    private void RenderAnnouncements(AnnouncementsPageState? state, string? err)
    {
        var slot = CurrentTarget;
        BeginCard();
        var canCreate = Verified(AdminCapability.CreateAnnouncement);
        // The header button appears only when creation is verified and state loaded. Its click
        // sets the "new" sentinel so the next render shows the create form.
        SectionHeader(AdminText.ServerTexts.Announcements, AdminText.ServerTexts.AnnouncementsSubtitle,
            canCreate && state != null ? AdminText.ServerTexts.NewAnnouncement : null,
            () => { _announcementSelected = "new"; Rerender(slot, () => RenderAnnouncements(state, err)); });
        if (state == null)
        {
            ReadFailed("Announcements", err);
            EndCard();
            return;
        }

        // "new" yields null, which leads to the create form. Otherwise the entry whose Id matches
        // is used, falling back to the first announcement. An unknown or null id therefore edits
        // the first entry. An empty list leaves selected null and shows the create form.
        var selected = _announcementSelected == "new"
            ? null
            : state.Announcements.FirstOrDefault(a => a.Id == _announcementSelected) ?? state.Announcements.FirstOrDefault();

        if (state.Announcements.Count == 0)
        {
            EmptyState(AdminText.ServerTexts.NoAnnouncements, canCreate
                ? AdminText.ServerTexts.NoAnnouncementsCreateHint
                : AdminText.ServerTexts.NoAnnouncementsHint, "\uE789");
        }
        else
        {
            // The first column is Star-sized, so the title column takes the remaining width and
            // the others stay fixed.
            var cols = new[]
            {
                (AdminText.ServerTexts.TitleMessage, Star),
                (AdminText.ServerTexts.Every, new GridLength(90)),
                (AdminText.ServerTexts.Shown, new GridLength(80)),
                (AdminText.ServerTexts.LastSent, new GridLength(116)),
                (AdminText.TicketStatus, new GridLength(100))
            };
            TableHeader(cols);
            foreach (var a in state.Announcements)
            {
                // A blank or whitespace title falls back to the message text for the row label.
                var name = string.IsNullOrWhiteSpace(a.Title) ? a.Message : a.Title;
                // Each row click stores that announcement's Id and redraws. The selected flag
                // highlights the row whose Id matches the current selection.
                TableRow(cols,
                    new UIElement[]
                    {
                        Cell(name, strong: true),
                        Cell(FormatInterval(a.IntervalSec)),
                        Cell($"{a.DurationSec} s", mono: true),
                        Cell(a.LastSentAt == null ? AdminText.Never : RelativeTime(a.LastSentAt)!, mono: true),
                        StatusBadge(a.Enabled ? BadgeKind.Enabled : BadgeKind.Neutral, a.Enabled ? AdminText.Active : AdminText.Off)
                    },
                    () => { _announcementSelected = a.Id; Rerender(slot, () => RenderAnnouncements(state, err)); },
                    selected?.Id == a.Id);
            }
        }

        EndCard();

        // When an existing entry is selected, only its edit card follows and the create form is
        // skipped.
        if (selected != null)
        {
            AppendAnnouncementCard(selected);
            return;
        }

        BeginCard();
        SectionHeader(AdminText.ServerTexts.NewAnnouncement, null, null, null);
        // Without CreateAnnouncement verification, the card shows only the header and a hint.
        if (!canCreate)
        {
            NotVerifiedHint(AdminCapability.CreateAnnouncement);
            EndCard();
            return;
        }

        var title = InputBox("", 320);
        title.MaxLength = 64;
        AddLabeled((AdminText.ServerTexts.AnnouncementTitle, title));
        var message = TextArea("", double.NaN, 72);
        CurrentTarget.Children.Add(Field(AdminText.ServerTexts.Message, message));
        // The defaults are 600 s between sends and 10 s shown. Both lie inside the create ranges
        // of 10 to 86400 and 1 to 120.
        var interval = AdminNumber.Numeric(InputBox("600", 96));
        var duration = AdminNumber.Numeric(InputBox("10", 96));
        AddLabeled((AdminText.ServerTexts.EverySecondsRange, interval), (AdminText.ServerTexts.ShowForRange, duration));
        var enabled = Toggle(AdminText.Active, true);
        CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.Create, "AdminPrimaryButtonStyle", async () =>
        {
            if (string.IsNullOrWhiteSpace(message.Text))
            {
                AdminFieldError.Show(message, AdminText.MessageEmpty);
                return;
            }

            var titleText = title.Text;
            // Here || short-circuits, so when the interval is invalid the duration is not read at
            // all. The update path uses & instead.
            if (!AdminNumber.TryRead(interval, 10, 86400, true, out var iv)
                || !AdminNumber.TryRead(duration, 1, 120, true, out var dur))
            {
                return;
            }

            // An empty title is sent as null. A whitespace-only title is not empty and is sent
            // unchanged.
            var draft = new AnnouncementDraft(titleText.Length == 0 ? null : titleText,
                message.Text, (int)iv, (int)dur, enabled.IsChecked == true);
            if (!Guard(AdminCapability.CreateAnnouncement))
            {
                return;
            }
            var result = await AdminSessionHost.CreateAnnouncementAsync(draft, _closed.Token);
            // On success the selection is cleared to null. Null matches no Id, so a later render
            // falls back to the first announcement instead of the create form.
            if (result.Success) _announcementSelected = null;
            await ReportServerWriteResultAsync(result, AdminText.Saved);
        }));
        EndCard();
    }

    /// <summary>
    /// Hours are tested before minutes. For example, 7200 shows as 2 hours, 120 as 2 minutes and 90
    /// as "90 s". Zero passes the hour test and shows as 0 hours.
    /// </summary>
    private static string FormatInterval(int seconds)
    {
        return seconds % 3600 == 0
            ? Loc.F("AdminUi_Time_Hours", seconds / 3600)
            : seconds % 60 == 0
                ? Loc.F("AdminUi_Time_Minutes", seconds / 60)
                : $"{seconds} s";
    }

    /// <summary>
    /// The edit card for one existing announcement. Save and Delete are added only for the
    /// capabilities that are verified.
    /// </summary>
    private void AppendAnnouncementCard(Announcement a)
    {
        BeginCard();
        // LastSentAt is a string. It is parsed and shown in local time in the short "g" date-time
        // format of Loc.Culture. A null or unparsable value shows Never.
        SectionHeader(string.IsNullOrWhiteSpace(a.Title) ? AdminText.ServerTexts.EditAnnouncement : a.Title,
            string.Format(AdminText.ServerTexts.LastSentAt,
                a.LastSentAt != null && DateTimeOffset.TryParse(a.LastSentAt, out var last)
                    ? last.ToLocalTime().ToString("g", Loc.Culture)
                    : AdminText.Never),
            null, null);
        var title = InputBox(a.Title ?? "", 320);
        title.MaxLength = 64;
        AddLabeled((AdminText.ServerTexts.AnnouncementTitle, title));
        var message = TextArea(a.Message, double.NaN, 72);
        CurrentTarget.Children.Add(Field(AdminText.ServerTexts.Message, message));
        var interval = AdminNumber.Numeric(InputBox(a.IntervalSec.ToString(CultureInfo.InvariantCulture), 96));
        var duration = AdminNumber.Numeric(InputBox(a.DurationSec.ToString(CultureInfo.InvariantCulture), 96));
        AddLabeled((AdminText.ServerTexts.EverySecondsRange, interval), (AdminText.ServerTexts.ShowForRange, duration));
        var enabled = Toggle(AdminText.Active, a.Enabled);

        var actions = new WrapPanel();
        if (Verified(AdminCapability.UpdateAnnouncement))
        {
            actions.Children.Add(StyledButton(AdminText.Save, "AdminPrimaryButtonStyle", async () =>
            {
                if (string.IsNullOrWhiteSpace(message.Text))
                {
                    AdminFieldError.Show(message, AdminText.MessageEmpty);
                    return;
                }

                var savedTitle = title.Text;

                // The & reads both fields even when the interval fails, unlike the || used on
                // create.
                if (!(AdminNumber.TryRead(interval, 10, 86400, true, out var iv)
                    & AdminNumber.TryRead(duration, 1, 120, true, out var dur)))
                {
                    return;
                }

                // The title is sent as null only if the box is empty and the entry had no title.
                // Clearing an existing title sends an empty string instead.
                var draft = new AnnouncementDraft(savedTitle.Length == 0 && a.Title == null ? null : savedTitle,
                    message.Text, (int)iv, (int)dur, enabled.IsChecked == true);
                if (!Guard(AdminCapability.UpdateAnnouncement))
                {
                    return;
                }
                // The original announcement is passed along with the draft, so the host receives
                // both the old and the new values.
                await ReportServerWriteResultAsync(await AdminSessionHost.UpdateAnnouncementAsync(a, draft, _closed.Token), AdminText.Saved);
            }));
        }

        if (Verified(AdminCapability.DeleteAnnouncement))
        {
            actions.Children.Add(StyledButton(AdminText.Delete, "AdminDangerButtonStyle", async () =>
            {
                // The confirmation names the title, or the message when the title is blank.
                // Cancelling sends nothing.
                if (!ConfirmDialogWindow.Ask(this, AdminText.ServerTexts.DeleteAnnouncementTitle,
                        string.Format(AdminText.ServerTexts.DeleteAnnouncementConfirm,
                            string.IsNullOrWhiteSpace(a.Title) ? a.Message : a.Title),
                        AdminText.Delete, AdminText.Cancel))
                {
                    return;
                }
                if (!Guard(AdminCapability.DeleteAnnouncement))
                {
                    return;
                }
                await ReportServerWriteResultAsync(await AdminSessionHost.DeleteAnnouncementAsync(a.Id, _closed.Token), AdminText.ServerTexts.AnnouncementRemoved);
            }));
        }

        // If neither Save nor Delete was added, the hint names UpdateAnnouncement, even when
        // delete is also unverified.
        if (actions.Children.Count == 0)
        {
            NotVerifiedHint(AdminCapability.UpdateAnnouncement);
        }
        CurrentTarget.Children.Add(actions);
        EndCard();
    }

    /// <summary>
    /// Draws the server control panel: a two-column grid with the title and subtitle on the left
    /// and the buttons on the right. When RequestServerControl is unverified, only a hint is shown
    /// and no buttons are added.
    /// </summary>
    private void AppendServerControlCard()
    {
        BeginPanel();
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        copy.Children.Add(new TextBlock
        {
            Text = AdminText.ServerTexts.ServerControl,
            Style = Res("AdminSectionTitleStyle")
        });
        copy.Children.Add(new TextBlock
        {
            Text = AdminText.ServerTexts.ServerControlSubtitle,
            Style = Res("AdminHelpStyle")
        });
        head.Children.Add(copy);
        CurrentTarget.Children.Add(head);

        if (!Verified(AdminCapability.RequestServerControl))
        {
            NotVerifiedHint(AdminCapability.RequestServerControl);
            EndPanel();
            return;
        }

        var buttons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is the Auto-width column, so the buttons sit to the right of the stretching
        // text column.
        Grid.SetColumn(buttons, 1);
        var (start, restart, stop) = ServerControlButtons();
        buttons.Children.Add(start);
        buttons.Children.Add(restart);
        buttons.Children.Add(stop);
        // This margin replaces whatever margin StyledButton set, spacing the three buttons 8
        // apart.
        foreach (var b in buttons.Children)
        {
            ((FrameworkElement)b).Margin = new Thickness(8, 0, 0, 0);
        }

        head.Children.Add(buttons);
        EndPanel();
    }

    /// <summary>
    /// Builds the three buttons, each bound to ServerControlAsync with its own action string and
    /// confirmation texts.
    /// </summary>
    private (Button Start, Button Restart, Button Stop) ServerControlButtons()
    {
        return (StyledButton(AdminText.ServerTexts.Start, "AdminPrimaryButtonStyle",
                () => ServerControlAsync("start", AdminText.ServerTexts.StartTitle, AdminText.ServerTexts.StartConfirm, AdminText.ServerTexts.Start)),
            StyledButton(AdminText.ServerTexts.Restart, "AdminWarningButtonStyle",
                () => ServerControlAsync("restart", AdminText.ServerTexts.RestartTitle, AdminText.ServerTexts.RestartConfirm, AdminText.ServerTexts.Restart)),
            StyledButton(AdminText.ServerTexts.Stop, "AdminDangerButtonStyle",
                () => ServerControlAsync("stop", AdminText.ServerTexts.StopTitle, AdminText.ServerTexts.StopConfirm, AdminText.ServerTexts.Stop)));
    }

    /// <summary>
    /// Sends one server control action after confirmation. Cancelling any dialog, or a failed
    /// Guard, returns without a request.
    /// </summary>
    private async System.Threading.Tasks.Task ServerControlAsync(
        string action,
        string title,
        string message,
        string confirmText)
    {
        if (!ConfirmDialogWindow.Ask(this, title, message, confirmText, AdminText.Cancel))
        {
            return;
        }

        // Stop alone requires a second, final confirmation after the first dialog.
        if (action == "stop"
            && !ConfirmDialogWindow.Ask(this,
                Loc.T("AdminUi_Server_FinalConfirm"),
                AdminText.ServerTexts.StopFinalConfirm,
                AdminText.ServerTexts.StopFinalButton,
                AdminText.Cancel))
        {
            return;
        }

        if (!Guard(AdminCapability.RequestServerControl))
        {
            return;
        }

        // The action string is passed through exactly as given by the button, together with the
        // window-close cancellation token.
        await ReportServerWriteResultAsync(await AdminSessionHost.RequestServerControlAsync(action, _closed.Token), AdminText.ServerTexts.ControlRequested);
    }
}
