/*
 * Builds the admin detail page for one extras offer: base shop data, overlay settings, the tier
 * link, per-species rules, bulk actions and a preview. RenderExtrasEditor decides once whether the
 * page is editable and passes that flag to the rules card and the other card builders. Each save,
 * delete or bulk write calls the admin API, shows a toast on failure, and on success reloads the
 * extras data. Edit and navigation state lives in _extrasRuleDraft and _extrasEditing, and every
 * change to it is followed by RenderExtrasView so the page is rebuilt from that state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    // ---------- Extras: detail page ----------

    /// <summary>Detail view for one extras offer: the BASE (shop) and the content per species.</summary>
    private void RenderExtrasEditor(AdminExtrasOverviewDto data, AdminExtrasOfferDto o)
    {
        PageHeader(o.Name, o.TypeText,
            LinkButton(ExtrasTexts.Back, () =>
            {
                // Both fields are cleared before re-rendering; otherwise RenderExtrasView would
                // reopen this offer or keep a rule draft in the form.
                _extrasRuleDraft = null;
                _extrasEditing = null;
                RenderExtrasView();
            }));

        // Editing needs manage rights, the license that matches the offer kind (Growth or
        // Carcass), and an offer that is not a tier of another offer. The read-only hint below
        // covers only missing manage rights, so a tier or unlicensed offer is read-only without
        // that hint.
        var canEdit = data.CanManage
                      && (o.Kind == ExtrasOfferKind.Growth ? data.GrowthLicensed : data.CarcassLicensed)
                      && o.TierOfOfferId == null;
        if (!data.CanManage)
        {
            Hint(ExtrasTexts.ReadOnly);
        }

        var baseId = o.TierOfOfferId;
        if (baseId is not null)
        {
            // Falls back to the raw base id when the base offer is not in the loaded list, so the
            // warning always names something.
            var baseName = data.Offers.FirstOrDefault(x => x.OfferId == baseId)?.Name ?? baseId;
            CurrentTarget.Children.Add(WarningBox(o.TierRemoved ? ExtrasTierTexts.RemovedTier(baseName) : ExtrasTierTexts.TierOf(baseName)));
            // Switching to the base offer only sets _extrasEditing to its kind and id; the
            // re-render then shows that offer.
            CurrentTarget.Children.Add(LinkButton(ExtrasTierTexts.ToBase, () => { _extrasEditing = (o.Kind, baseId); RenderExtrasView(); }));
        }
        else if (o.BaseMissing)
        {
            // An orphaned offer gets this warning and skips the base, settings and preview cards
            // below, but its rules card is still rendered.
            CurrentTarget.Children.Add(WarningBox(ExtrasTexts.OrphanedText));
        }

        if (!o.BaseMissing)
        {
            BeginCard();
            Caption(ExtrasTexts.BaseCaption);
            MetricRow(Loc.T("AdminUi_Extras_Offer"), o.Name);
            MetricRow(Loc.T("AdminUi_Extras_Type"), o.TypeText);
            MetricRow(ExtrasTexts.PriceCaption, Loc.F("AdminUi_Extras_Coins", Loc.Number(o.Price)));
            MetricRow(Loc.T("AdminUi_Extras_Limit"), o.DefaultLimitText);
            // The cooldown row appears only when the base offer defines one.
            if (o.BaseCooldownSeconds is { } cd)
            {
                MetricRow(Loc.T("AdminUi_Extras_Cooldown"), FormatSeconds(cd));
            }

            MetricRow(Loc.T("AdminUi_Extras_StatusInAldaDex"),
                o.AldaDexEnabled ? Loc.T("AdminUi_Extras_StatusActive") : Loc.T("AdminUi_Extras_StatusDisabled"),
                o.AldaDexEnabled ? BadgeKind.Enabled : BadgeKind.Disabled);
            MetricRow(Loc.T("AdminUi_Extras_AldaDexId"), o.OfferId, mono: true);
            EndCard();

            BeginCard();
            Caption(ExtrasTexts.SettingsCaption);
            var active = new CheckBox { Style = Res("NxSwitchStyle"), IsChecked = o.Setting.Active, IsEnabled = canEdit, Content = Loc.T("AdminUi_Extras_OfferInOverlay") };
            var defaultSelect = Select(
                new[] { ("Enabled", Loc.T("AdminUi_Extras_DefaultAllAllowed")), ("Disabled", Loc.T("AdminUi_Extras_DefaultOnlyAllowed")) },
                o.Setting.DefaultAvailability == SpeciesAvailability.Disabled ? "Disabled" : "Enabled", 260);
            defaultSelect.IsEnabled = canEdit;
            // A null description becomes an empty box; input is capped at 300 characters.
            var description = TextArea(o.Setting.Description ?? "", 420, 56);
            description.IsEnabled = canEdit;
            description.MaxLength = 300;
            FieldRow(
                Field(Loc.T("AdminUi_Extras_Visibility"), active),
                Field(Loc.T("AdminUi_Extras_DefaultForSpecies"), defaultSelect));
            FieldRow(Field(Loc.T("AdminUi_Extras_OwnDescription"), description, Loc.T("AdminUi_Extras_OwnDescriptionHelp")));

            if (canEdit)
            {
                var save = new System.Windows.Controls.Button { Content = ExtrasTexts.SaveSettings, Style = Res("AdminPrimaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
                // The request maps the switch with IsChecked == true, so an indeterminate state
                // counts as inactive. Only the key "Disabled" yields Disabled; a null or any other
                // key falls back to Enabled.
                save.Click += async (_, _) =>
                {
                    var result = await _api.SaveExtrasOfferAsync(
                        o.Kind, o.OfferId,
                        new SaveExtrasOfferSettingRequestDto(active.IsChecked == true, (defaultSelect.SelectedValueKey ?? "Enabled") == "Disabled" ? SpeciesAvailability.Disabled : SpeciesAvailability.Enabled, Valueless(description.Text)),
                        _closed.Token);
                    if (!result.Ok)
                    {
                        ToastWindow.ShowMessage(this, Loc.Error(result.Error), true);
                        return;
                    }

                    ToastWindow.ShowMessage(this, Loc.T("AdminUi_Extras_Saved"));
                    // Reloading refreshes the data behind the page, so the saved values come from
                    // the server rather than from the controls.
                    await LoadExtrasAsync(false);
                };
                CurrentTarget.Children.Add(save);
            }

            EndCard();
        }

        // The tier card is only for intact offers that are not tiers themselves.
        if (!o.BaseMissing && o.TierOfOfferId is null)
        {
            RenderExtrasTierCard(data, o, canEdit);
        }

        RenderExtrasRules(data, o, canEdit);

        if (!o.BaseMissing)
        {
            RenderExtrasPreview(data, o);
        }
    }

    /// <summary>Extras content card: the rule table and add/edit, available for each type.</summary>
    private void RenderExtrasRules(AdminExtrasOverviewDto data, AdminExtrasOfferDto o, bool canEdit)
    {
        BeginCard();
        Caption(ExtrasTexts.RulesCaption);
        Help(ExtrasTexts.RulesHelp);

        // With no rules, only a hint is shown and the table header is skipped.
        if (o.SpeciesRules.Count == 0)
        {
            Hint(ExtrasTexts.NoRules);
        }
        else
        {
            (string, GridLength)[] cols =
            {
                (Loc.T("AdminUi_Extras_Species"), new GridLength(1.4, GridUnitType.Star)), (Loc.T("AdminUi_Extras_Availability"), new GridLength(1, GridUnitType.Star)),
                (ExtrasTexts.PriceCaption, new GridLength(1.2, GridUnitType.Star)),
                (Loc.T("AdminUi_Extras_Uses"), new GridLength(90)), (Loc.T("AdminUi_Extras_Window"), new GridLength(100)),
                (Loc.T("AdminUi_Extras_Cooldown"), new GridLength(90)), ("", new GridLength(100)),
            };
            TableHeader(cols);
            // Rows are sorted by species key without regard to case, so the order stays stable
            // across reloads.
            foreach (var rule in o.SpeciesRules.OrderBy(r => r.SpeciesKey, StringComparer.OrdinalIgnoreCase))
            {
                // Removal is allowed when the page is editable, and also for an orphaned non-tier
                // offer if the user can manage. Such an offer is otherwise read-only, so this is
                // the one way to clear its rules.
                var removeButton = canEdit || (o.BaseMissing && data.CanManage && o.TierOfOfferId is null)
                    ? LinkButton(ExtrasTexts.Remove, async () =>
                    {
                        var result = await _api.DeleteExtrasRuleAsync(o.Kind, o.OfferId, rule.SpeciesKey, _closed.Token);
                        if (!result.Ok)
                        {
                            ToastWindow.ShowMessage(this, Loc.Error(result.Error), true);
                            return;
                        }

                        await LoadExtrasAsync(false);
                    })
                    : null;

                // The price cell is muted when surcharges are off or the rule inherits. A suffix
                // marks a rule that has its own price mode while surcharges are globally off.
                // Clicking a row stores the rule as the draft and re-renders, but only when
                // editable.
                TableRow(cols, new UIElement?[]
                    {
                        Cell(rule.SpeciesKey, mono: true),
                        AvailabilityCell(rule.Availability),
                        Cell(ExtrasPriceSummary(o.Price, rule.PriceMode ?? ExtrasPriceMode.Inherit, rule.PriceValue) + (!data.SurchargeEnabled && rule.PriceMode is not null and not ExtrasPriceMode.Inherit ? ExtrasTexts.SurchargeInactive : ""), muted: !data.SurchargeEnabled || rule.PriceMode is null or ExtrasPriceMode.Inherit),
                        Cell(rule.MaxUses?.ToString() ?? "—", muted: rule.MaxUses is null),
                        Cell(rule.WindowHours is { } w ? $"{w} h" : "—", muted: rule.WindowHours is null),
                        Cell(rule.CooldownSeconds is { } cs ? FormatSeconds(cs) : "—", muted: rule.CooldownSeconds is null),
                        removeButton,
                    }, canEdit ? () => { _extrasRuleDraft = rule; RenderExtrasView(); } : (Action?)null);
            }
        }

        if (canEdit)
        {
            SubHeading(_extrasRuleDraft is null ? Loc.T("AdminUi_Extras_AddRule") : Loc.F("AdminUi_Extras_EditRule", _extrasRuleDraft.SpeciesKey));
            if (data.Species.Count == 0)
            {
                Hint(ExtrasTexts.NoSpecies);
            }
            else
            {
                // A draft is used only if a rule with the same species key still exists on this
                // offer; after a delete and reload, a stale draft falls back to an empty add form.
                var draft = _extrasRuleDraft is not null && o.SpeciesRules.Any(r => r.SpeciesKey == _extrasRuleDraft.SpeciesKey) ? _extrasRuleDraft : null;
                var species = SearchSelect(data.Species.Select(s => new AdminOption(s, s)), draft?.SpeciesKey, 220);
                // A new rule starts as Blocked (Disabled), not Inherit.
                var availability = Select(new[] { ("Inherit", ExtrasTexts.Inherit), ("Enabled", ExtrasTexts.Allowed), ("Disabled", ExtrasTexts.Blocked) }, (draft?.Availability ?? SpeciesAvailability.Disabled).ToString(), 150);
                var uses = InputBox(draft?.MaxUses?.ToString() ?? "", 80);
                var window = InputBox(draft?.WindowHours?.ToString() ?? "", 80);
                // Cooldown is stored in seconds but edited in minutes, with integer division: 150
                // s shows as 2. The base hint rounds up with (bc + 59) / 60, so 61 s shows "at
                // least 2" and the hint is never below the real base cooldown.
                var cooldown = InputBox(draft?.CooldownSeconds is { } cds ? (cds / 60).ToString() : "", 80);
                FieldRow(
                    Field(Loc.T("AdminUi_Extras_Species"), species), Field(Loc.T("AdminUi_Extras_Availability"), availability),
                    Field(Loc.T("AdminUi_Extras_MaxUses"), uses, o.BaseMaxUses is { } bu ? Loc.F("AdminUi_Extras_AtMost", bu) : null),
                    Field(Loc.T("AdminUi_Extras_WindowHours"), window, o.BaseWindowHours is { } bw ? Loc.F("AdminUi_Extras_AtLeast", bw) : null),
                    Field(Loc.T("AdminUi_Extras_CooldownMinutes"), cooldown, o.BaseCooldownSeconds is { } bc ? Loc.F("AdminUi_Extras_AtLeast", (bc + 59) / 60) : null));

                // Both stay null when surcharges are off, and SaveExtrasRuleAsync receives them
                // that way.
                AdminSelect? priceMode = null;
                System.Windows.Controls.TextBox? priceValue = null;
                if (data.SurchargeEnabled)
                {
                    var modeSelect = Select(new[] { ("Inherit", ExtrasTexts.PriceInherit), ("Surcharge", ExtrasTexts.PriceSurcharge), ("FixedTotal", ExtrasTexts.PriceFixed) }, (draft?.PriceMode ?? ExtrasPriceMode.Inherit).ToString(), 180);
                    // The invariant culture keeps a decimal point in the prefilled price value
                    // whatever the UI language is.
                    var valueBox = InputBox(draft?.PriceValue is { } pv ? pv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", 110);
                    var priceField = Field(ExtrasTexts.PriceValueSurcharge, valueBox);
                    var breakdown = new TextBlock { FontFamily = (FontFamily)FindResource("AdminMonoFont"), FontSize = 12, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
                    void ApplyPriceMode()
                    {
                        // An unknown or null mode key is treated as Inherit.
                        var mode = Enum.TryParse<ExtrasPriceMode>(modeSelect.SelectedValueKey, out var parsedMode) ? parsedMode : ExtrasPriceMode.Inherit;
                        // The value field is hidden for Inherit. Its label is the first child of
                        // the field's StackPanel and switches between the fixed-total and
                        // surcharge wording.
                        priceField.Visibility = mode is ExtrasPriceMode.Inherit ? Visibility.Collapsed : Visibility.Visible;
                        ((TextBlock)((StackPanel)priceField).Children[0]).Text = mode is ExtrasPriceMode.FixedTotal ? ExtrasTexts.PriceValueFixed : ExtrasTexts.PriceValueSurcharge;
                        var (text, ok) = ExtrasPriceBreakdown(o.Price, mode, valueBox.Text);
                        breakdown.Text = text;
                        // The breakdown turns to the warning brush when ExtrasPriceBreakdown
                        // reports the input as not ok.
                        breakdown.SetResourceReference(TextBlock.ForegroundProperty, ok ? "AdminBodyTextBrush" : "AdminWarningBrush");
                    }

                    modeSelect.SelectionChanged += (_, _) => ApplyPriceMode();
                    valueBox.TextChanged += (_, _) => ApplyPriceMode();
                    FieldRow(Field(ExtrasTexts.PriceCaption, modeSelect), priceField);
                    CurrentTarget.Children.Add(breakdown);
                    // Called once by hand so the field visibility, label and breakdown match the
                    // draft before any selection or text event fires.
                    ApplyPriceMode();
                    priceMode = modeSelect;
                    priceValue = valueBox;
                }
                else
                {
                    Help(ExtrasTexts.SurchargeOff);
                }

                var save = new System.Windows.Controls.Button { Content = ExtrasTexts.SaveRule, Style = Res("AdminPrimaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
                // The price controls are passed as captured above, so they may be null when
                // surcharges are off.
                save.Click += async (_, _) => await SaveExtrasRuleAsync(o, species, availability, uses, window, cooldown, priceMode, priceValue);
                CurrentTarget.Children.Add(save);
            }
        }

        // Bulk actions across ALL species, not only the selected one.
        if (data.CanManage && o.TierOfOfferId is null)
        {
            // Bulk actions are offered to managers on non-tier offers. Allow-all and block-all
            // need an editable page, while removing all rules needs only existing rules. That lets
            // a manager reset an unlicensed or orphaned offer.
            SubHeading(ExtrasTexts.BulkCaption);
            var bulk = new WrapPanel();
            if (canEdit)
            {
                bulk.Children.Add(BulkButton(Loc.T("AdminUi_Extras_AllowAll"), "enable-all", o, Loc.F("AdminUi_Extras_AllowAllQuestion", data.Species.Count)));
                bulk.Children.Add(BulkButton(Loc.T("AdminUi_Extras_BlockAll"), "disable-all", o, Loc.F("AdminUi_Extras_BlockAllQuestion", o.Name, data.Species.Count)));
            }

            if (o.SpeciesRules.Count > 0)
            {
                bulk.Children.Add(BulkButton(Loc.T("AdminUi_Extras_RemoveAllRules"), "reset", o, Loc.F("AdminUi_Extras_RemoveAllRulesQuestion", o.SpeciesRules.Count, o.Name)));
            }

            CurrentTarget.Children.Add(bulk);

            if (canEdit)
            {
                // Bulk limit inputs are added only when the page is editable.
                AppendBulkLimits(data, o);
            }
        }

        EndCard();
    }

    /// <summary>Block for bulk limits: sets uses/window/cooldown on many species at once.</summary>
    private void AppendBulkLimits(AdminExtrasOverviewDto data, AdminExtrasOfferDto o)
    {
        SubHeading(ExtrasTexts.BulkLimitsCaption);
        // Uses and window start from the base values, while cooldown starts empty, so an untouched
        // cooldown sends no cooldown.
        var uses = InputBox(o.BaseMaxUses?.ToString() ?? "", 80);
        var window = InputBox(o.BaseWindowHours?.ToString() ?? "", 80);
        var cooldown = InputBox("", 80);
        FieldRow(
            Field(Loc.T("AdminUi_Extras_MaxUses"), uses, o.BaseMaxUses is { } bu ? Loc.F("AdminUi_Extras_AtMost", bu) : null),
            Field(Loc.T("AdminUi_Extras_WindowHours"), window, o.BaseWindowHours is { } bw ? Loc.F("AdminUi_Extras_AtLeast", bw) : null),
            Field(Loc.T("AdminUi_Extras_CooldownMinutes"), cooldown, o.BaseCooldownSeconds is { } bc ? Loc.F("AdminUi_Extras_AtLeast", (bc + 59) / 60) : null));
        Help(ExtrasTexts.BulkLimitsHint);
        var apply = new System.Windows.Controls.Button { Content = ExtrasTexts.BulkLimitsApply, Style = Res("AdminPrimaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
        apply.Click += async (_, _) =>
        {
            // All three boxes must pass TryOptionalInt, and the checks stop at the first failure.
            // Any failure shows a single "whole numbers" message and sends nothing.
            if (!TryOptionalInt(uses.Text, out var mu) || !TryOptionalInt(window.Text, out var wh) || !TryOptionalInt(cooldown.Text, out var cd))
            {
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_Extras_WholeNumbers"), true);
                return;
            }

            // At least one limit is required; all three empty is rejected.
            if (mu is null && wh is null && cd is null)
            {
                ToastWindow.ShowMessage(this, Loc.T("AdminUi_Extras_NoLimitGiven"), true);
                return;
            }

            // The summary joins only the given limits with " · ". For example, uses 3 and cooldown
            // 5 with an empty window produce two parts.
            var summary = string.Join(" · ", new[] { mu is null ? null : Loc.F("AdminUi_Extras_SummaryUses", mu.Value), wh is null ? null : Loc.F("AdminUi_Extras_SummaryWindow", wh.Value), cd is null ? null : Loc.F("AdminUi_Extras_SummaryCooldown", cd.Value) }.Where(t => t is not null));
            // Nothing is written unless the user confirms in the dialog, which names the species
            // count and the offer.
            if (!ConfirmDialogWindow.Ask(this, ExtrasTexts.BulkLimitsApply + "?", Loc.F("AdminUi_Extras_BulkLimitsQuestion", data.Species.Count, o.Name, summary), ExtrasTexts.BulkLimitsApply, AdminText.Cancel))
            {
                return;
            }

            // Cooldown is entered in minutes and sent in seconds, so 5 becomes 300; an empty box
            // stays null. Mu and wh are passed unchanged.
            await ExtrasWriteAsync(() => _api.ExtrasBulkLimitsAsync(o.Kind, o.OfferId, mu, wh, cd is null ? null : cd.Value * 60, _closed.Token),
                Loc.F("AdminUi_Extras_BulkLimitsSaved", summary));
        };
        CurrentTarget.Children.Add(apply);
    }

}
