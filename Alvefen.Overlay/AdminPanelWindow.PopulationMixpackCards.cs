/*
 * Builds the admin panel cards for the day cycle, the population lock, the garage restore block,
 * the population board and mixpacking. Each card opens with BeginCard and shows ReadFailed when
 * its state is missing. Otherwise it fills inputs from the loaded config and adds an apply button
 * only when the matching capability is verified. Pushing a panel onto _cardTargets around helper
 * calls gathers their controls in that panel, which can then be placed and shown or hidden as one
 * unit, so every push needs its pop. Apply handlers check inputs with AdminNumber.TryRead, build a
 * config, confirm replace-style writes, pass Guard, send through AdminSessionHost and report the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
	/// <summary>
	/// The button does nothing by itself; each click runs onClick, so the caller decides what
	/// removal means (the pair table drops its row and rebuilds).
	/// </summary>
	private Button RemoveIconButton(Action onClick)
	{
		var button = new Button { Content = "\uE74D", Style = Res("AdminIconButtonStyle"), ToolTip = AdminText.Remove, Width = 28, Height = 28 };
		button.Click += (_, _) => onClick();
		return button;
	}

	/// <summary>
	/// The ordinal SortedSet sorts the ids and merges duplicates when several Windows zones map to
	/// the same IANA id, and "UTC" is always offered. Option keys keep the raw id while labels swap
	/// underscores for spaces, so "America/New_York" is shown as "America/New York".
	/// </summary>
	private static IEnumerable<AdminOption> TimeZoneOptions(string saved)
	{
		SortedSet<string> zones = new(StringComparer.Ordinal) { "UTC" };
		foreach (var info in TimeZoneInfo.GetSystemTimeZones())
		{
			// Iana-backed zones only.
			if (TimeZoneInfo.TryConvertWindowsIdToIanaId(info.Id, out var iana) && iana.Contains('/'))
			{
				zones.Add(iana);
			}
		}

		// The saved zone is added even if this machine does not list it, so the current setting
		// stays selectable; blank values add no empty option.
		if (!string.IsNullOrWhiteSpace(saved))
		{
			zones.Add(saved);
		}

		return zones.Select(z => new AdminOption(z, z.Replace('_', ' ')));
	}

	/// <summary>
	/// With a null state only the header and the read error are shown. Otherwise the mode segment
	/// switches between the minutes row and the speed row, and the freeze toggle shows the
	/// fixed-time row.
	/// </summary>
	private void RenderDayCycleCard(DayCyclePageState? state, string? err)
	{
		BeginCard();
		SectionHeader(AdminText.ServerTexts.DayCycle, AdminText.ServerTexts.DayCycleSubtitle);
		if (state == null)
		{
			ReadFailed("Day Cycle", err);
			EndCard();
			return;
		}

		var c = state.Config;
		var enabled = Toggle(AdminText.ServerTexts.DayCycleEnabled, c.Enabled);

		// This local is captured by SetMode and by the apply lambda, so the editor receives the
		// mode chosen at click time, not the loaded one.
		var mode = c.Mode;
		var modeHost = new ContentControl();
		// The empty host is placed now so the segment control sits above the rows; SetMode fills
		// it later.
		FieldRow([Field(AdminText.ServerTexts.Mode, modeHost)]);

		var minutesRow = new StackPanel();
		var dayLen = AdminNumber.Numeric(InputBox(c.DayLengthMin.ToString(CultureInfo.InvariantCulture), 96));
		var nightLen = AdminNumber.Numeric(InputBox(c.NightLengthMin.ToString(CultureInfo.InvariantCulture), 96));
		// AddLabeled writes into minutesRow here; the row is put into the card only after both
		// rows are built, so each row can be collapsed as a whole.
		_cardTargets.Push(minutesRow);
		AddLabeled((AdminText.ServerTexts.DayLength, dayLen), (AdminText.ServerTexts.NightLength, nightLen));
		_cardTargets.Pop();

		var speedRow = new StackPanel();
		var daySpeed = AdminNumber.Numeric(InputBox(Num(c.DaySpeed), 96));
		var nightSpeed = AdminNumber.Numeric(InputBox(Num(c.NightSpeed), 96));
		_cardTargets.Push(speedRow);
		AddLabeled((AdminText.ServerTexts.DaySpeed, daySpeed), (AdminText.ServerTexts.NightSpeed, nightSpeed));
		_cardTargets.Pop();

		CurrentTarget.Children.Add(minutesRow);
		CurrentTarget.Children.Add(speedRow);
		// Each selection rebuilds the whole segment control with itself as the callback, so the
		// highlighted key always follows mode. A mode other than "minutes" or "speed" collapses
		// both rows.
		void SetMode(string m)
		{
			mode = m;
			var segments = Segments([
				("minutes", AdminText.ServerTexts.ModeMinutes),
				("speed", AdminText.ServerTexts.ModeSpeed)
			], mode, SetMode, false);
			segments.Margin = new Thickness(0);
			modeHost.Content = segments;
			minutesRow.Visibility = mode == "minutes" ? Visibility.Visible : Visibility.Collapsed;
			speedRow.Visibility = mode == "speed" ? Visibility.Visible : Visibility.Collapsed;
		}

		// The first call draws the segment and sets row visibility from the stored mode.
		SetMode(mode);

		var freeze = Toggle(AdminText.ServerTexts.FreezeTime, c.Freeze);
		var fixedRow = new StackPanel();
		// A null FixedTimeOfDay leaves the box empty instead of showing a number.
		var fixedBox = AdminNumber.Numeric(InputBox(c.FixedTimeOfDay is { } f ? Num(f) : "", 96));
		_cardTargets.Push(fixedRow);
		AddLabeled((AdminText.ServerTexts.FixedTime, fixedBox));
		_cardTargets.Pop();

		CurrentTarget.Children.Add(fixedRow);
		freeze.Checked += (_, _) => fixedRow.Visibility = Visibility.Visible;
		freeze.Unchecked += (_, _) => fixedRow.Visibility = Visibility.Collapsed;
		// Checked and Unchecked fire only on changes, so the initial visibility has to be set from
		// the stored value.
		fixedRow.Visibility = c.Freeze ? Visibility.Visible : Visibility.Collapsed;

		// Without the verified capability the fields stay visible but nothing can be written.
		if (!Verified(AdminCapability.SetDayCycleConfig))
		{
			NotVerifiedHint(AdminCapability.SetDayCycleConfig);
			EndCard();
			return;
		}

		CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.DayCycleReplaceWarning));
		// Der Schreibweg (Prüfung, Guard, Host, Ergebnis) liegt im DayCycleEditor.
		CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.ApplyDayCycle, "AdminPrimaryButtonStyle", () => new DayCycleEditor
		{
			owner = this, state = state, c = c, mode = mode, enabled = enabled, freeze = freeze,
			dayLen = dayLen, nightLen = nightLen, daySpeed = daySpeed, nightSpeed = nightSpeed, fixedBox = fixedBox,
		}.SaveAsync()));
		EndCard();
	}

	/// <summary>
	/// A null state gives a single failure card; otherwise the lock, restore and board cards follow
	/// in that order.
	/// </summary>
	private void RenderPopulationCards(PopulationPageState? state, string? err)
	{
		if (state == null)
		{
			BeginCard();
			SectionHeader(AdminText.ServerTexts.PopulationLock);
			ReadFailed("Population", err);
			EndCard();
			return;
		}

		AppendPopulationLockCard(state);
		AppendPopulationRestoreCard(state);
		AppendPopulationBoardCard(state);
	}

	private void AppendPopulationLockCard(PopulationPageState state)
	{
		var c = state.Config;
		BeginCard();
		SectionHeader(AdminText.ServerTexts.PopulationLock, AdminText.ServerTexts.PopulationLockSubtitle);
		var enabled = Toggle(AdminText.ServerTexts.PopulationLockEnabled, c.Enabled);
		var threshold = AdminNumber.Numeric(InputBox(c.AutoThreshold.ToString(CultureInfo.InvariantCulture), 96));
		AddLabeled((AdminText.ServerTexts.AutoThreshold, threshold));
		var killEggs = Toggle(AdminText.ServerTexts.KillEggs, c.KillEggs);
		Caption(AdminText.ServerTexts.EggWhitelist, 4);
		var eggs = SpeciesPicker(state.Species, c.KillEggsWhitelist);
		Caption(AdminText.ServerTexts.PerSpeciesRules, 12);
		var rowGrid = new[] { (AdminText.Species, Star), (AdminText.Active, new GridLength(84)), (AdminText.ServerTexts.CapMode, new GridLength(130)), (AdminText.ServerTexts.Cap, new GridLength(96)) };
		TableHeader(rowGrid);
		// The controls are kept per species so the apply handler can read them back.
		Dictionary<string, (CheckBox On, AdminSelect Mode, TextBox Cap)> rows = [];
		foreach (var species in state.Species)
		{
			// A species without a stored rule starts as enabled, count mode, cap 0.
			var r = c.Rules.GetValueOrDefault(species, new PopulationSpeciesRule(true, "count", 0));
			var active = new CheckBox { IsChecked = r.Enabled, ToolTip = AdminText.ServerTexts.RuleActive };
			var mode = Select([("count", AdminText.ServerTexts.CapCount), ("percent", AdminText.ServerTexts.CapPercent)], r.CapMode, width: 116);
			var cap = AdminNumber.Numeric(InputBox(r.Cap.ToString(CultureInfo.InvariantCulture), 72));
			TableRow(rowGrid, [Cell(species, strong: true), active, mode, cap]);
			rows[species] = (active, mode, cap);
		}

		Caption(AdminText.ServerTexts.ExemptRoles, S4);
		var roles = RolePicker(state.Roles, c.RoleIds);
		if (!Verified(AdminCapability.SetPopulationConfig))
		{
			NotVerifiedHint(AdminCapability.SetPopulationConfig);
			EndCard();
			return;
		}

		CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.PopulationReplaceWarning));
		CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.ApplyPopulation, "AdminWarningButtonStyle", async () =>
		{
			// A threshold outside 0 to 10000 ends the handler without sending anything.
			if (!AdminNumber.TryRead(threshold, 0, 10000, true, out var thr))
			{
				return;
			}

			Dictionary<string, PopulationSpeciesRule> rules = [];
			var rulesOk = true;
			// A bad box does not stop the loop, so every row is read before the save is aborted. A
			// cap of 150 passes in count mode (limit 10000) but fails in percent mode (limit 100).
			foreach (var (sp, row) in rows)
			{
				var (r, sel, box) = row;
				// With no selection the rule falls back to count mode and its 10000 limit.
				var mode = sel.SelectedValueKey ?? "count";
				if (!AdminNumber.TryRead(box, 0, mode == "percent" ? 100 : 10000, true, out var capv))
				{
					rulesOk = false;
					continue;
				}

				rules[sp] = new PopulationSpeciesRule(r.IsChecked == true, mode, (int)capv);
			}

			if (!rulesOk)
			{
				return;
			}

			var config = new PopulationConfig(enabled.IsChecked == true, (int)thr, killEggs.IsChecked == true, [.. eggs.SelectedValues], rules, [.. roles.SelectedValues]);
			// Guard runs only after the user confirms, because the condition short-circuits.
			if (!ConfirmDialogWindow.Ask(this, AdminText.ServerTexts.ApplyPopulation, AdminText.ServerTexts.PopulationReplaceConfirm, AdminText.Apply, AdminText.Cancel) || !Guard(AdminCapability.SetPopulationConfig))
			{
				return;
			}

			// _closed.Token is passed so the write can be cancelled through that source.
			var res = await AdminSessionHost.SetPopulationConfigAsync(state, config, _closed.Token);
			await ReportServerWriteResultAsync(res, AdminText.Saved);
		}));
		EndCard();
	}

	private void AppendPopulationRestoreCard(PopulationPageState state)
	{
		BeginCard();
		SectionHeader(AdminText.ServerTexts.RestoreBlock, AdminText.ServerTexts.RestoreBlockSubtitle);
		// A missing restore block shows a failure without error text, under the header already
		// drawn.
		if (state.RestoreBlock is not { } rb)
		{
			ReadFailed("Garage Restore Block", null);
			EndCard();
			return;
		}

		var enabled = Toggle(AdminText.ServerTexts.RestoreBlockEnabled, rb.Enabled);
		Caption(AdminText.ServerTexts.ExemptRoles, 4);
		var roles = RolePicker(state.Roles, rb.RoleIds);
		// Steam ids are shown one per line; the box text is parsed only when Apply is pressed.
		var steamBox = TextArea(string.Join("\n", rb.SteamIds), double.NaN, 72);
		CurrentTarget.Children.Add(Field(AdminText.ServerTexts.ExemptSteamIds, steamBox));
		if (!Verified(AdminCapability.SetPopulationRestoreBlock))
		{
			NotVerifiedHint(AdminCapability.SetPopulationRestoreBlock);
			EndCard();
			return;
		}

		CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
		{
			// This write has no confirmation dialog: the value is built and then only Guard is
			// checked.
			var value = new PopulationRestoreBlock(enabled.IsChecked == true, [.. roles.SelectedValues], AldaDexAdminServerArgs.ParseRestoreSteamIds(steamBox.Text));
			if (!Guard(AdminCapability.SetPopulationRestoreBlock))
			{
				return;
			}

			var res = await AdminSessionHost.SetPopulationRestoreBlockAsync(state, value, _closed.Token);
			await ReportServerWriteResultAsync(res, AdminText.Saved);
		}));
		EndCard();
	}

	private void AppendPopulationBoardCard(PopulationPageState state)
	{
		BeginCard();
		SectionHeader(AdminText.ServerTexts.PopulationBoard, AdminText.ServerTexts.PopulationBoardSubtitle);
		// A missing board gets the same failure handling as the restore block.
		if (state.Board is not { } b)
		{
			ReadFailed("Population Board", null);
			EndCard();
			return;
		}

		var web = Toggle(AdminText.ServerTexts.WebBoard, b.WebEnabled);
		// The live URL hint appears only when a non-blank public URL is known.
		if (!string.IsNullOrWhiteSpace(state.PublicUrl))
		{
			Help(Loc.F("AdminUi_Server_LiveUrl", state.PublicUrl));
		}

		var discord = Toggle(AdminText.ServerTexts.DiscordBoard, b.DiscordEnabled);
		var discordRow = new StackPanel();
		var channel = Select(ChannelOptions(state.Channels, [], b.ChannelId), b.ChannelId, width: 260);
		var cadence = AdminNumber.Numeric(InputBox(b.CadenceMin.ToString(CultureInfo.InvariantCulture), 96));
		_cardTargets.Push(discordRow);
		AddLabeled((AdminText.ServerTexts.Channel, channel), (AdminText.ServerTexts.UpdateEvery, cadence));
		_cardTargets.Pop();

		CurrentTarget.Children.Add(discordRow);
		discord.Checked += (_, _) => discordRow.Visibility = Visibility.Visible;
		discord.Unchecked += (_, _) => discordRow.Visibility = Visibility.Collapsed;
		// As with the freeze row, the start state comes from the stored flag because the handlers
		// react only to changes.
		discordRow.Visibility = b.DiscordEnabled ? Visibility.Visible : Visibility.Collapsed;
		if (!Verified(AdminCapability.SetPopulationBoard))
		{
			NotVerifiedHint(AdminCapability.SetPopulationBoard);
			EndCard();
			return;
		}

		// Der Schreibweg (Prüfung, Guard, Host, Ergebnis) liegt im PopulationBoardEditor.
		CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", () => new PopulationBoardEditor
		{
			owner = this, state = state, b = b, web = web, discord = discord, channel = channel, cadence = cadence,
		}.SaveAsync()));
		EndCard();
	}

	/// <summary>
	/// The unlabeled 44-wide last column holds the remove button of each row.
	/// </summary>
	private static (string, GridLength)[] PairColumns => [(AdminText.ServerTexts.Pair, Star), (AdminText.ServerTexts.MaxGroup, new(110)), ("", new(44))];

	private static (string, GridLength)[] LimitColumns => [(AdminText.Species, Star), (AdminText.ServerTexts.MaxCount, new(110)), ("", new(44))];

	private static (string, GridLength)[] RulePairColumns => [(AdminText.ServerTexts.Pair, Star), (AdminText.ServerTexts.LimitA, new(90)), (AdminText.ServerTexts.LimitB, new(90)), ("", new(44))];

	/// <summary>
	/// With a null state only the header and the read error are shown. Otherwise the pair table is
	/// rebuilt from the in-memory list after each add or remove, and the apply handler reads the
	/// list and its boxes back.
	/// </summary>
	private void AppendMixpackConfigCard(MixpackPageState? state, string? err)
	{
		BeginCard();
		SectionHeader(AdminText.ServerTexts.Mixpacking, AdminText.ServerTexts.MixpackingSubtitle);
		if (state == null)
		{
			ReadFailed("Mixpacking", err);
			EndCard();
			return;
		}

		var c = state.Config;
		// The two toggles are pushed into this WrapPanel so they sit side by side in the card.
		var flags = new WrapPanel();
		CurrentTarget.Children.Add(flags);
		_cardTargets.Push(flags);
		var enabled = Toggle(AdminText.ServerTexts.MixpackingEnabled, c.Enabled);
		var allPairs = Toggle(AdminText.ServerTexts.AllowAllPairs, c.AllPairs);
		_cardTargets.Pop();
		var maxGroup = AdminNumber.Numeric(InputBox(c.MaxGroup.ToString(CultureInfo.InvariantCulture), 96));
		var cooldown = AdminNumber.Numeric(InputBox(c.CooldownSec.ToString(CultureInfo.InvariantCulture), 96));
		var maxDist = AdminNumber.Numeric(InputBox(c.MaxDist.ToString(CultureInfo.InvariantCulture), 120));
		AddLabeled((AdminText.ServerTexts.MaxGroupSize, maxGroup), (AdminText.ServerTexts.InviteCooldown, cooldown), (AdminText.ServerTexts.MaxRange, maxDist));
		Caption(AdminText.ServerTexts.AllowedPairs, 12);
		// Max is kept as text so typed but unsaved values survive a table rebuild.
		List<(string A, string B, string Max)> pairs = [.. c.Pairs.Select(p => (p.A, p.B, p.Max.ToString(CultureInfo.InvariantCulture)))];
		var pairPanel = new StackPanel();
		List<TextBox> maxBoxes = [];
		// The whole table is cleared and rebuilt, so maxBoxes always matches pairs in order and
		// count; the apply handler depends on index i meaning the same pair in both lists.
		void RenderPairs()
		{
			pairPanel.Children.Clear();
			maxBoxes.Clear();
			_cardTargets.Push(pairPanel);
			TableHeader(PairColumns);
			for (var i = 0; i < pairs.Count; i++)
			{
				// The copy is needed because a C# for-loop variable is shared, and the closures
				// would otherwise all see the final value of i.
				var index = i;
				var box = AdminNumber.Numeric(InputBox(pairs[i].Max, 72));
				// Each edit is written back into pairs so a rebuild after adding or removing keeps
				// what was typed.
				box.TextChanged += (_, _) => pairs[index] = (pairs[index].A, pairs[index].B, box.Text);
				maxBoxes.Add(box);
				TableRow(PairColumns, [Cell($"{pairs[i].A} + {pairs[i].B}", strong: true), box, RemoveIconButton(() =>
				{
					// After a removal the table is rebuilt so every closure gets fresh indexes.
					pairs.RemoveAt(index);
					RenderPairs();
				})]);
			}

			_cardTargets.Pop();
		}

		RenderPairs();
		CurrentTarget.Children.Add(pairPanel);
		// Adding a pair needs at least two species to choose from.
		if (state.Species.Count > 1)
		{
			var options = state.Species.Select(s => new AdminOption(s, s)).ToList();
			var pickA = SearchSelect(options, null, width: PaletteChipsMinWidth);
			var pickB = SearchSelect(options, null, width: PaletteChipsMinWidth);
			var add = new Button { Content = AdminText.ServerTexts.AddPair, Style = Res("AdminSecondaryButtonStyle"), Margin = new(0, 22, 0, 0), VerticalAlignment = VerticalAlignment.Top };
			add.Click += (_, _) =>
			{
				// A pair is added only when both species are picked and they differ; a new pair
				// starts with a max of "5".
				if (pickA.SelectedValueKey != null && pickB.SelectedValueKey != null && pickA.SelectedValueKey != pickB.SelectedValueKey)
				{
					pairs.Add((pickA.SelectedValueKey, pickB.SelectedValueKey, "5"));
					RenderPairs();
				}
			};
			var addRow = new WrapPanel { Margin = new(0, 12, 0, 0) };
			addRow.Children.Add(Field(AdminText.ServerTexts.SpeciesA, pickA));
			addRow.Children.Add(Field(AdminText.ServerTexts.SpeciesB, pickB));
			addRow.Children.Add(add);
			CurrentTarget.Children.Add(addRow);
		}

		if (!Verified(AdminCapability.SetMixpackConfig))
		{
			NotVerifiedHint(AdminCapability.SetMixpackConfig);
			EndCard();
			return;
		}

		CurrentTarget.Children.Add(WarningBox(AdminText.ServerTexts.MixpackingReplaceWarning));
		CurrentTarget.Children.Add(StyledButton(AdminText.ServerTexts.ApplyMixpacking, "AdminWarningButtonStyle", async () =>
		{
			// The limits are group size 2 to 30, cooldown 0 to 3600 and range 0 to 1000. Because
			// of the short-circuit, later fields are not read once an earlier one fails.
			if (!AdminNumber.TryRead(maxGroup, 2, 30, true, out var mg) || !AdminNumber.TryRead(cooldown, 0, 3600, true, out var cd) || !AdminNumber.TryRead(maxDist, 0, 1000, true, out var md))
			{
				return;
			}

			List<MixpackPair> outPairs = [];
			var pairsOk = true;
			for (var i = 0; i < pairs.Count; i++)
			{
				// Each pair max must lie in 1 to 30. As with the species rules, every box is
				// checked before the save is aborted.
				if (!AdminNumber.TryRead(maxBoxes[i], 1, 30, true, out var m))
				{
					pairsOk = false;
					continue;
				}

				outPairs.Add(new MixpackPair(pairs[i].A, pairs[i].B, (int)m));
			}

			if (!pairsOk)
			{
				return;
			}

			// TryRead yields non-integer values, so each one is cast to int when the config is
			// built.
			var value = new MixpackConfig(enabled.IsChecked == true, allPairs.IsChecked == true, (int)mg, (int)cd, (int)md, outPairs);
			if (!ConfirmDialogWindow.Ask(this, AdminText.ServerTexts.ApplyMixpacking, AdminText.ServerTexts.MixpackingReplaceConfirm, AdminText.Apply, AdminText.Cancel) || !Guard(AdminCapability.SetMixpackConfig))
			{
				return;
			}

			var res = await AdminSessionHost.SetMixpackConfigAsync(state, value, _closed.Token);
			await ReportServerWriteResultAsync(res, AdminText.Saved);
		}));
		EndCard();
	}
}
