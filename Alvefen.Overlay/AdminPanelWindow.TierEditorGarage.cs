/*
 * Renders two admin panel views: a per-species price tier editor for an extras offer, and a garage
 * view for the selected player. The tier editor builds a price table from a config snapshot and
 * reads whole-coin prices from input boxes. It passes those prices to ExtrasPriceTierPlanner, and
 * a confirmed plan is written through the AldaDex session host, after which the shop or extras
 * view is drawn again. The garage view shows either an editable inventory, loaded asynchronously
 * from the admin session, or a read-only slot list from the cached garage; a version counter lets
 * only the newest load store its result. Selection and mode live in window fields, and each change
 * calls RenderTab to redraw.
 */
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Every species row is priced against the offer's own base price. So the editor stops with a
    /// retryable inline error when the price index is missing (the duplicate-ids case) or has no
    /// entry for o.OfferId.
    /// </summary>
    private void RenderExtrasTierEditor(AdminExtrasOverviewDto? data, AdminExtrasOfferDto o,
        ExtrasConfigSnapshot snapshot)
    {
        PageHeader($"{ExtrasTierTexts.Title} · {o.Name}", o.TypeText,
            LinkButton(ExtrasTierTexts.Back, () =>
            {
                // _extrasTiers holds the open editor's offer id and snapshot, as
                // ReopenExtrasTiersAsync sets it. It is cleared before the extras view is rendered
                // again.
                _extrasTiers = null;
                RenderExtrasView();
            }));

        CurrentTarget.Children.Add(WarningBox(ExtrasTierTexts.Caveat));

        // Without write access the table still renders, but its boxes are disabled and the Save
        // and all-to-base buttons are not added.
        var editable = CanEditTiers(data, o);
        if (!editable)
        {
            Hint(ExtrasTierTexts.NeedsWriteAccess);
        }

        var priceIndex = ExtrasTierPrices(snapshot);
        if (priceIndex is null)
        {
            InlineError(ExtrasTierTexts.DuplicateIds, (AdminText.Retry, () => RenderExtrasShop(forceRefresh: true)));
            return;
        }

        if (!priceIndex.TryGetValue(o.OfferId, out var basePrice))
        {
            InlineError(Loc.T("AdminUi_ExtrasTier_BaseMissing"), (AdminText.Retry, () => RenderExtrasShop(forceRefresh: true)));
            return;
        }

        // Template card.
        BeginCard();
        Caption(ExtrasTierTexts.TemplateCaption);
        MetricRow(Loc.T("AdminUi_Extras_Offer"), o.Name);
        MetricRow(Loc.T("AdminUi_Extras_Type"), o.TypeText);
        MetricRow(Loc.T("AdminUi_ExtrasTier_BasePrice"), Loc.F("AdminUi_Extras_Coins", Loc.Number(basePrice)));
        MetricRow(Loc.T("AdminUi_Extras_AldaDexId"), o.OfferId, mono: true);
        // Only tiers flagged BaseMissing get a warning, one box per tier inside the template card.
        foreach (var stale in ActiveTiersOf(data, o).Where(t => t.BaseMissing))
        {
            // A known tier whose base left the snapshot is visibly marked.
            CurrentTarget.Children.Add(WarningBox(ExtrasTierTexts.Pending(stale.OfferId)));
        }
        EndCard();

        // Species card.
        BeginCard();
        Caption(ExtrasTierTexts.SpeciesCaption);
        Help(ExtrasTierTexts.SpeciesHelp);
        // An empty species list ends the editor after closing this card, so the table and buttons
        // never appear.
        if (data.Species.Count == 0)
        {
            Hint(ExtrasTexts.NoSpecies);
            EndCard();
            return;
        }

        (string, GridLength)[] cols =
        [
            (Loc.T("AdminUi_Extras_Species"), new GridLength(1.4, GridUnitType.Star)),
            (Loc.T("AdminUi_ExtrasTier_BuysNow"), new GridLength(1.2, GridUnitType.Star)),
            (Loc.T("AdminUi_ExtrasTier_PriceCoins"), new GridLength(140)),
        ];
        TableHeader(cols);

        // Only rows with a Price value get an input box and end up here, and only these species
        // are sent on save. Rows without a price show a dash.
        var boxes = new List<(string Species, TextBox Box)>();
        foreach (var row in ExtrasTierRows(data, o, basePrice, priceIndex))
        {
            UIElement priceCell;
            if (row.Price is { } unpublished)
            {
                // The invariant culture keeps the number free of group separators, so the same
                // text can be parsed back by ParseCoins on save.
                var box = InputBox(unpublished.ToString(CultureInfo.InvariantCulture), 120);
                box.IsEnabled = editable;
                boxes.Add((row.Species, box));
                priceCell = box;
            }
            else
            {
                priceCell = Cell("—", muted: true);
            }

            TableRow(cols, [Cell(row.Species, strong: true), Cell(row.Current, muted: row.Price is null), priceCell]);
        }

        if (editable)
        {
            var panel = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var toBase = new Button
            {
                Content = ExtrasTierTexts.AllToBase,
                Style = Res("AdminSecondaryButtonStyle"),
                Margin = new Thickness(0, 0, 8, 8),
            };
            // All-to-base only overwrites the box texts. Nothing is saved until Save is clicked.
            toBase.Click += (_, _) =>
            {
                foreach (var (_, box) in boxes)
                {
                    box.Text = basePrice.ToString(CultureInfo.InvariantCulture);
                }
            };
            var save = new Button
            {
                Content = ExtrasTierTexts.Save,
                Style = Res("AdminPrimaryButtonStyle"),
                Margin = new Thickness(0, 0, 8, 8),
            };
            // Each box must parse as whole coins. The first failure shows a toast naming that
            // species and stops, so a partial price map never reaches the planner. Keys compare
            // case-insensitively, so two species differing only in case share one entry and the
            // later box wins.
            save.Click += async (_, _) =>
            {
                var prices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var (species, box) in boxes)
                {
                    if (ParseCoins(box.Text) is not { } c)
                    {
                        ToastWindow.ShowMessage(this, Loc.F("AdminUi_ExtrasTier_PriceNotWhole", species), true);
                        return;
                    }
                    prices[species] = c;
                }

                await SaveExtrasTiersAsync(data, o, snapshot, prices);
            };
            panel.Children.Add(save);
            panel.Children.Add(toBase);
            CurrentTarget.Children.Add(panel);
        }
        EndCard();
    }

    /// <summary>
    /// Checks run in this order: busy flag, capability, session host type, planning, no-change
    /// check, confirmation. The write happens only after all of them pass.
    /// </summary>
    private async Task SaveExtrasTiersAsync(AdminExtrasOverviewDto? data, AdminExtrasOfferDto o,
        ExtrasConfigSnapshot snapshot, IReadOnlyDictionary<string, int> prices)
    {
        if (_extrasBusy)
        {
            return;
        }

        if (!Guard(TierCapability(o.Kind)))
        {
            return;
        }

        if (AdminSessionHost is not AldaDexAdminSessionHost host)
        {
            ToastWindow.ShowMessage(this, ExtrasTierTexts.NoSession, true);
            return;
        }

        // contracts are the existing tier offers of the same kind whose template is this offer.
        // wanted keeps only those not marked removed, with an empty species list when none is set.
        // known lists every id, removed ones included.
        var contracts = data.Offers.Where(t => t.Kind == o.Kind && t.TierOfOfferId == o.OfferId).ToList();
        var wanted = contracts.Where(t => !t.TierRemoved).Select(t => new ExtrasPriceTierDto(t.OfferId, t.Price,
            t.TierSpecies ?? [])).ToList();
        var known = contracts.Select(t => t.OfferId).ToList();

        // The planner returns a null plan when the input is invalid, with an optional reason for
        // the toast. The current UTC time is passed in as its timestamp.
        var (plan, reason) = ExtrasPriceTierPlanner.Plan(o.Kind, snapshot.Config, o.OfferId, prices, wanted, known,
            DateTimeOffset.UtcNow);
        if (plan is null)
        {
            ToastWindow.ShowMessage(this, reason ?? AdminText.ErrorValidation, true);
            return;
        }

        if (!plan.HasChanges)
        {
            ToastWindow.ShowMessage(this, ExtrasTierTexts.NoChanges);
            return;
        }

        var entityKind = o.Kind == ExtrasOfferKind.Growth ? ExtrasTexts.Growth : ExtrasTexts.Carcass;
        if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminUi_ExtrasTier_ConfirmTitle"),
                ExtrasPriceTierPlanner.ConfirmationText(plan, entityKind), AdminText.Save, AdminText.Cancel))
        {
            return;
        }

        // The busy flag is set only after the dialog, so declining does not block later saves. A
        // second click during the await returns at the top. The finally resets the flag on
        // success, cancellation or an exception.
        _extrasBusy = true;
        (string Message, bool IsError, bool TiersChanged) result;
        try
        {
            // The overload taking the host performs the write. It returns the toast text, an error
            // flag and whether the tier set changed.
            result = await SaveExtrasTiersAsync(host, o, plan);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _extrasBusy = false;
        }

        var (message, isError, refreshShop) = result;
        // An empty message means there is nothing to report, so no toast is shown and nothing is
        // redrawn.
        if (message.Length == 0)
        {
            return;
        }

        ToastWindow.ShowMessage(this, message, isError);
        // If the user left the Shop tab during the await, the toast still appears but no view is
        // redrawn over the other tab.
        if (_tab != "Shop")
        {
            return;
        }

        // A changed tier set needs a forced shop reload. Otherwise the extras view is only redrawn
        // from the data it already holds.
        if (refreshShop)
        {
            RenderExtrasShop(forceRefresh: true);
        }
        else
        {
            RenderExtrasView();
        }
    }

    private async Task ReopenExtrasTiersAsync(AdminExtrasOfferDto o, ExtrasConfigSnapshot latest)
    {
        // The editor state is set before the mirror update is awaited. Any render that runs
        // meanwhile reopens the editor on the latest snapshot. The cached overview is replaced
        // only when the mirror call returns a value, and this method draws nothing itself.
        _extrasTiers = new ExtrasTierEditorState(o.OfferId, latest);
        var mirror = await _api.UpdateExtrasMirrorAsync(
            new ExtrasMirrorUpdateDto(_context.AldaDexServerId, latest.Growth, latest.Carcass),
            _closed.Token);
        if (mirror.Value is { } overview)
        {
            _extras = overview;
        }
    }

    /// <summary>OBS-III-07-03: a failed tiered save reads as a sentence, never a bare code.</summary>
    internal static string ExtrasTierErrorText(string? code) =>
        code switch
        {
            "capability_unavailable" or "session_missing" or "online_required" or "action_rejected"
                or "server_context_mismatch" or "target_invalid" or "validation_failed"
                or "permission_denied" or "unexpected_response" or "network_error"
                or "read_state_missing" => DescribeAdminWriteError(code),
            "" or null => AdminText.ErrorRejected,
            _ => Loc.F("AdminUi_ExtrasTier_AldaDexCode", code),
        };

    /// <summary>
    /// Garage admin needs both a session host and access to the Garage area. Without them only the
    /// read-only list is shown.
    /// </summary>
    private bool GarageAdminAvailable => AdminSessionHost is not null && Allowed(AdminArea.Garage);

    private void RenderGarage()
    {
        // The garage view renders nothing until a player bundle with a Steam id is loaded.
        if (_bundleSteamId is not { } steamId)
        {
            return;
        }

        // Without the add-dino capability the mode is forced back to "existing", so a stale "add"
        // selection cannot show a tab that is no longer offered.
        var canCreate = AdminSessionHost is not null && CanWrite(AdminCapability.AddPlayerGarageDino);
        if (!canCreate)
        {
            _garageMode = "existing";
        }

        // The header count prefers the admin state when it belongs to this player, then the cached
        // slot count, then 0.
        var count = _garageAdmin is not null && _garageAdminFor == steamId
            ? _garageAdmin.Dinos.Count
            : _cachedGarage?.Slots.Count ?? 0;
        SectionHeader(string.Format(AdminText.GarageTitle, count), AdminText.GarageSubtitle);

        var modes = new List<(string Mode, string Label)> { ("existing", AdminPanelWindow.GarageTexts.TabExisting) };
        if (canCreate)
        {
            modes.Add(("add", AdminPanelWindow.GarageTexts.TabAdd));
        }

        CurrentTarget.Children.Add(Segments(modes, _garageMode, mode =>
        {
            // Clicking the mode that is already active is ignored, which avoids a redundant
            // redraw.
            if (_garageMode == mode)
            {
                return;
            }

            _garageMode = mode;
            RenderTab();
        }));

        if (_garageMode == "add")
        {
            AppendGarageAddSection(steamId);
            return;
        }

        // A load starts fire-and-forget when the loaded state belongs to another player and no
        // load is running. LoadGarageAdminAsync sets _garageAdminLoading before its first await,
        // so the check just below already shows the Loading hint on this same pass.
        if (GarageAdminAvailable && _garageAdminFor != steamId && !_garageAdminLoading)
        {
            _ = LoadGarageAdminAsync(steamId);
        }

        if (GarageAdminAvailable && _garageAdmin is { } state && _garageAdminFor == steamId)
        {
            RenderGarageAdmin(steamId, state);
            return;
        }

        if (GarageAdminAvailable && _garageAdminLoading)
        {
            Hint(AdminPanelWindow.GarageTexts.Loading);
        }
        else if (GarageAdminAvailable && _garageAdminError is { } stateError)
        {
            InlineError(stateError, (AdminText.Retry, () =>
            {
                // Clearing _garageAdminFor makes the load condition above true again on the
                // redraw, which is what performs the retry.
                _garageAdminFor = null;
                RenderTab();
            }));
        }
        else
        {
            if (!GarageAdminAvailable)
            {
                Hint(AdminPanelWindow.GarageTexts.ReadOnlyHint);
            }
        }

        // Every path that does not reach RenderGarageAdmin ends with the read-only slot list below
        // the hint or error.
        RenderGarageReadOnly();
    }

    private async Task LoadGarageAdminAsync(string steamId, bool render = true)
    {
        if (AdminSessionHost is not { } host)
        {
            return;
        }

        // Example: load A takes version 1, then load B takes version 2. When A finishes, 1 != 2,
        // so its result is dropped. Its finally also leaves _garageAdminLoading set, because B
        // still owns it.
        var version = ++_garageAdminVersion;
        _garageAdminLoading = true;
        try
        {
            var (state, reason) = await host.ReadGarageAdminStateAsync(steamId, _closed.Token);
            if (version != _garageAdminVersion || _closed.IsCancellationRequested)
            {
                return;
            }

            _garageAdminFor = steamId;
            _garageAdmin = state;
            // A null state becomes an error text. When a reason code is returned, the generic
            // failure is followed by its description in parentheses.
            _garageAdminError = state is null
                ? reason is null
                    ? AdminPanelWindow.GarageTexts.LoadFailed
                    : $"{AdminPanelWindow.GarageTexts.LoadFailed} ({DescribeAdminWriteError(reason)})"
                : null;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            if (version == _garageAdminVersion)
            {
                _garageAdminLoading = false;
            }
        }

        // The redraw happens only if the Garage tab is still open and the same player is both the
        // bundled and the selected one. A caller can suppress it with render: false.
        if (render && _tab == "Garage" && _bundleSteamId == steamId && Selected == steamId)
        {
            RenderTab();
        }
    }

    /// <summary>Garage inspection (§10.2): the remote slot list (ground truth) or its unavailability.</summary>
    private void RenderGarageReadOnly()
    {
        if (_cachedGarage is not { } g)
        {
            EmptyState(AdminText.DataUnavailable, _garageError ?? AdminText.UnknownError, "");
            return;
        }

        if (g.Slots.Count == 0)
        {
            EmptyState(AdminPanelWindow.GarageTexts.NoDinos, AdminPanelWindow.GarageTexts.NoDinosHint, "");
            return;
        }

        // If the slot list shrank since the last selection, the index falls back to the first slot
        // so the lookup below stays in range.
        if (_garageSelected >= g.Slots.Count)
        {
            _garageSelected = 0;
        }

        (string, GridLength)[] cols =
        [
            (AdminText.Species, new GridLength(1, GridUnitType.Star)),
            (AdminText.Growth, new GridLength(90)),
            (AdminText.Gender, new GridLength(96)),
        ];
        TableHeader(cols);
        for (var i = 0; i < g.Slots.Count; i++)
        {
            // In a C# for loop the variable i is shared across iterations. The click handler
            // therefore captures this per-iteration copy instead of the final value of i.
            var index = i;
            var s = g.Slots[i];
            TableRow(cols,
            [
                Cell(s.Species is { Length: > 0 } ? AldaDexSpecies.Display(s.Species) : s.Id, strong: true),
                Cell(s.Growth is { } growth ? PercentText(growth * 100) : null),
                Cell(AdminText.GenderLabel(s.Gender), muted: true),
            ], () =>
            {
                _garageSelected = index;
                RenderTab();
            }, i == _garageSelected);
        }

        // The mutation pills belong to the selected slot only, and only the names RealMutations
        // returns are shown.
        var mutations = AldaDexMutationCatalog.RealMutations(g.Slots[_garageSelected].MutationNames);
        Caption(AdminText.SectionMutations, 16);
        if (mutations.Count == 0)
        {
            Line(AdminText.NoMutations);
        }
        else
        {
            var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var m in mutations)
            {
                panel.Children.Add(Pill(m, ResBrush("AdminBodyTextBrush"), null));
            }

            CurrentTarget.Children.Add(panel);
        }
    }

    /// <summary>Garage inventory (OBS-III-05-C): a left inventory list drives the detail column.</summary>
    private void RenderGarageAdmin(string steamId, GarageAdminState state)
    {
        if (state.Dinos.Count == 0)
        {
            EmptyState(AdminPanelWindow.GarageTexts.NoDinos, AdminPanelWindow.GarageTexts.NoDinosHint, "");
            return;
        }

        // The selection resets to the first dino when none is set or when the selected id is no
        // longer in the list, for example after a reload.
        if (_garageSelectedId is null || state.Dinos.All(d => d.Id != _garageSelectedId))
        {
            _garageSelectedId = state.Dinos[0].Id;
        }

        var columns = new ColumnsPanel { MinColumnWidth = 320, ColumnGap = S6 };
        var listColumn = new StackPanel();
        var detailColumn = new StackPanel();
        columns.Children.Add(listColumn);
        columns.Children.Add(detailColumn);
        CurrentTarget.Children.Add(columns);

        // listColumn is pushed onto _cardTargets for the inventory table and then swapped for
        // detailColumn. The detail push is popped in finally, so an exception in the detail render
        // still leaves the stack balanced.
        _cardTargets.Push(listColumn);

        (string, GridLength)[] cols =
        [
            (AdminText.Species, new GridLength(1, GridUnitType.Star)),
            (AdminText.Growth, new GridLength(70)),
            (AdminText.Gender, new GridLength(84)),
            (AdminPanelWindow.GarageTexts.Parked, new GridLength(84)),
        ];
        TableHeader(cols);
        foreach (var d in state.Dinos)
        {
            var id = d.Id;
            // Only mutations that RealMutations keeps from d.Active are counted. A count of 0 adds
            // no suffix to the species label.
            var active = AldaDexMutationCatalog.RealMutations(d.Active).Count;
            var species = AldaDexSpecies.Display(d.Species)
                + (d.IsPrimeElder ? " · Prime" : "")
                + (active > 0 ? " · " + Loc.F("AdminUi_Garage_MutationCount", active) : "");
            TableRow(cols,
            [
                Cell(species, strong: true),
                Cell(d.Growth is { } growth ? PercentText(growth * 100) : null),
                Cell(AdminText.GenderLabel(d.Gender), muted: true),
                Cell(d.ParkedAt is { } at ? at.ToLocalTime().ToString("dd.MM.yyyy",
                    CultureInfo.GetCultureInfo("de-DE")) : null, muted: true),
            ], () =>
            {
                _garageSelectedId = id;
                RenderTab();
            }, id == _garageSelectedId);
        }

        _cardTargets.Pop();
        _cardTargets.Push(detailColumn);
        try
        {
            // First finds a match because _garageSelectedId was reset above to an id that exists
            // in state.Dinos.
            RenderGarageDinoDetail(steamId, state, state.Dinos.First(d => d.Id == _garageSelectedId));
        }
        finally
        {
            _cardTargets.Pop();
        }
    }
}
