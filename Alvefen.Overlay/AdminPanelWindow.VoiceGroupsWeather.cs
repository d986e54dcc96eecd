/*
 * Builds the admin panel's voice and group settings card, and handles weather jumps, night
 * brightness saves and the enabled state of related inputs. FillVoiceGroupsCardAsync awaits the
 * service read and then hands the result to RenderVoiceGroupsCard, but only while its request
 * ticket is still current and the window is open. The renderer draws between BeginCard and EndCard
 * into the current target, and its Apply button writes the settings and re-renders. The weather
 * and brightness handlers validate input, check the capability, call AdminSessionHost and report
 * the outcome in a toast.
 */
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
            // The window's closed token is passed so the read can be cancelled once the window
            // shuts.
            var result = await _api.GetAdminVoiceGroupsAsync(_closed.Token);
            if (!ticket.IsCurrent || _closed.IsCancellationRequested) return;
            Fill(slot, () => RenderVoiceGroupsCard(slot, result, ticket));
        }

        // Voice & group caps.
        private void RenderVoiceGroupsCard(StackPanel slot, Alvefen.Overlay.Services.ApiResult<OverlayAdminGroupSettingsDto> result, Alvefen.Overlay.Services.AldaDexAdmin.LatestRequestGate.RequestTicket ticket)
        {
            // When the feature is reported unavailable, the card is left out entirely rather than
            // showing an error.
            if (AdminVoiceSettingsForm.IsFeatureUnavailable(result.Error?.Code)) return;
            BeginCard();
            SectionHeader(Loc.T("AdminUi_VoiceGroups_Title"), Loc.T("AdminUi_VoiceGroups_TitleHint"), null, null);
            if (result.Error != null || result.Value == null)
            {
                // The retry action re-renders with the same ticket, so a retry started after the
                // card was superseded is still judged against that ticket.
                InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded), (AdminText.Retry, () => RenderVoiceGroupsCard(slot, ticket)));
                EndCard();
                return;
            }

            var s = result.Value.Settings;
            bool editable = result.Value.CanManage;
            // A missing cap leaves the box empty; invariant culture keeps the digits free of
            // locale formatting.
            var max = AdminNumber.Numeric(InputBox(s.MaxMembers?.ToString(CultureInfo.InvariantCulture) ?? "", 120));
            max.IsEnabled = editable;
            FieldRow(Field(Loc.T("AdminUi_VoiceGroups_MaxMembers"), max, Loc.F("AdminUi_VoiceGroups_MaxMembersHelp", s.PlatformMaxMembers, s.MinMembers, s.PlatformMaxMembers)));
            // Each switch is appended to CurrentTarget as soon as it is created, so the call order
            // below sets the order of the switches in the card.
            CheckBox Toggle(string label, bool value)
            {
                var box = new CheckBox { Style = Res("NxSwitchStyle"), IsChecked = value, IsEnabled = editable, Content = label, Margin = new Thickness(0, 0, 0, 8) };
                CurrentTarget.Children.Add(box);
                return box;
            }
            var invites = Toggle(Loc.T("AdminUi_VoiceGroups_Invites"), s.InvitesEnabled);
            var groupVoice = Toggle(Loc.T("AdminUi_VoiceGroups_GroupVoice"), s.GroupVoiceEnabled);
            var sameSpecies = Toggle(Loc.T("AdminUi_VoiceGroups_SameSpecies"), s.SameSpeciesVoiceOnly);
            // Without a voice licence, both voice switches are locked even for a manager; the
            // invites switch keeps its editable state.
            if (!s.VoiceLicensed)
            {
                groupVoice.IsEnabled = false;
                sameSpecies.IsEnabled = false;
                Hint(Loc.T("AdminUi_VoiceGroups_NoVoice"));
            }
            // The timestamp is passed to RelativeTime as a round-trip "O" string.
            if (s.ChangedAt != null) Hint(Loc.F("AdminUi_Voice_ChangedAt", RelativeTime(s.ChangedAt.Value.ToString("O"))));
            // A read-only card gets no Apply button; the switches above are already disabled.
            if (!editable)
            {
                Hint(Loc.T("AdminUi_Voice_ReadOnly"));
                EndCard();
                return;
            }
            CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
            {
                // An unset checkbox (null) counts as off, and the loaded settings are passed along
                // with the form values.
                var built = AdminVoiceSettingsForm.BuildGroups(max.Text, invites.IsChecked == true, groupVoice.IsChecked == true, sameSpecies.IsChecked == true, s);
                // Only a group-size error is handled here; the Request is dereferenced below on
                // the assumption that any other result carries one.
                if (built.Error == AdminVoiceFormError.GroupSize)
                {
                    AdminFieldError.Show(max, Loc.F("AdminUi_VoiceGroups_MaxMembersInvalid", s.MinMembers, s.PlatformMaxMembers));
                    return;
                }
                var applied = await _api.SetAdminVoiceGroupsAsync(built.Request!, _closed.Token);
                // A failed write leaves the card as it is, with the user's edits still in place.
                if (applied.Error != null) { ToastWindow.ShowMessage(this, AdminText.ApiError(applied.Error, AdminText.NotLoaded), error: true); return; }
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_VoiceGroups_Saved"), error: false);
                // Re-gate the re-render too, so a card that was superseded meanwhile
                // cannot repaint itself from a stale ticket.
                if (ticket.IsCurrent) RenderVoiceGroupsCard(slot, ticket);
            }));
            EndCard();
        }

        private async Task JumpToWeatherAsync(Alvefen.Overlay.Services.AldaDexAdmin.WeatherPageState state, AdminSelect preset, TextBox transitionBox)
        {
            // The selected key must be one of the presets in the loaded state; otherwise the
            // picker is flagged.
            if (preset.SelectedValueKey is not { } key || !state.Presets.Contains(key)) { AdminFieldError.Show(preset, AdminText.ChooseOption); return; }
            // Transition must be a whole number from 0 to 3600.
            if (!AdminNumber.TryRead(transitionBox, 0, 3600, integer: true, out var transition)) return;
            // The user confirms before the capability guard runs, so a cancelled dialog never
            // reaches the guard.
            if (!ConfirmDialogWindow.Ask(this, WeatherTexts.NowConfirmTitle, string.Format(WeatherTexts.NowConfirmText, AdminText.WeatherPresetLabel(key), (int)transition), WeatherTexts.NowButton, AdminText.Cancel)) return;
            if (!Guard(AdminCapability.JumpToWeather)) return;
            var result = await AdminSessionHost.JumpToWeatherAsync(key, (int)transition, _closed.Token);
            // On success the toast says the weather is switching; a rejected jump says why.
            ToastWindow.ShowMessage(this, result.Success ? Loc.F("AdminUi_Weather_SwitchingTo", AdminText.WeatherPresetLabel(key)) : DescribeAdminWriteError(result.ErrorCode), error: !result.Success);
        }
        // The brightness value can only be edited while the fixed mode is switched on.
        private void BindNightBrightnessValueBox(CheckBox fixedSwitch, TextBox valueBox)
        {
            // This runs only when the switch toggles, so the caller must set the box's starting
            // enabled state.
            void UpdateValueBox() => valueBox.IsEnabled = fixedSwitch.IsChecked == true;
            fixedSwitch.Checked += (_, _) => UpdateValueBox();
            fixedSwitch.Unchecked += (_, _) => UpdateValueBox();
        }
        private async Task SaveNightBrightnessAsync(Alvefen.Overlay.Services.AldaDexAdmin.WeatherPageState state, CheckBox fixedSwitch, TextBox valueBox)
        {
            bool fixedMode = fixedSwitch.IsChecked == true;
            // When fixed mode is off, the box is not read and the currently known value is sent
            // back unchanged.
            double value = state.NightBrightnessValue;
            if (fixedMode && !AdminNumber.TryRead(valueBox, 0, 5, integer: false, out value)) return;
            if (!AdminEditRules.IsValidNightBrightness(value)) { AdminFieldError.Show(valueBox, AdminText.InvalidValue); return; }
            if (!Guard(AdminCapability.SetNightBrightness)) return;
            var result = await AdminSessionHost.SetNightBrightnessAsync(fixedMode, value, _closed.Token);
            if (!result.Success) { ToastWindow.ShowMessage(this, DescribeAdminWriteError(result.ErrorCode), error: true); return; }
            var (readback, error) = await AdminSessionHost.ReadWeatherPageStateAsync(_closed.Token);
            // A read-back confirms the save: for example, sending 1.25 and reading back 1.2505
            // differs by 0.0005, which is under 0.001, so the save counts as applied. When fixed
            // mode is off, only the enabled flag is compared.
            bool confirmed = readback != null && readback.NightBrightnessEnabled == fixedMode && (!fixedMode || Math.Abs(readback.NightBrightnessValue - value) < 0.001);
            ToastWindow.ShowMessage(this, confirmed ? WeatherTexts.BrightnessSaved : WeatherTexts.NotApplied, error: !confirmed);
            // The server section is refreshed only when the Server tab is showing.
            if (_tab == "Server") ShowServerSection(forceRefresh: false);
        }
        private bool? _liveLoop;

        // The nutrition Apply button is only enabled while a value differs from the known state.
        private void BindNutritionApply(Button applyNutrition, Alvefen.Overlay.Services.AldaDexAdmin.NutritionState? known, TextBox carbBox, TextBox proteinBox, TextBox lipidBox)
        {
            // Each box's text is paired with its known value, or null when no state is known. The
            // enabled flag is recomputed on every text change but is not set here at bind time.
            void UpdateApply() => applyNutrition.IsEnabled = AdminPanelWindow.NutritionHasEdits(new (string, double?)[] { (carbBox.Text, known?.Carb), (proteinBox.Text, known?.Protein), (lipidBox.Text, known?.Lipid) });
            carbBox.TextChanged += (_, _) => UpdateApply();
            proteinBox.TextChanged += (_, _) => UpdateApply();
            lipidBox.TextChanged += (_, _) => UpdateApply();
        }
    }
}
