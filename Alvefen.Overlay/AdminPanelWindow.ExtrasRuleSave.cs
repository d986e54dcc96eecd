/*
 * Validates the admin form for one species rule on an extras offer, builds an ExtrasSpeciesRuleDto
 * from it and hands the save call to ExtrasWriteAsync with a success message. The first invalid
 * input shows an error toast and stops the save. A garage helper rebuilds the current tab
 * synchronously.
 */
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
            // The || short-circuits, so the first box that fails parsing ends the check and later
            // boxes are not read.
            if (!TryOptionalInt(uses.Text, out var fixedUses) || !TryOptionalInt(window.Text, out var fixedWindow) || !TryOptionalInt(cooldown.Text, out var fixedCooldown))
            {
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_Extras_WholeNumbers"), true);
                return;
            }
            ExtrasPriceMode? priceMode = null;
            int? priceValue = null;
            // Price fields are filled only when both price controls exist; otherwise the rule
            // carries null for mode and value.
            if (priceModeSelect is not null && priceValueBox is not null)
            {
                // A missing selection falls back to Inherit; a key that is not an ExtrasPriceMode
                // name makes Enum.Parse throw.
                priceMode = Enum.Parse<ExtrasPriceMode>(priceModeSelect.SelectedValueKey ?? "Inherit");
                var (msg, ok) = ExtrasPriceBreakdown(o.Price, priceMode.Value, priceValueBox.Text);
                if (!ok)
                {
                    ToastWindow.ShowMessage(this, msg, true);
                    return;
                }
                TryOptionalInt(priceValueBox.Text, out priceValue);
                // Inherit discards any typed number, so only the mode is sent.
                if (priceMode == ExtrasPriceMode.Inherit) priceValue = null;
            }
            // Cooldown is multiplied by 60, so 5 becomes 300; a null cooldown stays null through
            // the lifted multiplication.
            var rule = new ExtrasSpeciesRuleDto(
                species.SelectedValueKey!,
                Enum.Parse<SpeciesAvailability>(availability.SelectedValueKey ?? "Inherit"),
                fixedUses, fixedWindow, fixedCooldown * 60,
                priceMode, priceValue);
            // The draft is cleared before the write is awaited.
            _extrasRuleDraft = null;
            await ExtrasWriteAsync(() => _api.SaveExtrasRuleAsync(o.Kind, o.OfferId, rule, _closed.Token), Loc.F("AdminUi_Extras_RuleSaved", species.SelectedValueKey!));
        }

        #endregion

        #region Garage

        /// <summary>
        /// Renders synchronously and returns a completed task so callers can await it like the
        /// other rerender paths.
        /// </summary>
        private Task RerenderGarageAsync()
        {
            RenderTab();
            return Task.CompletedTask;
        }
        #endregion
    }
}
