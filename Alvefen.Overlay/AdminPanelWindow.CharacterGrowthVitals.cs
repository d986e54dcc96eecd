/*
 * Builds the admin panel's character cards for one player: growth, vitals, stamina and nutrition.
 * Each card is a StackPanel pushed onto _cardTargets, so the Caption, Line, FieldRow and Hint
 * calls that follow build inside it until the matching Pop. The growth, align and vitals writers
 * recheck that the selection still matches and that Guard allows the capability. They also claim
 * the steamId in _characterWriteInFlight, so only one of these writes runs per player at a time. A
 * partial growth result is kept in _pendingVitalsRefill, and the next render of the growth card
 * turns it into a warning and an optional align button. Successful writes end in
 * ReadbackAfterCharacterWriteAsync, which drops cached page state and reloads the player bundle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets;
using System.Windows.Threading;
using System.Web;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow : Window
    {
        /// <summary>
        /// Wachstumsblock: aktueller Wert, Schieberegler, Schnellwahl und Anwenden; bei einem offenen
        /// Teilerfolg zusaetzlich Warnung und Ausrichten.
        /// </summary>
        private void AppendGrowthBlock(string steamId, Alvefen.Contracts.CharacterDto character)
        {
            // The card is added to the current target before it is pushed, so it nests where the
            // block belongs and then becomes the target for everything up to the Pop.
            var card = new StackPanel();
            CurrentTarget.Children.Add(card);
            _cardTargets.Push(card);
            Caption(AdminText.GrowthBlock, 0);
            Line(string.Format(AdminText.GrowthCurrent,
                FormatPercent(PlayerCharacterRules.GrowthPercentOf(character.Growth))), false);

            // The box is prefilled from the stored growth value by GrowthPrefill and is 96 units
            // wide.
            var growthBox = AdminNumber.Numeric(InputBox(PlayerCharacterRules.GrowthPrefill(character.Growth), 96));
            // The slider covers 1 to 100 in whole steps with snapping, the same range
            // SetGrowthAsync accepts when it reads the box.
            var slider = new Slider { Minimum = 1, Maximum = 100, SmallChange = 1, LargeChange = 5,
                TickFrequency = 1, IsSnapToTickEnabled = true,
                Value = PlayerCharacterRules.GrowthSliderValue(character.Growth),
                MaxWidth = PaletteFieldWidth, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 4, 0, 8) };
            // The flag is shared by both handlers to stop a feedback loop: a slider move writes
            // the text, and that text change would otherwise set the slider again, and so on.
            bool syncing = false;
            slider.ValueChanged += (_, e) =>
            {
                if (syncing) return;
                syncing = true;
                // Format "0" with invariant culture writes whole numbers without separators, so a
                // slider value of 37 becomes "37" whatever the user's locale.
                growthBox.Text = e.NewValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                syncing = false;
            };
            growthBox.TextChanged += (_, _) =>
            {
                // Text that does not parse, or lies outside 1 to 100, leaves the slider where it
                // is but stays in the box; the range is enforced only when Apply reads it.
                if (syncing || !TryParseDouble(growthBox.Text, out var typed) || typed < 1 || typed > 100) return;
                syncing = true;
                slider.Value = typed;
                syncing = false;
            };
            CurrentTarget.Children.Add(slider);

            var presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // A preset only sets the box text; the TextChanged handler above then moves the slider
            // as well.
            foreach (var preset in new[] { 25, 50, 75, 100 })
            {
                var chip = new Button { Content = string.Format(AdminText.GrowthPreset, preset),
                    Style = Res("AdminSecondaryButtonStyle"), Margin = new Thickness(0, 0, 4, 4) };
                // Each chip captures its own preset value, because the foreach variable is fresh
                // on every pass.
                chip.Click += (_, _) => growthBox.Text = preset.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                presets.Children.Add(chip);
            }
            CurrentTarget.Children.Add(presets);
            FieldRow(Field(AdminText.GrowthTarget, growthBox, AdminText.GrowthRangeHint));
            Hint(AdminText.GrowthOnlyHint);

            var applyGrowth = ApplyButton(AdminText.ApplyGrowth,
                () => SetGrowthAsync(steamId, character, growthBox), "AdminPrimaryButtonStyle");
            // The button is disabled while a write for this player is running; SetGrowthAsync
            // still checks the in-flight set itself, because a card can stay on screen after a
            // write starts.
            applyGrowth.IsEnabled = !_characterWriteInFlight.Contains(steamId);
            CurrentTarget.Children.Add(applyGrowth);

            // The field is copied into a local so the align lambda keeps this exact record even if
            // _pendingVitalsRefill is replaced or cleared later.
            var pending = _pendingVitalsRefill;
            if (pending != null && pending.SteamId == steamId)
            {
                CurrentTarget.Children.Add(WarningBox(GrowthPartialText(pending.Reason, pending.Shrink)));
                // CanAlign is false when the partial result came from DinoChanged, as set in
                // ShowGrowthOutcome, so only the warning is shown then.
                if (pending.CanAlign)
                {
                    var align = ApplyButton(AdminText.VitalsAlign,
                        () => AlignVitalsAsync(pending), "AdminSecondaryButtonStyle");
                    align.IsEnabled = !_characterWriteInFlight.Contains(steamId);
                    CurrentTarget.Children.Add(align);
                }
            }
            _cardTargets.Pop();
        }

        /// <summary>
        /// Teilerfolg mit dem Grund und - bei einer Rueckstufung - mit der Schrumpf-Warnung.
        /// </summary>
        internal static string GrowthPartialText(string reason, bool shrink) =>
            AdminText.GrowthPartial + "\n" + reason + (shrink ? "\n" + AdminText.GrowthShrinkWarning : "");

        /// <summary>Warum ein Wachstums-Teilerfolg noch nicht zu Ende ist.</summary>
        internal static string GrowthPartialReasonText(GrowthOutcome outcome) => outcome.Reason switch
        {
            GrowthPartialReason.FollowUpRejected =>
                string.Format(AdminText.GrowthPartialRejected, DescribeActionError(outcome.ErrorCode)),
            GrowthPartialReason.VerifyFailed => AdminText.GrowthPartialVerifyFailed,
            GrowthPartialReason.NoPlan => AdminText.GrowthPartialNoPlan,
            GrowthPartialReason.DinoChanged => AdminText.GrowthPartialDinoChanged,
            _ => AdminText.GrowthPartialMaximaPending,
        };

        /// <summary>Schreibt eine Zeile ins Admin-Diagnoseprotokoll, damit Start, Ziel und Ergebnis der
        /// Charakter-Schreibablaeufe nachvollziehbar sind.</summary>
        private static void LogCharacterAdmin(string line)
        {
            try
            {
                // The log lives in OverlayEdition.LogsDir; CreateDirectory does nothing when the
                // folder already exists.
                var path = Path.Combine(OverlayEdition.LogsDir, "admin-diagnostics.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Entries use local time with milliseconds and a fixed tag, so growth workflow
                // steps logged in quick succession can still be ordered.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [F8-Charakter] {line}\n");
            }
            catch
            {
                // Diagnostik darf die Admin-Aktion nie verhindern.
            }
        }

        /// <summary>Setzt das Wachstum ueber PlayerGrowthWorkflow; ein grosser Sprung wird vorher
        /// bestaetigt.</summary>
        private async Task SetGrowthAsync(string steamId, CharacterDto before,
            System.Windows.Controls.TextBox growthBox)
        {
            // The target must be a number from 1 to 100; otherwise the method stops and nothing is
            // sent.
            if (!AdminNumber.TryRead(growthBox, 1, 100, false, out var target)) return;
            // When the rules see no real change from the stored growth, only a toast is shown and
            // no write or readback happens.
            if (!PlayerCharacterRules.GrowthChanged(before.Growth, target))
            {
                ToastWindow.ShowMessage(this, AdminText.NothingChanged);
                return;
            }
            // The old percent is computed once and used both in the confirmation text and as
            // previousGrowthPercent in the write.
            var beforePercent = PlayerCharacterRules.GrowthPercentOf(before.Growth);
            // The dialog appears only when NeedsGrowthJumpConfirmation reports a large jump;
            // cancelling it ends the action before any check or claim.
            if (PlayerCharacterRules.NeedsGrowthJumpConfirmation(before.Growth, target) && !ConfirmDialogWindow.Ask(this,
                AdminText.GrowthJumpConfirmTitle,
                string.Format(AdminText.GrowthJumpConfirmText, FormatPercent(beforePercent), FormatPercent(target)),
                AdminText.ApplyGrowth, AdminText.Cancel)) return;
            // This runs after the dialog, so if the user switched to another player in the
            // meantime, nothing is written to the wrong character.
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            if (!Guard(AdminCapability.SetPlayerStats)) return;
            // Add returns false when a write for this steamId is already running, so a second
            // click is turned away instead of overlapping.
            if (!_characterWriteInFlight.Add(steamId))
            {
                ToastWindow.ShowMessage(this, AdminText.WriteInProgress, true);
                return;
            }
            GrowthOutcome outcome;
            try
            {
                // An older partial-result record for this player is dropped before the new run, so
                // its warning cannot outlive the new attempt.
                if (_pendingVitalsRefill?.SteamId == steamId) _pendingVitalsRefill = null;
                outcome = await PlayerGrowthWorkflow.RunAsync(before, target,
                    async edit =>
                    {
                        // previousGrowthPercent is passed only when this step changes growth; the
                        // waiting toast also appears only for an armed growth step, not for other
                        // workflow edits.
                        var armed = await AdminSessionHost.SetPlayerStatsAsync(steamId, edit, "",
                            previousGrowthPercent: edit.GrowthPercent is null ? null : beforePercent,
                            ct: _closed.Token);
                        if (armed.Success && edit.GrowthPercent is not null)
                            ToastWindow.ShowMessage(this, AdminText.GrowthWaiting);
                        return armed;
                    },
                    FreshCharacterReader(steamId),
                    DelayAsync,
                    _closed.Token,
                    LogCharacterAdmin);
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from _closed when the window closes; no outcome is shown, and
                // the finally block still releases the claim.
                return;
            }
            finally
            {
                // The claim is released on every path, including errors and cancellation, or this
                // player would stay blocked until the window is reopened.
                _characterWriteInFlight.Remove(steamId);
            }
            ShowGrowthOutcome(steamId, before, target, outcome);
            // For these two kinds nothing was written, so a rerender refreshes the card and button
            // states without reloading the bundle.
            if (outcome.Kind is GrowthOutcomeKind.NothingChanged or GrowthOutcomeKind.GrowthRejected)
            {
                RerenderIfShowing(steamId);
                return;
            }
            // wait false reloads at once, without the two-second pause used after a vitals write.
            await ReadbackAfterCharacterWriteAsync(steamId, wait: false);
        }

        private async Task AlignVitalsAsync(PendingVitalsRefill pending)
        {
            // The player and target come from the stored record, not from the card currently
            // shown, so the align repeats the interrupted growth run.
            var steamId = pending.SteamId;
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            if (!Guard(AdminCapability.SetPlayerStats)) return;
            if (!_characterWriteInFlight.Add(steamId))
            {
                ToastWindow.ShowMessage(this, AdminText.WriteInProgress, true);
                return;
            }
            GrowthOutcome outcome;
            try
            {
                // AlignAsync gets the original before-state and target percent, and the same
                // write, reader, delay, token and log hooks as the growth run.
                outcome = await PlayerGrowthWorkflow.AlignAsync(pending.Before, pending.TargetPercent,
                    edit => AdminSessionHost.SetPlayerStatsAsync(steamId, edit, "", ct: _closed.Token),
                    FreshCharacterReader(steamId),
                    DelayAsync,
                    _closed.Token,
                    LogCharacterAdmin);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _characterWriteInFlight.Remove(steamId);
            }
            // MaximaPending with no After state means the maxima are not ready yet. The record is
            // left in place, so after the rerender the warning and align button show again.
            if (outcome is { Kind: GrowthOutcomeKind.PartialSuccess, Reason: GrowthPartialReason.MaximaPending,
                    After: null })
            {
                ToastWindow.ShowMessage(this, AdminText.VitalsAlignNotReady, true);
                RerenderIfShowing(steamId);
                return;
            }
            // Every other align result goes through the same reporting as a normal growth run,
            // which may clear or replace the pending record.
            ShowGrowthOutcome(steamId, pending.Before, pending.TargetPercent, outcome);
            await ReadbackAfterCharacterWriteAsync(steamId, wait: false);
        }

        private void ShowGrowthOutcome(string steamId, CharacterDto before, double target, GrowthOutcome outcome)
        {
            // The outcome kind decides both the toast and whether _pendingVitalsRefill is set or
            // cleared.
            switch (outcome.Kind)
            {
                case GrowthOutcomeKind.NothingChanged:
                    ToastWindow.ShowMessage(this, AdminText.NothingChanged);
                    break;
                case GrowthOutcomeKind.GrowthRejected:
                    ToastWindow.ShowMessage(this, DescribeActionError(outcome.ErrorCode), true);
                    break;
                case GrowthOutcomeKind.Success:
                    // A success clears the pending record only when it belongs to this player, so
                    // another player's open warning is kept.
                    if (_pendingVitalsRefill?.SteamId == steamId) _pendingVitalsRefill = null;
                    ToastWindow.ShowMessage(this, string.Format(AdminText.GrowthStabilized,
                        FormatPercent(target)));
                    break;
                default:
                    var reason = GrowthPartialReasonText(outcome);
                    // Any other kind counts as a partial result and records before, target and
                    // reason for the warning and the align button. Alignment is offered for every
                    // reason except DinoChanged.
                    _pendingVitalsRefill = new PendingVitalsRefill(steamId, before, target, reason, outcome.Shrink,
                        outcome.Reason != GrowthPartialReason.DinoChanged);
                    ToastWindow.ShowMessage(this, GrowthPartialText(reason, outcome.Shrink), true);
                    break;
            }
        }

        private void AppendVitalsBlock(string steamId, CharacterDto character)
        {
            var card = new StackPanel();
            CurrentTarget.Children.Add(card);
            _cardTargets.Push(card);
            Caption(AdminText.VitalsBlock, 0);

            var vitals = character.Vitals;
            // Each box's IsEnabled decides below whether presets and the range hint are shown and
            // whether Apply can be used.
            var healthBox = VitalPercentBox(vitals.Health, vitals.MaxHealth);
            var hungerBox = VitalPercentBox(vitals.Hunger, vitals.MaxHunger);
            var thirstBox = VitalPercentBox(vitals.Thirst, vitals.MaxThirst);
            FieldRow(
                PercentField(AdminText.Health, healthBox, null),
                PercentField(AdminText.Hunger, hungerBox, null),
                PercentField(AdminText.Thirst, thirstBox, null));
            Hint(AdminText.VitalsOnlyChanged);
            var apply = ApplyButton(AdminText.ApplyVitals,
                () => SetVitalsAsync(steamId, character, healthBox, hungerBox, thirstBox),
                "AdminPrimaryButtonStyle");
            // Apply needs no running write for this player and at least one usable box; with all
            // three disabled there is nothing it could send.
            apply.IsEnabled = !_characterWriteInFlight.Contains(steamId)
                && (healthBox.IsEnabled || hungerBox.IsEnabled || thirstBox.IsEnabled);
            CurrentTarget.Children.Add(apply);
            _cardTargets.Pop();
        }

        // ---- percent fields ----
        // One percent view for Health/Hunger/Thirst/Stamina.
        private FrameworkElement PercentField(string label, TextBox box, string? help = null)
        {
            // The box is left-aligned so the preset row inserted under it lines up with it.
            box.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            var field = (StackPanel)Field(label, box,
                box.IsEnabled ? (help ?? AdminText.VitalPercentRange) : AdminText.VitalPercentUnavailable);
            // A disabled box gets the unavailable hint instead of the range hint and no preset
            // chips.
            if (!box.IsEnabled) return field;

            var presets = new WrapPanel { Margin = new Thickness(0, 4, 0, 0), MaxWidth = 190,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            foreach (var preset in new[] { 25, 50, 75, 100 })
            {
                var chip = new Button { Content = string.Format(AdminText.GrowthPreset, preset),
                    Style = Res("AdminSecondaryButtonStyle"), FontSize = 11, MinWidth = 0,
                    Height = S5, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 4) };
                chip.Click += (_, _) => box.Text = preset.ToString(System.Globalization.CultureInfo.InvariantCulture);
                presets.Children.Add(chip);
            }
            // Presets stay directly below the percent box, not below the change caption.
            field.Children.Insert(field.Children.IndexOf(box) + 1, presets);
            return field;
        }

        private async Task SetVitalsAsync(string steamId, CharacterDto shown,
            TextBox healthBox, TextBox hungerBox, TextBox thirstBox)
        {
            var shownVitals = shown.Vitals;
            // The single & runs all three reads even after a failure, so every bad box shows its
            // own error in one pass.
            if (!(TryReadVitalPercent(healthBox, VitalField.Health,
                      PlayerCharacterRules.VitalPercentOf(shownVitals.Health, shownVitals.MaxHealth), out var health) &
                  TryReadVitalPercent(hungerBox, VitalField.Hunger,
                      PlayerCharacterRules.VitalPercentOf(shownVitals.Hunger, shownVitals.MaxHunger), out var hunger) &
                  TryReadVitalPercent(thirstBox, VitalField.Thirst,
                      PlayerCharacterRules.VitalPercentOf(shownVitals.Thirst, shownVitals.MaxThirst), out var thirst)))
                return;
            // When IsEmpty is true there is no field to send, and only the nothing-changed toast
            // appears.
            var percents = new VitalPercentEdit(health, hunger, thirst);
            if (percents.IsEmpty)
            {
                ToastWindow.ShowMessage(this, AdminText.NothingChanged);
                return;
            }
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            if (!Guard(AdminCapability.SetPlayerStats)) return;
            if (!_characterWriteInFlight.Add(steamId))
            {
                ToastWindow.ShowMessage(this, AdminText.WriteInProgress, true);
                return;
            }
            bool succeeded = false;
            try
            {
                // The character is read again right before writing; if it is now a different dino,
                // the percents refer to the wrong maxima and the write is dropped.
                var freshCharacter = await FreshCharacterReader(steamId).Invoke(_closed.Token);
                if (freshCharacter is not null && !PlayerCharacterRules.SameDino(shown, freshCharacter))
                {
                    ToastWindow.ShowMessage(this, AdminText.DinoChanged, true);
                    return;
                }
                // If the fresh read returns null, the raw values come from the character the card
                // was built from.
                var rawVitals = (freshCharacter ?? shown).Vitals;
                // Percents become raw values using the current maxima; any field the conversion
                // cannot handle is marked on its box and nothing is sent.
                var edit = PlayerCharacterRules.ToRawEdit(percents, rawVitals, out var blocked);
                if (blocked.Count > 0)
                {
                    foreach (var field in blocked)
                        AdminFieldError.Show(VitalBoxFor(field, healthBox, hungerBox, thirstBox),
                            AdminText.VitalPercentUnavailable);
                    return;
                }
                // CheckVitals reports problems per field, and each one is shown on the matching
                // box before the method returns without writing.
                var check = PlayerCharacterRules.CheckVitals(edit, rawVitals);
                if (!check.Ok)
                {
                    foreach (var error in check.Errors)
                        AdminFieldError.Show(VitalBoxFor(error.Field, healthBox, hungerBox, thirstBox),
                            VitalProblemText(error.Problem));
                    return;
                }
                // Zero hunger or thirst is allowed but needs explicit confirmation; cancelling
                // sends nothing.
                if (check.ZeroHungerOrThirst && !ConfirmDialogWindow.Ask(this,
                    AdminText.VitalsZeroConfirmTitle, AdminText.VitalsZeroConfirmText,
                    AdminText.SendAnyway, AdminText.Cancel)) return;
                var result = await AdminSessionHost.SetPlayerStatsAsync(steamId, edit, "", ct: _closed.Token);
                ToastWindow.ShowMessage(this,
                    result.Success ? AdminText.VitalsApplied : DescribeActionError(result.ErrorCode),
                    !result.Success);
                // Only a successful result leads to the delayed readback after the finally block
                // has released the claim.
                succeeded = result.Success;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _characterWriteInFlight.Remove(steamId);
            }
            // wait true pauses two seconds before the reload, as the vitals write is followed by
            // no verification step here.
            if (succeeded) await ReadbackAfterCharacterWriteAsync(steamId, wait: true);
        }

        /// <summary>
        /// Any problem other than the two named ones is reported as exceeding the 100 percent
        /// limit.
        /// </summary>
        private static string VitalProblemText(VitalProblem problem) => problem switch
        {
            VitalProblem.AtOrBelowZero => AdminText.HealthMustBePositive,
            VitalProblem.Negative => AdminText.ValueNotNegative,
            _ => string.Format(AdminText.ValueAboveMax, PercentText(100)),
        };

        private static bool TryReadVitalPercent(TextBox box, VitalField field,
            double? prefilledPercent, out double? percent)
        {
            // A parse failure shows the invalid-number error; the prefilled percent is passed so
            // the rules can tell an untouched box from an edit.
            if (!PlayerCharacterRules.TryReadPercentEdit(box.Text, prefilledPercent, out percent))
            {
                AdminFieldError.Show(box, AdminText.InvalidNumberField);
                return false;
            }
            // A parsed value that breaks the field's range is shown on the box, and percent is
            // reset to null so no caller uses a rejected value.
            if (percent is double candidate &&
                PlayerCharacterRules.CheckVitalPercent(field, candidate) is { } problem)
            {
                AdminFieldError.Show(box, VitalProblemText(problem));
                percent = null;
                return false;
            }
            return true;
        }

        // --- growth workflow helpers ---
        private static Task DelayAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);

        private void RerenderIfShowing(string steamId)
        {
            // The tab is redrawn only while the window is open and the same player is both loaded
            // and selected on the Players tab, so a late result never redraws someone else's page.
            if (!_closed.IsCancellationRequested && _bundleSteamId == steamId && Selected == steamId
                && _tab == "Players") RenderTab();
        }

        private async Task ReadbackAfterCharacterWriteAsync(string steamId, bool wait)
        {
            if (wait)
            {
                // Closing the window during the pause ends the readback quietly.
                try { await Task.Delay(TimeSpan.FromSeconds(2), _closed.Token); }
                catch (OperationCanceledException) { return; }
            }
            // The reload is skipped if the window closed or the selection moved to another player
            // while the write ran.
            if (_closed.IsCancellationRequested || _bundleSteamId != steamId || Selected != steamId) return;
            // The cached page marker and the host's page state for this player are cleared before
            // LoadPlayerBundle, so it fetches fresh data instead of reusing what was shown.
            _playerPageFor = null;
            AdminSessionHost?.InvalidatePageState("players/" + steamId);
            _bundleFresh = true;
            await RunAuto(LoadPlayerBundle);
        }

        private void AppendStaminaSection(string steamId, PlayerAdminPageState? page)
        {
            var card = new StackPanel();
            CurrentTarget.Children.Add(card);
            _cardTargets.Push(card);
            Caption(AdminText.Stamina, 0);
            var staminaState = page?.Stamina;
            // The current box holds a percent computed from stamina and max stamina, while the max
            // box holds the raw maximum.
            var curBox = AdminNumber.Numeric(InputBox(
                PlayerCharacterRules.StaminaPercentPrefill(staminaState?.Stamina, staminaState?.MaxStamina), 96));
            var maxBox = AdminNumber.Numeric(InputBox(SupplyPrefill(staminaState?.MaxStamina), 96));
            // The labels switch to their new-value text when no current value or maximum is known.
            FieldRow(PercentField(curBox.Text.Length == 0 ? AdminText.StaminaNew : AdminText.StaminaCurrent,
                    curBox, AdminText.StaminaPercentHint),
                Field(!(staminaState?.MaxStamina).HasValue ? AdminText.StaminaMaxNew : AdminText.StaminaMax,
                    maxBox));
            // Without stamina page state the fields start empty and a hint explains it; Apply is
            // still offered.
            if (staminaState is null) Hint(AdminText.StaminaUnavailable);
            CurrentTarget.Children.Add(ApplyButton(AdminText.ApplyStamina, async () =>
            {
                // Both boxes are read with a single & so both show errors: current is a percent
                // from 0 to 100, max a raw value up to 1,000,000.
                if (!(AdminNumber.TryRead(curBox, 0, 100, false, out var cur) &
                      AdminNumber.TryRead(maxBox, 0, 1_000_000, false, out var max))) return;
                // StaminaFromPercent turns the entered percent into a raw value using the entered
                // max and the known stamina state.
                var raw = PlayerCharacterRules.StaminaFromPercent(
                    cur, max, staminaState?.Stamina, staminaState?.MaxStamina);
                // Stamina writes check their own capability and do not claim the in-flight set
                // used by growth and vitals.
                if (!Guard(AdminCapability.SetStamina)) return;
                var result = await AdminSessionHost.SetStaminaAsync(steamId, raw, max, "", ct: _closed.Token);
                await ReportWriteResultAsync(result, steamId, AdminText.StaminaApplied);
            }, "AdminPrimaryButtonStyle"));
            _cardTargets.Pop();
        }

        private void AppendNutritionSection(string steamId, PlayerAdminPageState? page)
        {
            var card = new StackPanel();
            CurrentTarget.Children.Add(card);
            _cardTargets.Push(card);
            Caption(AdminText.Nutrition, 0);
            // With no nutrition state the boxes start empty, and the hint says the values are
            // unavailable.
            var known = page?.Nutrition;
            var carbBox = AdminNumber.Numeric(InputBox(SupplyPrefill(known?.Carb), 96));
            var proteinBox = AdminNumber.Numeric(InputBox(SupplyPrefill(known?.Protein), 96));
            var lipidBox = AdminNumber.Numeric(InputBox(SupplyPrefill(known?.Lipid), 96));
            FieldRow(Field(AdminText.Carbs, carbBox), Field(AdminText.Protein, proteinBox),
                Field(AdminText.Lipids, lipidBox));
            Hint(known is null ? AdminText.NutritionUnavailable : AdminText.NutritionOnlyChanged);
            var applyNutrition = ApplyButton(AdminText.ApplyNutrition,
                () => ApplyNutritionCoreAsync(steamId, carbBox, proteinBox, lipidBox, known), "AdminPrimaryButtonStyle");
            // BindNutritionApply is given the button, the known state and the three boxes; the
            // button itself starts disabled just below.
            BindNutritionApply(applyNutrition, known, carbBox, proteinBox, lipidBox);
            CurrentTarget.Children.Add(applyNutrition);
            applyNutrition.IsEnabled = false;
            _cardTargets.Pop();
        }
    }
}
