using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Contracts;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow : Window
    {
        // Fill a content slot from the service read, discarding a result that was
        // superseded or that arrived after the window was closed.
        private async Task FillVoiceGroupsCardAsync(Alvefen.Overlay.Services.AldaDexAdmin.LatestRequestGate.RequestTicket ticket, StackPanel slot)
        {
            var result = await _api.GetAdminVoiceGroupsAsync(_closed.Token);
            if (!ticket.IsCurrent || _closed.IsCancellationRequested) return;
            Fill(slot, () => RenderVoiceGroupsCard(slot, result, ticket));
        }

        // Voice & group caps.
        private void RenderVoiceGroupsCard(StackPanel slot, Alvefen.Overlay.Services.ApiResult<OverlayAdminGroupSettingsDto> result, Alvefen.Overlay.Services.AldaDexAdmin.LatestRequestGate.RequestTicket ticket)
        {
            if (AdminVoiceSettingsForm.IsFeatureUnavailable(result.Error?.Code)) return;
            BeginCard();
            SectionHeader(Loc.T("AdminUi_VoiceGroups_Title"), Loc.T("AdminUi_VoiceGroups_TitleHint"), null, null);
            if (result.Error != null || result.Value == null)
            {
                InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded), (AdminText.Retry, () => RenderVoiceGroupsCard(slot, ticket)));
                EndCard();
                return;
            }

            var s = result.Value.Settings;
            bool editable = result.Value.CanManage;
            var max = AdminNumber.Numeric(InputBox(s.MaxMembers?.ToString(CultureInfo.InvariantCulture) ?? "", 120));
            max.IsEnabled = editable;
            FieldRow(Field(Loc.T("AdminUi_VoiceGroups_MaxMembers"), max, Loc.F("AdminUi_VoiceGroups_MaxMembersHelp", s.PlatformMaxMembers, s.MinMembers, s.PlatformMaxMembers)));
            CheckBox Toggle(string label, bool value)
            {
                var box = new CheckBox { Style = Res("NxSwitchStyle"), IsChecked = value, IsEnabled = editable, Content = label, Margin = new Thickness(0, 0, 0, 8) };
                CurrentTarget.Children.Add(box);
                return box;
            }
            var invites = Toggle(Loc.T("AdminUi_VoiceGroups_Invites"), s.InvitesEnabled);
            var groupVoice = Toggle(Loc.T("AdminUi_VoiceGroups_GroupVoice"), s.GroupVoiceEnabled);
            var sameSpecies = Toggle(Loc.T("AdminUi_VoiceGroups_SameSpecies"), s.SameSpeciesVoiceOnly);
            if (!s.VoiceLicensed)
            {
                groupVoice.IsEnabled = false;
                sameSpecies.IsEnabled = false;
                Hint(Loc.T("AdminUi_VoiceGroups_NoVoice"));
            }
            if (s.ChangedAt != null) Hint(Loc.F("AdminUi_Voice_ChangedAt", RelativeTime(s.ChangedAt.Value.ToString("O"))));
            if (!editable)
            {
                Hint(Loc.T("AdminUi_Voice_ReadOnly"));
                EndCard();
                return;
            }
            CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
            {
                var built = AdminVoiceSettingsForm.BuildGroups(max.Text, invites.IsChecked == true, groupVoice.IsChecked == true, sameSpecies.IsChecked == true, s);
                if (built.Error == AdminVoiceFormError.GroupSize)
                {
                    AdminFieldError.Show(max, Loc.F("AdminUi_VoiceGroups_MaxMembersInvalid", s.MinMembers, s.PlatformMaxMembers));
                    return;
                }
                var applied = await _api.SetAdminVoiceGroupsAsync(built.Request!, _closed.Token);
                if (applied.Error != null) { ToastWindow.ShowMessage(this, AdminText.ApiError(applied.Error, AdminText.NotLoaded), error: true); return; }
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_VoiceGroups_Saved"), error: false);
                // Re-gate the re-render too, so a card that was superseded meanwhile
                // cannot repaint itself from a stale ticket.
                if (ticket.IsCurrent) RenderVoiceGroupsCard(slot, ticket);
            }, primary: true));
            EndCard();
        }

        private bool _weatherDraftLoop;
        private bool _weatherDraftEnabled;
        private void RenderWeatherSteps(Alvefen.Overlay.Services.AldaDexAdmin.WeatherPageState state, bool canConfig)
        {
            if (_weatherDraftSteps == null) { _weatherDraftSteps = (state.Workflow?.Steps ?? new List<Alvefen.Overlay.Services.AldaDexAdmin.WeatherStep>()).Select(st => st with { }).ToList(); _weatherDraftLoop = state.Workflow?.Loop == true; _weatherDraftEnabled = state.Workflow?.Enabled == true; }
            bool switching = PreviousSection == _tab && _tab == "Weather";
            ReadoutRow("AdminUi_Weather_CurrentPreset", switching ? new[] { Loc.F("AdminUi_Weather_SwitchingTo", AdminText.WeatherPresetLabel(state.CurrentPreset)), AdminText.WeatherPresetPending } : AdminText.WeatherPresetState(state.CurrentPreset, state.JumpPending), false);
            ReadoutRow("AdminUi_Weather_Workflow", switching ? new[] { WeatherTexts.SwitchingTab } : new[] { state.Workflow == null ? AdminText.WeatherWorkflowEmpty : Loc.F(_weatherDraftEnabled ? "AdminUi_Weather_WorkflowStatus" : "AdminUi_Weather_WorkflowStatusOff", _weatherDraftSteps.Count) }, false);
            if (switching) return;
            if (!switching && state.Workflow == null)
            {
                CurrentTarget.Children.Add(StyledButton(WeatherTexts.EditWorkflow, "AdminPrimaryButtonStyle", () => { _weatherDraftSteps = new List<Alvefen.Overlay.Services.AldaDexAdmin.WeatherStep>(); RenderWeatherSteps(state, canConfig); }, primary: true));
                return;
            }
            if (!switching && _weatherDraftEnabled && _weatherDraftSteps.Count == 0) Hint(AdminText.WeatherStepsEmpty);
            if (!switching && !_weatherDraftEnabled) Hint(Loc.F("AdminUi_Weather_WorkflowDisabledHint", _weatherDraftSteps.Count));
            var headerRow = Grid();
            headerRow.Margin = new Thickness(0, 6, 0, 4);
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = Title(WeatherTexts.Steps); title.Margin = new Thickness(0, 0, 0, 0); Place(headerRow, title, 0, 0);
            if (canConfig)
            {
                var addStep = StyledButton(WeatherTexts.AddStep, "AdminGhostButtonStyle", () => { _weatherDraftSteps.Add(new WeatherStep("clear", 60, 120, 50)); RenderWeatherSteps(state, canConfig); });
                addStep.Height = 24;
                Place(headerRow, addStep, 0, 1);
            }
            CurrentTarget.Children.Add(headerRow);

            for (int i = 0; i < _weatherDraftSteps.Count; i++)
            {
                int index = i;
                var step = _weatherDraftSteps[i];
                void Replace(WeatherStep updated, bool rerender = false) { _weatherDraftSteps[index] = updated; if (rerender) RenderWeatherSteps(state, canConfig); }
                // Move/delete are icon-only, so each carries a tooltip.
                Button IconButton(string glyphText, string tip, bool enabled, Action action)
                {
                    var button = new Button { Content = glyphText, ToolTip = tip, Style = Res("AdminGhostButtonStyle"), Height = 26, MinWidth = 30, IsEnabled = enabled && !_weatherSaving, Margin = new Thickness(0, 0, 4, 0) };
                    button.Click += (_, _) => { action(); RenderWeatherSteps(state, canConfig); };
                    return button;
                }
                var row = Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Margin = new Thickness(0, 2, 0, 2);

                var preset = AdminSelect.Create(state.Presets, step.Preset, AdminText.WeatherPresetLabel);
                var hold = InputBox((step.HoldSec / 60).ToString(CultureInfo.InvariantCulture));
                hold.Width = 66;
                hold.ToolTip = WeatherTexts.HoldMinutes;
                var transition = InputBox(step.TransitionSec.ToString(CultureInfo.InvariantCulture));
                transition.Width = 78;
                transition.ToolTip = WeatherTexts.TransitionSeconds;
                var chance = InputBox(step.Chance.ToString(CultureInfo.InvariantCulture));
                chance.Width = 62;
                chance.ToolTip = WeatherTexts.ChancePercent;

                preset.SelectionChanged += (_, _) => { if (preset.SelectedValueKey is string v && v != _weatherDraftSteps[index].Preset) Replace(_weatherDraftSteps[index] with { Preset = v }, true); };
                hold.LostFocus += (_, _) => Replace(_weatherDraftSteps[index] with { HoldSec = 60 * AdminPanelWindow.ParseInt(hold.Text) }, true);
                transition.LostFocus += (_, _) => Replace(_weatherDraftSteps[index] with { TransitionSec = AdminPanelWindow.ParseInt(transition.Text) }, true);
                chance.LostFocus += (_, _) => Replace(_weatherDraftSteps[index] with { Chance = AdminPanelWindow.ParseInt(chance.Text) }, true);
                Place(row, preset, 0, 0);
                var stepButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                stepButtons.Children.Add(IconButton(WeatherTexts.MoveUp, WeatherTexts.MoveUpTip, index > 0, () => { var tmp = _weatherDraftSteps[index - 1]; _weatherDraftSteps[index - 1] = _weatherDraftSteps[index]; _weatherDraftSteps[index] = tmp; }));
                stepButtons.Children.Add(IconButton(WeatherTexts.MoveDown, WeatherTexts.MoveDownTip, index < _weatherDraftSteps.Count - 1, () => { var tmp = _weatherDraftSteps[index + 1]; _weatherDraftSteps[index + 1] = _weatherDraftSteps[index]; _weatherDraftSteps[index] = tmp; }));
                stepButtons.Children.Add(IconButton(WeatherTexts.Delete, WeatherTexts.Delete, true, () => _weatherDraftSteps.RemoveAt(index)));
                Place(row, stepButtons, 0, 1);
                CurrentTarget.Children.Add(row);
                var numbers = Grid();
                numbers.Opacity = canConfig ? 1 : 0.72;
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                numbers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                numbers.Margin = new Thickness(0, 0, 0, 10);
                void AddNumeric(int col, TextBox box, string label)
                {
                    Place(numbers, StackedField(label, box), 0, col);
                }
                AddNumeric(1, hold, WeatherTexts.HoldMinutes);
                AddNumeric(2, transition, WeatherTexts.TransitionSeconds);
                AddNumeric(3, chance, WeatherTexts.ChancePercent);
                CurrentTarget.Children.Add(numbers);
            }
            var workflowFooter = new StackPanel();
            {
                var enabled = Switch(WeatherTexts.Enabled, _weatherDraftEnabled, v => { _weatherDraftEnabled = v; RenderWeatherSteps(state, canConfig); });
                enabled.IsEnabled = canConfig && !_weatherSaving;
                var loop = Switch(WeatherTexts.Loop, _weatherDraftLoop, v => { _weatherDraftLoop = v; RenderWeatherSteps(state, canConfig); });
                loop.IsEnabled = canConfig && !_weatherSaving;
                workflowFooter.Children.Add(enabled);
                bool loopForced = _weatherDraftEnabled && _weatherDraftSteps.Count > 1 && !(_liveLoop == true && !_weatherDraftLoop);
                if (canConfig) workflowFooter.Children.Add(SwitchHint(loopForced ? Loc.T("AdminUi_Weather_LoopRequired") : Loc.T("AdminUi_Weather_LoopHelp"), loop));
            }
            var save = StyledButton(WeatherTexts.WorkflowSave, "AdminPrimaryButtonStyle", () => _ = AdminPanelWindow.Run(this, () => AdminSessionHost.SaveWeatherWorkflowAsync(Enabled: _weatherDraftEnabled, Steps: _weatherDraftSteps, Loop: _weatherDraftEnabled && _weatherDraftSteps.Count > 1 && !(_liveLoop == true && !_weatherDraftLoop), CancellationToken: _closed.Token), result =>
            {
                if (result.Success) { bool removed = _weatherDraftSteps != null && _weatherDraftSteps.Count == 0; _weatherDraftSteps = null; _weatherDraftEnabled = false; _weatherDraftLoop = false; ToastWindow.ShowMessage(this, removed ? WeatherTexts.Removed : WeatherTexts.Saved, error: false); ShowSection("Weather", force: true); }
                else ToastWindow.ShowMessage(this, Loc.F("AdminUi_Error_Action", DescribeAdminWriteError(result.ErrorCode)), error: true);
            }, reentrancyKey: "weather-save"), primary: true);
            save.IsEnabled = canConfig && !_weatherSaving;
            save.Margin = new Thickness(0, 0, 0, 6);
            workflowFooter.Children.Add(save);
            if (canConfig) { if (_liveLoop == _weatherDraftLoop) Hint(_liveLoop == true ? WeatherTexts.LoopOn : WeatherTexts.LoopOff); else Hint(WeatherTexts.LoopPending); }
            CurrentTarget.Children.Add(workflowFooter);
        }
        private async Task JumpToWeatherAsync(Alvefen.Overlay.Services.AldaDexAdmin.WeatherPageState state, AdminSelect preset, TextBox transitionBox)
        {
            if (preset.SelectedValueKey is not { } key || !state.Presets.Contains(key)) { AdminFieldError.Show(preset, AdminText.ChooseOption); return; }
            if (!AdminNumber.TryRead(transitionBox, 0, 3600, positiveOnly: true, out var transition)) return;
            if (!ConfirmDialogWindow.Ask(this, WeatherTexts.NowConfirmTitle, string.Format(WeatherTexts.NowConfirmText, AdminText.WeatherPresetLabel(key), (int)transition), WeatherTexts.NowButton, AdminText.Cancel)) return;
            if (!Guard(AdminCapability.JumpToWeather)) return;
            var result = await AdminSessionHost.JumpToWeatherAsync(key, (int)transition, _closed.Token);
            // On success the toast says the weather is switching; a rejected jump says why.
            ToastWindow.ShowMessage(this, result.Success ? Loc.F("AdminUi_Weather_SwitchingTo", AdminText.WeatherPresetLabel(key)) : DescribeAdminWriteError(result.ErrorCode), error: !result.Success);
        }
        // The brightness value can only be edited while the fixed mode is switched on.
        private void BindNightBrightnessValueBox(CheckBox fixedSwitch, TextBox valueBox)
        {
            void UpdateValueBox() => valueBox.IsEnabled = fixedSwitch.IsChecked == true;
            fixedSwitch.Checked += (_, _) => UpdateValueBox();
            fixedSwitch.Unchecked += (_, _) => UpdateValueBox();
        }
        private async Task SaveNightBrightnessAsync(Alvefen.Overlay.Services.AldaDexAdmin.WeatherPageState state, CheckBox fixedSwitch, TextBox valueBox)
        {
            bool fixedMode = fixedSwitch.IsChecked == true;
            double value = state.NightBrightnessValue;
            if (fixedMode && !AdminNumber.TryRead(valueBox, 0, 5, positiveOnly: false, out value)) return;
            if (!AdminEditRules.IsValidNightBrightness(value)) { AdminFieldError.Show(valueBox, AdminText.InvalidValue); return; }
            if (!Guard(AdminCapability.SetNightBrightness)) return;
            var result = await AdminSessionHost.SetNightBrightnessAsync(fixedMode, value, _closed.Token);
            if (!result.Success) { ToastWindow.ShowMessage(this, DescribeAdminWriteError(result.ErrorCode), error: true); return; }
            var (readback, error) = await AdminSessionHost.ReadWeatherPageStateAsync(_closed.Token);
            bool confirmed = readback != null && readback.NightBrightnessEnabled == fixedMode && (!fixedMode || Math.Abs(readback.NightBrightnessValue - value) < 0.001);
            ToastWindow.ShowMessage(this, confirmed ? WeatherTexts.BrightnessSaved : WeatherTexts.NotApplied, error: !confirmed);
            if (_tab == "Server") ShowServerSection(force: false);
        }
        private bool? _liveLoop;

        // The nutrition Apply button is only enabled while a value differs from the known state.
        private void BindNutritionApply(Button applyNutrition, Alvefen.Overlay.Services.AldaDexAdmin.NutritionState? known, TextBox carbBox, TextBox proteinBox, TextBox lipidBox)
        {
            void UpdateApply() => applyNutrition.IsEnabled = AdminPanelWindow.NutritionHasEdits(new (string, double?)[] { (carbBox.Text, known?.Carb), (proteinBox.Text, known?.Protein), (lipidBox.Text, known?.Lipid) });
            carbBox.TextChanged += (_, _) => UpdateApply();
            proteinBox.TextChanged += (_, _) => UpdateApply();
            lipidBox.TextChanged += (_, _) => UpdateApply();
        }
    }
}
