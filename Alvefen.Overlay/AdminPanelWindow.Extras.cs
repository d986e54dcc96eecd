/*
 * Builds the extras part of the admin panel's Shop tab: bulk buttons, a per-species purchase
 * preview, a tier card with an entry into the tier editor, and the formatting and parsing helpers
 * behind them. Writes go through ExtrasWriteAsync and OpenExtrasTiersAsync. Both share the
 * _extrasBusy flag, so either returns at once while the other is running. On success they store
 * the returned overview in _extras and re-render the extras view if the Shop tab is current. The
 * static helpers build no UI and take their prices and availability from ExtrasRules.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Only the "enable-all" action gets the secondary style; every other action is styled as
    /// dangerous. Nothing is sent unless the confirmation dialog returns true.
    /// </summary>
    private Button BulkButton(string text, string action, AdminExtrasOfferDto o, string question)
    {
        var b = new Button
        {
            Content = text,
            Style = Res(action == "enable-all" ? "AdminSecondaryButtonStyle" : "AdminDangerButtonStyle"),
            Margin = new Thickness(0, 0, 8, 8),
        };
        b.Click += async (_, _) =>
        {
            if (!ConfirmDialogWindow.Ask(this, text + "?", question, text, AdminText.Cancel))
                return;
            await ExtrasWriteAsync(
                () => _api.ExtrasBulkAsync(o.Kind, o.OfferId, action, _closed.Token),
                AdminText.Saved);
        };
        return b;
    }

    /// <summary>
    /// Any value other than Enabled or Disabled is shown as inheriting.
    /// </summary>
    private UIElement AvailabilityCell(SpeciesAvailability availability) => availability switch
    {
        SpeciesAvailability.Enabled => StatusBadge(BadgeKind.Enabled, ExtrasTexts.Allowed),
        SpeciesAvailability.Disabled => StatusBadge(BadgeKind.Warning, ExtrasTexts.Blocked),
        _ => StatusBadge(BadgeKind.Neutral, ExtrasTexts.Inherit),
    };

    /// <summary>
    /// With no species the card is closed early and no selector is added. Otherwise each selection
    /// loads a preview for that species into a result panel placed under the selector.
    /// </summary>
    private void RenderExtrasPreview(AdminExtrasOverviewDto data, AdminExtrasOfferDto o)
    {
        BeginCard();
        Caption(ExtrasTexts.PreviewCaption);
        if (data.Species.Count == 0)
        {
            Hint(ExtrasTexts.NoSpecies);
            EndCard();
            return;
        }
        var species = SearchSelect(data.Species.Select(s => new AdminOption(s, s)), null, 220);
        var result = new StackPanel();
        species.SelectionChanged += async (_, _) =>
        {
            if (species.SelectedValueKey is not { } name)
                return;
            // Clearing before the await hides the previous species' result while loading. Clearing
            // again afterwards drops whatever an overlapping request added in the meantime, so the
            // panel shows at most one result.
            result.Children.Clear();
            var request = await _api.GetExtrasPreviewAsync(o.Kind, o.OfferId, name, _closed.Token);
            result.Children.Clear();
            if (request.Error is not null || request.Value is not { } preview)
            {
                result.Children.Add(new TextBlock { Text = AdminText.ApiError(request.Error, AdminText.NotLoaded), Style = Res("AdminHelpStyle") });
                return;
            }
            result.Children.Add(StatusBadge(
                preview.Offer.Available ? BadgeKind.Enabled : BadgeKind.Warning,
                preview.Offer.Available
                    ? Loc.F("AdminUi_Extras_Purchasable", preview.Species)
                    : Loc.F("AdminUi_Extras_NotPurchasable", preview.Species, ExtrasReasonText(preview.Offer.Reason))));
            result.Children.Add(new TextBlock
            {
                Text = ExtrasPreviewText(preview.Offer),
                Style = Res("AdminHelpStyle"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        };
        FieldRow(Field(Loc.T("AdminUi_Extras_Species"), species));
        CurrentTarget.Children.Add(result);
        EndCard();
    }

    /// <summary>
    /// User-facing label for a preview reason. The raw code is mod vocabulary and is
    /// never shown, and an unknown code falls back to a generic fact rather than
    /// surfacing a key or the code itself.
    /// </summary>
    internal static string ExtrasReasonText(string? code) => (code ?? "extras_not_offered") switch
    {
        "extras_not_offered" => Loc.T("AdminUi_Extras_Reason_NotOffered"),
        "extras_species_blocked" => Loc.T("AdminUi_Extras_Reason_SpeciesBlocked"),
        "extras_no_dino" => Loc.T("AdminUi_Extras_Reason_NoDino"),
        "extras_offline" => Loc.T("AdminUi_Extras_Reason_Offline"),
        "extras_already_grown" => Loc.T("AdminUi_Extras_Reason_AlreadyGrown"),
        "extras_usage_limit" => Loc.T("AdminUi_Extras_Reason_UsageLimit"),
        "extras_cooldown" => Loc.T("AdminUi_Extras_Reason_Cooldown"),
        "extras_daily_limit" => Loc.T("AdminUi_Extras_Reason_DailyLimit"),
        "extras_not_enough_coins" => Loc.T("AdminUi_Extras_Reason_NotEnoughCoins"),
        "feature_not_licensed" => Loc.T("AdminUi_Extras_Reason_NotLicensed"),
        "extras_website_login" => Loc.T("AdminUi_Extras_Reason_WebsiteLogin"),
        "extras_busy" => Loc.T("AdminUi_Extras_Reason_Busy"),
        "extras_game_failed" => Loc.T("AdminUi_Extras_Reason_GameFailed"),
        "extras_unavailable" => Loc.T("AdminUi_Extras_Reason_Unavailable"),
        _ => Loc.T("AdminUi_Extras_Reason_Other"),
    };

    /// <summary>
    /// A missing value falls through to the inherit text even when the mode is Surcharge or
    /// FixedTotal. Surcharge reads as the surcharge, then an arrow, then the effective price that
    /// PriceFor returns in Item1.
    /// </summary>
    internal static string ExtrasPriceSummary(int basePrice, ExtrasPriceMode mode, int? value) =>
        mode switch
        {
            ExtrasPriceMode.Surcharge when value is { } additional =>
                "+" + Loc.Number(additional) + " → " + Loc.Number(ExtrasRules.PriceFor(basePrice, new ExtrasSpeciesRuleDto("x", SpeciesAvailability.Inherit, null, null, null, mode, additional)).Item1),
            ExtrasPriceMode.FixedTotal when value is { } custom => Loc.F("AdminUi_Extras_PriceSummaryFixed", Loc.Number(ExtrasRules.PriceFor(basePrice, new ExtrasSpeciesRuleDto("x", SpeciesAvailability.Inherit, null, null, null, mode, custom)).Item1)),
            _ => ExtrasTexts.PriceInherit,
        };

    /// <summary>
    /// Culture for the N0 amounts in the breakdown rows, taken from the localization layer.
    /// </summary>
    private static CultureInfo De => Loc.Culture;

    /// <summary>
    /// Returns a prompt or the validation errors with Valid false, or a fixed-width price table
    /// with Valid true.
    /// </summary>
    internal static (string Text, bool Valid) ExtrasPriceBreakdown(int basePrice, ExtrasPriceMode mode, string valueText)
    {
        // The label is left-aligned in 22 columns and the amount right-aligned in 10, for 32 in
        // all. That matches the 32-character rule line, so the columns align in a monospaced font.
        static string Row(string label, int amount) => $"{label,-22}{amount.ToString("N0", De),10}";

        int? value = null;
        // Inherit mode never reads the text. For the other modes, blank input passes
        // TryOptionalInt but leaves value null, so it gets the same "enter a price" prompt as bad
        // input.
        if (mode != ExtrasPriceMode.Inherit && (!TryOptionalInt(valueText, out value) || value is null))
            return (mode == ExtrasPriceMode.FixedTotal ? Loc.T("AdminUi_Extras_EnterFixedPrice") : Loc.T("AdminUi_Extras_EnterSurcharge"), false);

        var errors = ExtrasRules.ValidatePrice(mode, value, basePrice);
        if (errors.Count > 0)
            return (string.Join(" ", errors), false);

        // PriceFor returns the effective price and the added share. Inherit shows only the base
        // and effective rows; the other modes also show the share above a rule.
        var (effective, additional) = ExtrasRules.PriceFor(basePrice, new ExtrasSpeciesRuleDto("x", SpeciesAvailability.Inherit, null, null, null, mode, value));
        var rows = mode == ExtrasPriceMode.Inherit
            ? new[] { Row(Loc.T("AdminUi_Extras_RowBasePrice"), basePrice), Row(Loc.T("AdminUi_Extras_RowEffectivePrice"), effective) }
            : new[]
            {
                Row(Loc.T("AdminUi_Extras_RowBasePrice"), basePrice),
                Row(Loc.T("AdminUi_Extras_RowAlvefenShare"), additional),
                new string('─', 32),
                Row(Loc.T("AdminUi_Extras_RowEffectivePrice"), effective),
            };
        return (string.Join("\n", rows), true);
    }

    /// <summary>
    /// Example: Price 1500, BasePrice 1000 and AdditionalCharge 500 give the split price text. A
    /// zero charge gives only the plain price. A use limit with no window is reported over 24
    /// hours, and the facts are joined with " · ".
    /// </summary>
    internal static string ExtrasPreviewText(EffectiveExtrasOffer offer)
    {
        var facts = new List<string>();
        facts.Add(offer.AdditionalCharge > 0
            ? Loc.F("AdminUi_Extras_PreviewPriceSplit", Loc.Number(offer.Price), Loc.Number(offer.BasePrice), Loc.Number(offer.AdditionalCharge))
            : Loc.F("AdminUi_Extras_PreviewPrice", Loc.Number(offer.Price)));
        if (offer.MaxUses is { } uses)
            facts.Add(Loc.F("AdminUi_Extras_PreviewUses", uses, offer.WindowHours ?? 24));
        if (offer.CooldownSeconds is { } seconds)
            facts.Add(Loc.F("AdminUi_Extras_PreviewCooldown", FormatSeconds(seconds)));
        return string.Join(" · ", facts);
    }

    /// <summary>
    /// Minutes round up and hours round down. For example, 45 gives "45 s", 61 gives (61+59)/60 =
    /// "2 min", 7200 gives "2 h" and 5430 gives "1 h 30 min".
    /// </summary>
    internal static string FormatSeconds(int seconds) => seconds switch
    {
        < 60 => $"{seconds} s",
        < 3600 => $"{(seconds + 59) / 60} min",
        _ when seconds % 3600 == 0 => $"{seconds / 3600} h",
        _ => $"{seconds / 3600} h {seconds % 3600 / 60} min",
    };

    /// <summary>
    /// Blank input succeeds with a null value, meaning "not set". Non-numeric or negative input
    /// fails. For example, " 7 " yields 7 and "-1" yields false.
    /// </summary>
    internal static bool TryOptionalInt(string text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (!int.TryParse(text.Trim(), out var number) || number < 0)
            return false;
        value = number;
        return true;
    }

    /// <summary>
    /// The early returns inside try still clear the busy flag in finally, but they skip the
    /// re-render. Only a successful write reaches it.
    /// </summary>
    private async Task ExtrasWriteAsync(Func<Task<ApiResult<AdminExtrasOverviewDto>>> write, string success)
    {
        if (_extrasBusy) return;
        _extrasBusy = true;
        try
        {
            var request = await write();
            // A closed window gets no toast and no state change.
            if (_closed.IsCancellationRequested) return;
            if (request.Error is { } error)
            {
                ToastWindow.ShowMessage(this, AdminText.ApiError(error, AdminText.NotLoaded), true);
                return;
            }
            _extras = request.Value;
            ToastWindow.ShowMessage(this, success);
        }
        finally
        {
            _extrasBusy = false;
        }
        if (_tab == "Shop")
            RenderExtrasView();
    }

    /// <summary>
    /// Every kind other than Growth maps to the carcass capability.
    /// </summary>
    private static AdminCapability TierCapability(ExtrasOfferKind kind) =>
        kind == ExtrasOfferKind.Growth ? AdminCapability.SetGrowthShop : AdminCapability.SetCarcassDrop;

    /// <summary>
    /// All three must hold: the overview allows managing, the offer's kind is licensed, and the
    /// user has write access for that kind.
    /// </summary>
    private bool CanEditTiers(AdminExtrasOverviewDto data, AdminExtrasOfferDto o) =>
        data.CanManage
        && (o.Kind == ExtrasOfferKind.Growth ? data.GrowthLicensed : data.CarcassLicensed)
        && CanWrite(TierCapability(o.Kind));

    private void RenderExtrasTierCard(AdminExtrasOverviewDto data, AdminExtrasOfferDto o, bool canEdit)
    {
        BeginCard();
        Caption(ExtrasTierTexts.Caption);
        Help(ExtrasTierTexts.Help);
        var tiers = ActiveTiersOf(data, o);
        if (tiers.Count == 0)
            Hint(ExtrasTierTexts.NoTiers);
        foreach (var tier in tiers)
        {
            var price = Loc.F("AdminUi_Extras_Coins", Loc.Number(tier.Price));
            // A true BaseMissing wraps the species list in a warning text and adds a warning badge
            // to the row. A null or false value shows the plain list without a badge.
            var species = tier.BaseMissing is true
                ? Loc.F("AdminUi_Extras_TierSpeciesMissing", string.Join(", ", tier.TierSpecies ?? []))
                : string.Join(", ", tier.TierSpecies ?? []);
            MetricRow(price, species, tier.BaseMissing is true ? BadgeKind.Warning : null);
        }
        if (canEdit && CanEditTiers(data, o))
        {
            var edit = new Button { Content = ExtrasTierTexts.Edit, Style = Res("AdminSecondaryButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };
            edit.Click += async (_, _) => await OpenExtrasTiersAsync(o);
            CurrentTarget.Children.Add(edit);
        }
        else if (canEdit)
        {
            Hint(ExtrasTierTexts.NeedsWriteAccess);
        }
        EndCard();
    }

    private async Task OpenExtrasTiersAsync(AdminExtrasOfferDto o)
    {
        if (_extrasBusy)
            return;
        // Both an AldaDex admin session and a server id are required, because the snapshot read
        // and the mirror update use them.
        if (AdminSessionHost is not AldaDexAdminSessionHost admin || string.IsNullOrWhiteSpace(_context.AldaDexServerId))
        {
            ToastWindow.ShowMessage(this, ExtrasTierTexts.NoSession, true);
            return;
        }
        _extrasBusy = true;
        try
        {
            var (snapshot, readError) = await admin.ReadExtrasConfigSnapshotAsync(o.Kind, _closed.Token);
            if (_closed.IsCancellationRequested)
                return;
            if (snapshot is null)
            {
                ToastWindow.ShowMessage(this, DescribeAdminWriteError(readError), true);
                return;
            }
            // The snapshot read from the session is sent as the mirror update. The editor state is
            // only set after the server accepts it and returns a fresh overview.
            var request = await _api.UpdateExtrasMirrorAsync(new ExtrasMirrorUpdateDto(_context.AldaDexServerId!, snapshot.Growth, snapshot.Carcass), _closed.Token);
            if (request.Error is { } error)
            {
                ToastWindow.ShowMessage(this, AdminText.ApiError(error, AdminText.NotLoaded), true);
                return;
            }
            _extras = request.Value;
            _extrasEditing = (o.Kind, o.OfferId);
            _extrasTiers = new ExtrasTierEditorState(o.OfferId, snapshot);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _extrasBusy = false;
        }
        if (_tab == "Shop")
            RenderExtrasView();
    }

    /// <summary>
    /// Resolves one row per species in data.Species order. The first active tier listing the
    /// species, matched ignoring case, wins. Otherwise the base offer's rules decide between the
    /// base price and blocked.
    /// </summary>
    internal static IReadOnlyList<ExtrasTierRow> ExtrasTierRows(
        AdminExtrasOverviewDto data,
        AdminExtrasOfferDto baseOffer,
        int basePrice,
        IReadOnlyDictionary<string, int> aldaDexPrices)
    {
        var tiers = ActiveTiersOf(data, baseOffer);
        var rows = new List<ExtrasTierRow>();
        foreach (var species in data.Species)
        {
            var winner = tiers.FirstOrDefault(t => (t.TierSpecies ?? []).Contains(species, StringComparer.OrdinalIgnoreCase));
            if (winner is not null)
            {
                // The AldaDex price for the tier's offer id takes precedence over the price stored
                // on the tier.
                var tierPrice = aldaDexPrices.TryGetValue(winner.OfferId, out var own) ? own : winner.Price;
                rows.Add(new ExtrasTierRow(species, Loc.F("AdminUi_Extras_TierRow", Loc.Number(tierPrice)), tierPrice));
                continue;
            }
            // The base setting is forced active, so the result depends only on the species rule
            // and not on whether the base offer is switched on. Item1 is the yes/no availability.
            var availability = ExtrasRules.Availability(
                true,
                baseOffer.Setting with { Active = true },
                ExtrasRules.Find(baseOffer.SpeciesRules, species)).Item1;
            rows.Add(availability
                ? new ExtrasTierRow(species, ExtrasTierTexts.OnBase, basePrice)
                : new ExtrasTierRow(species, ExtrasTierTexts.Blocked, null));
        }
        return rows;
    }

    /// <summary>
    /// Dots, spaces and non-breaking spaces are stripped before parsing. NumberStyles.None rejects
    /// signs, commas and any other characters. For example, "1.500" gives 1500, while "1,500", "-5"
    /// and null give null.
    /// </summary>
    internal static int? ParseCoins(string text) =>
        int.TryParse((text ?? "").Trim().Replace(".", "").Replace(" ", "").Replace("\u00A0", ""),
            NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Growth offers are used when present, otherwise carcass offers, otherwise none. Any offer id
    /// that occurs twice under ordinal comparison makes the result null rather than picking one
    /// price.
    /// </summary>
    internal static IReadOnlyDictionary<string, int>? ExtrasTierPrices(ExtrasConfigSnapshot snapshot)
    {
        var offers = snapshot.Growth?.Offers.Select(x => (x.Id, x.Price))
            ?? snapshot.Carcass?.Offers.Select(x => (x.Id, x.Price))
            ?? [];
        var groups = offers.GroupBy(x => x.Id, StringComparer.Ordinal).ToList();
        return groups.Any(g => g.Count() > 1)
            ? null
            : groups.ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
    }
}
