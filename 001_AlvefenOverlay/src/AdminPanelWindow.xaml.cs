using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow : Window
    {
        #region Extras

        private async Task SaveExtrasRuleAsync(AdminExtrasOfferDto o, AdminSearchableSelect species, AdminSelect availability,
            TextBox uses, TextBox window, TextBox cooldown, AdminSelect? priceModeSelect, TextBox? priceValueBox)
        {
            if (species.SelectedValueKey == null)
            {
                ToastWindow.ShowMessage(this, ExtrasTexts.ChooseSpecies, true);
                return;
            }
            if (!TryOptionalInt(uses.Text, out var fixedUses) || !TryOptionalInt(window.Text, out var fixedWindow) || !TryOptionalInt(cooldown.Text, out var fixedCooldown))
            {
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_Extras_WholeNumbers"), true);
                return;
            }
            ExtrasPriceMode? priceMode = null;
            int? priceValue = null;
            if (priceModeSelect is not null && priceValueBox is not null)
            {
                priceMode = Enum.Parse<ExtrasPriceMode>(priceModeSelect.SelectedValueKey ?? "Inherit");
                var (msg, ok) = ExtrasPriceBreakdown(o.Price, priceMode.Value, priceValueBox.Text);
                if (!ok)
                {
                    ToastWindow.ShowMessage(this, msg, true);
                    return;
                }
                TryOptionalInt(priceValueBox.Text, out priceValue);
                if (priceMode == ExtrasPriceMode.Inherit) priceValue = null;
            }
            var rule = new ExtrasSpeciesRuleDto(
                species.SelectedValueKey!,
                Enum.Parse<SpeciesAvailability>(availability.SelectedValueKey ?? "Inherit"),
                fixedUses, fixedWindow, fixedCooldown * 60,
                priceMode, priceValue);
            _extrasRuleDraft = null;
            await ExtrasWriteAsync(() => _api.SaveExtrasRuleAsync(o.Kind, o.OfferId, rule, _closed.Token), Loc.F("AdminUi_Extras_RuleSaved", species.SelectedValueKey!));
        }

        private void OnPriceUiChanged()
        {
            var mode = Enum.Parse<ExtrasPriceMode>(modeSelect.SelectedValueKey ?? "Inherit");
            priceField.Visibility = mode == ExtrasPriceMode.Inherit ? Visibility.Collapsed : Visibility.Visible;
            if (priceField is StackPanel stack && stack.Children.Count > 0 && stack.Children[0] is TextBlock label)
                label.Text = mode == ExtrasPriceMode.FixedTotal ? ExtrasTexts.PriceValueFixed : ExtrasTexts.PriceValueSurcharge;
            var (text, ok) = ExtrasPriceBreakdown(o.Price, mode, valueBox.Text);
            breakdown.Text = text;
            breakdown.SetResourceReference(TextBlock.ForegroundProperty, ok ? "AdminBodyTextBrush" : "AdminWarningBrush");
        }

        private async void OnExtrasBulkClick(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDialogWindow.Ask(this, text + "?", question, text, AdminText.Cancel))
                return;
            await ExtrasWriteAsync(() => _api.ExtrasBulkAsync(o.Kind, o.OfferId, action, _closed.Token), Loc.T("AdminUi_Extras_Saved"));
        }
        #endregion

        #region Garage

        private void RenderElderSegments()
        {
            elderHost.Content = Segments(AdminText.ElderTypes.Select(t => (t.Item1, t.Item2)), elderType, v =>
            {
                elderType = v;
                AdminFieldError.Show(elderHost, null);
                RenderElderSegments();
            }, false);
        }

        private async Task OnGarageMutationsSave()
        {
            var eHost = elderHost!;
            if (!editor.TryGetGroups(out var groups, out var invalid))
            {
                ToastWindow.ShowMessage(this, invalid ?? AdminText.InvalidValue, true);
                return;
            }
            string? pickedElder;
            if (elderType is not null)
            {
                pickedElder = elderType;
            }
            else
            {
                AdminFieldError.Show(eHost, GarageTexts.ElderRequired);
                ToastWindow.ShowMessage(this, GarageTexts.ElderRequired, true);
                return;
            }
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            if (!Guard(AdminCapability.EditGarageDinoMutations))
                return;
            var result = await AdminSessionHost.EditGarageDinoMutationsAsync(steamId, dino.Id, groups.Active, groups.Parent, groups.ElderA, groups.ElderB, pickedElder, _closed.Token);
            await AfterGarageWriteAsync(steamId, result, after =>
            {
                var fresh = after.Dinos.FirstOrDefault(d => d.Id == dino.Id);
                return fresh != null && AdminEditRules.GarageMutationsApplied(fresh, groups, pickedElder);
            }, null);
        }

        private Task RerenderGarageAsync()
        {
            RenderTab();
            return Task.CompletedTask;
        }

        private Task OnGarageValuesSave()
        {
            var growthBox = growth!;
            var healthBox = health!;
            var hungerBox = hunger!;
            var thirstBox = thirst!;
            var steam = steamId; var entry = dino;
            return SaveGarageValuesAsync(steam, entry, growthBox.Text, healthBox.Text, hungerBox.Text, thirstBox.Text);
        }

        private Task OnGarageDinoDeleteClick()
        {
            return DeleteGarageDinoAsync(steamId, dino, reason.Text);
        }
        #endregion

        #region Team und Leitung

        private async Task OnIngameAdminAddClick()
        {
            if (_ingameAdminManualBusy) return;
            var id = IngameAdminManualRules.NormalizeSteamId(steam.Text);
            if (id is null)
            {
                AdminFieldError.Show(steam, IngameAdminManualTexts.SteamIdInvalid);
                return;
            }
            AdminFieldError.Show(steam, null);
            var label = IngameAdminManualRules.NormalizeName(name.Text);
            if (!ConfirmDialogWindow.Ask(this, IngameAdminManualTexts.AddTitle, IngameAdminManualTexts.AddText(label ?? IngameAdminManualTexts.NoName, id), IngameAdminManualTexts.Add, AdminText.Cancel)) return;
            await ChangeIngameAdminManualAsync(() => _api.AddIngameAdminManualAsync(id, label, _closed.Token), IngameAdminManualTexts.Added);
        }

        private async void OnIngameAdminRemoveClick(object sender, RoutedEventArgs e)
        {
            if (_ingameAdminManualBusy) return;
            if (!ConfirmDialogWindow.Ask(this, IngameAdminManualTexts.RemoveTitle, IngameAdminManualTexts.RemoveText(IngameAdminManualTexts.NameOf(entry), entry.SteamId64), IngameAdminManualTexts.Remove, AdminText.Cancel)) return;
            await ChangeIngameAdminManualAsync(() => _api.RemoveIngameAdminManualAsync(entry.SteamId64, _closed.Token), IngameAdminManualTexts.Removed);
        }

        private async void OnStaffPageToggleClick(object sender, RoutedEventArgs e)
        {
            await ChangeIngameAdminAsync(member, enable);
        }

        private void OnIngameAdminPickSelected(object? sender, EventArgs e)
        {
            var option = pick.SelectedOption;
            if (option is null) return;
            steam.Text = option.Value;
            name.Text = IngameAdminManualRules.NameOfPlayer(_data, option.Value) ?? "";
            AdminFieldError.Show(steam, null);
        }
        #endregion
    }
}
