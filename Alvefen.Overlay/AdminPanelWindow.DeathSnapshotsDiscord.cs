/*
 * Builds the admin panel rows for a player's dead-dino snapshots, runs a restore from one of them,
 * and renders a Discord ticket section for the selected player. Snapshot rows read state kept on
 * the window: the single open details id, the gender and elder choices per snapshot, and the
 * snapshots whose restore is running. Clicks change that state and call RenderTab to redraw.
 * RestoreDeadDinoAsync checks the selection, the capability and the choices, loads catalogs, asks
 * for confirmation, and hands a callback backend to DinoRestoreWorkflow; when the workflow ran, it
 * drops cached snapshot and garage data. Discord options are fetched at idle priority when absent
 * or stale, cached with a timestamp, and drawn into a host panel that the finished fetch refills
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// Appends to CurrentTarget in a fixed order: a header with the summary and status badge, a
    /// warning for Partial, the button row, the gender and elder choices, and the details panel
    /// when open. canRestore gates both the restore button and the choices. Restoring a Partial
    /// snapshot passes garageChecked: true.
    /// </summary>
    private void AppendDeathSnapshotRow(
        string steamId,
        DinoDeathSnapshotDto s,
        bool canRestore)
    {
        var head = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        head.Children.Add(new TextBlock
        {
            Text = DinoRestoreRules.Summary(s),
            Style = Res("AdminValueStyle"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 4),
            TextWrapping = TextWrapping.Wrap,
        });

        // "Available" ist der Normalzustand ohne Hinweis.
        if (s.Status != "Available")
        {
            head.Children.Add(StatusBadge(RestoreTexts.StatusBadgeKind(s.Status),
                RestoreTexts.StatusLabel(s.Status)));
        }

        CurrentTarget.Children.Add(head);

        if (s.Status == "Partial")
        {
            // Shows the server's FailureReason when it has text, and the generic partial hint
            // otherwise.
            CurrentTarget.Children.Add(WarningBox(
                string.IsNullOrWhiteSpace(s.FailureReason) ? RestoreTexts.PartialHint : s.FailureReason!));
        }

        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };

        // _restoreDetailsId holds one id, so only one snapshot shows details at a time. Clicking
        // an open row sets it to null, and clicking another row replaces it. open is captured at
        // render time, and RenderTab redraws so the label flips.
        var open = _restoreDetailsId == s.Id;
        buttons.Children.Add(StyledButton(
            open ? RestoreTexts.HideDetails : RestoreTexts.Details,
            "AdminSecondaryButtonStyle",
            () =>
            {
                _restoreDetailsId = open ? null : s.Id;
                RenderTab();
                return Task.CompletedTask;
            }));

        var canStart = RestoreTexts.CanStart(s.Status);
        // again lets a Partial snapshot be retried even when CanStart rejects its status.
        var again = s.Status == "Partial";
        if (canRestore && (canStart || again))
        {
            var restore = ApplyButton(
                again ? RestoreTexts.RestoreAgain : RestoreTexts.Restore,
                () => RestoreDeadDinoAsync(steamId, s, garageChecked: again),
                "AdminPrimaryButtonStyle");
            // Disabled while this snapshot's restore runs. RestoreDeadDinoAsync checks
            // _restoreInFlight again and refuses with a toast, so a click on a row that is not yet
            // redrawn still does nothing.
            restore.IsEnabled = !_restoreInFlight.Contains(s.Id);
            buttons.Children.Add(restore);
        }

        CurrentTarget.Children.Add(buttons);

        // Wahl nur zeigen, wo sie noch etwas kann: ist ein Wert schon da, wird
        // nichts abgefragt, was es nicht gibt.
        if (canRestore && (canStart || again))
        {
            AppendRestoreChoices(s);
        }

        if (open)
        {
            AppendDeathSnapshotDetails(s);
        }
    }

    /// <summary>
    /// Offers a choice only for a value DinoRestoreRules cannot derive from the snapshot, that is,
    /// when DefaultGender or DefaultElderType is null. Choices are kept per snapshot id as a
    /// (gender, elder) pair. A snapshot without an entry yields the default pair, so the segment
    /// starts unselected.
    /// </summary>
    private void AppendRestoreChoices(DinoDeathSnapshotDto s)
    {
        var (gender, elder) = _restoreChoices.GetValueOrDefault(s.Id);

        if (DinoRestoreRules.DefaultGender(s) == null)
        {
            CurrentTarget.Children.Add(Field(RestoreTexts.Gender,
                Segments(AdminText.Genders.Select(g => (g.Value, g.Label)), gender, v =>
                {
                    // Rebuilds the pair but keeps the other member, so picking a gender does not
                    // discard an earlier elder pick. The redraw then shows the selection.
                    _restoreChoices[s.Id] = (v, _restoreChoices.GetValueOrDefault(s.Id).Item2);
                    RenderTab();
                }),
                RestoreTexts.GenderRequired));
        }

        if (DinoRestoreRules.DefaultElderType(s) == null)
        {
            CurrentTarget.Children.Add(Field(GarageTexts.Elder,
                Segments(AdminText.ElderTypes.Where(e => e.Value != "prime").Select(e => (e.Value, e.Label)), elder,
                v =>
                {
                    _restoreChoices[s.Id] = (_restoreChoices.GetValueOrDefault(s.Id).Item1, v);
                    RenderTab();
                }),
                RestoreTexts.ElderRequired));
        }
    }

    /// <summary>
    /// A read-only panel. Values that are null show the missing text instead.
    /// </summary>
    private void AppendDeathSnapshotDetails(DinoDeathSnapshotDto s)
    {
        BeginPanel(new Thickness(0, 0, 0, S4));
        MetricRow(RestoreTexts.Species, AldaDexSpecies.Display(s.Species));
        MetricRow(RestoreTexts.Growth, PercentText(DinoRestoreRules.GrowthPercent(s)));
        MetricRow(RestoreTexts.Gender, s.Gender == null ? null : AdminText.GenderLabel(s.Gender),
            missing: RestoreTexts.Unknown);

        if (DinoRestoreRules.MutationsUnknown(s))
        {
            MetricRow(RestoreTexts.Mutations, RestoreTexts.MutationsUnknown);
        }
        else
        {
            // Pairs the four mutation groups with GroupLabels by index 0 to 3. A null list shows
            // Unknown. A list with no real mutations after filtering shows NoMutations. Otherwise
            // the real mutations are joined with commas.
            foreach (var (label, list) in new[]
                     {
                         (MutationSlotsEditor.GroupLabels[0], s.Active),
                         (MutationSlotsEditor.GroupLabels[1], s.Parent),
                         (MutationSlotsEditor.GroupLabels[2], s.ElderA),
                         (MutationSlotsEditor.GroupLabels[3], s.ElderB),
                     })
            {
                var real = AldaDexMutationCatalog.RealMutations(list);
                MetricRow(label,
                    list == null ? RestoreTexts.Unknown :
                    real.Count == 0 ? AdminText.NoMutations :
                    string.Join(", ", real));
            }
        }
        MetricRow(RestoreTexts.GroupsComplete, DinoRestoreRules.AllGroupsKnown(s) ? AdminText.Yes : AdminText.No);
        if (!DinoRestoreRules.AllGroupsKnown(s))
        {
            Hint(RestoreTexts.GroupsIncomplete);
        }
        Hint(RestoreTexts.StageInfo);
        // IsPrimeElder true takes precedence. Otherwise, snapshots with elder slots show "unknown"
        // and the rest show "none".
        MetricRow(RestoreTexts.Elder,
            s.IsPrimeElder == true ? RestoreTexts.ElderPrime :
            DinoRestoreRules.HasElderSlots(s) ? RestoreTexts.ElderUnknown : RestoreTexts.ElderNone);
        MetricRow(RestoreTexts.PrimeEligible,
            s.PrimeEligible is bool p ? (p ? AdminText.Yes : AdminText.No) : null,
            missing: RestoreTexts.Unknown);
        // In Ortszeit: sonst zeigt ein später Abend den falschen Kalendertag.
        MetricRow(RestoreTexts.Died, s.DeathAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", RestoreCulture));
        MetricRow(RestoreTexts.Cause, RestoreTexts.CauseLabel(s.DeathCause));
        MetricRow(RestoreTexts.Source, s.Source == "overlay"
            ? RestoreTexts.SourceOverlay : RestoreTexts.SourcePlayers);
        // The failure reason is appended after a dash only for Failed or Partial, and only when it
        // has text.
        MetricRow(RestoreTexts.Status,
            RestoreTexts.StatusLabel(s.Status) +
            (s.Status is "Failed" or "Partial" && !string.IsNullOrWhiteSpace(s.FailureReason)
                ? " – " + s.FailureReason : ""));
        Hint(RestoreTexts.PrimeInfo);
        Line(RestoreTexts.NotRestorable
             + (DinoRestoreRules.MutationsUnknown(s) ? ", " + RestoreTexts.MutationsUnknown : ""));
        EndPanel();
    }

    /// <summary>
    /// No state changes on any early return before the in-flight mark is set. After that, finally
    /// always clears the mark. ran becomes true only once the backend is built, so only attempts
    /// that reach the workflow clear the caches and rerender.
    /// </summary>
    private async Task RestoreDeadDinoAsync(string steamId, DinoDeathSnapshotDto s, bool garageChecked = false)
    {
        // Both values must still match the steamId captured when the row was rendered. The panel
        // may now show another player, or hold a bundle loaded for another player.
        if (Selected != steamId || _bundleSteamId != steamId)
        {
            ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, error: true);
            return;
        }
        if (!Guard(AdminCapability.AddPlayerGarageDino)) return;
        if (_restoreInFlight.Contains(s.Id))
        {
            ToastWindow.ShowMessage(this, AdminText.WriteInProgress, error: true);
            return;
        }
        var (chosenGender, chosenElder) = _restoreChoices.GetValueOrDefault(s.Id);
        // A value derived from the snapshot wins, and the user's choice only fills a gap. Example:
        // a snapshot with a known gender and an unknown elder type uses the snapshot's gender and
        // the chosen elder. With no elder picked, the restore stops with ElderRequired.
        var gender = DinoRestoreRules.DefaultGender(s) ?? chosenGender;
        var elder = DinoRestoreRules.DefaultElderType(s) ?? chosenElder;
        if (gender == null)
        {
            ToastWindow.ShowMessage(this, RestoreTexts.GenderRequired, error: true);
            return;
        }
        if (elder == null)
        {
            ToastWindow.ShowMessage(this, RestoreTexts.ElderRequired, error: true);
            return;
        }

        // Set before the first await, so a second click during the catalog load is refused.
        _restoreInFlight.Add(s.Id);
        var ran = false;
        try
        {
            AdminCatalogs? catalogs;
            try
            {
                // Cancellation through _closed returns silently. Any other failure is treated like
                // missing catalogs and shows the CatalogMissing toast.
                catalogs = await AdminSessionHost.EnsureCatalogsAsync(steamId, force: false, _closed.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                catalogs = null;
            }
            if (catalogs == null || !catalogs.HasSpecies || !catalogs.HasMutations)
            {
                ToastWindow.ShowMessage(this, RestoreTexts.CatalogMissing, error: true);
                return;
            }

            // Eine Spezies, die dieser Server nicht anbietet, wird nicht blind geschrieben.
            var (plan, problem, offered) = DinoRestoreRules.BuildPlan(
                s, gender, elder, catalogs.Species, catalogs.Mutations);
            if (plan == null)
            {
                // offered fills the placeholder for species and mutation problems. Any problem
                // value not listed falls through to ElderRequired.
                var problemText = problem switch
                {
                    DinoRestoreProblem.SpeciesNotInCatalog => string.Format(RestoreTexts.SpeciesNotOffered, offered),
                    DinoRestoreProblem.MutationNotInCatalog => string.Format(RestoreTexts.MutationNotOffered, offered),
                    DinoRestoreProblem.GroupOverflow => RestoreTexts.GroupOverflow,
                    DinoRestoreProblem.GenderRequired => RestoreTexts.GenderRequired,
                    _ => RestoreTexts.ElderRequired,
                };
                ToastWindow.ShowMessage(this, problemText, error: true);
                return;
            }
            // _cachedDetail, wenn er zu diesem Spieler gehört.
            var player = _cachedDetail?.SteamId == steamId
                ? _cachedDetail.Name ?? steamId : steamId;
            // Unknown mutations add the ConfirmMutationsUnknown note. Complete groups add nothing.
            // Incomplete groups add GroupsIncomplete on a new line.
            var uncertaintyNote = DinoRestoreRules.MutationsUnknown(s)
                ? RestoreTexts.ConfirmMutationsUnknown
                : DinoRestoreRules.AllGroupsKnown(s) ? ""
                : "\n" + RestoreTexts.GroupsIncomplete;
            // First throws unless plan.ElderType is listed in AdminText.ElderTypes.
            var body = RestoreTexts.ConfirmText(DinoRestoreRules.Summary(s),
                AdminText.GenderLabel(plan.Gender),
                AdminText.ElderTypes.First(e => e.Value == plan.ElderType).Label,
                player, uncertaintyNote);
            if (garageChecked)
            {
                body = string.Format(RestoreTexts.RestoreAgainQuestion, player) + "\n\n" + body;
            }
            // On cancel, ran is still false, so finally only clears the in-flight mark.
            if (!ConfirmDialogWindow.Ask(
                    this,
                    garageChecked ? RestoreTexts.RestoreAgainTitle : RestoreTexts.ConfirmTitle,
                    body,
                    confirmText: RestoreTexts.ConfirmButton,
                    cancelText: AdminText.Cancel))
            {
                return;
            }

            // Nach dem Dialog: die Auswahl kann sich inzwischen geändert haben.
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, error: true);
                return;
            }

            ToastWindow.ShowMessage(this, RestoreTexts.Running);

            // Aus s, nicht aus dem Server gelesen.
            var reason = "Alvefen: Wiederherstellung nach Tod am {0}"
                .Replace("{0}", s.DeathAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", RestoreCulture));
            // The workflow drives five callbacks. One starts the restore for this snapshot id with
            // the key and garageChecked. One writes the garage dino from the plan's fields and the
            // reason. One reads the garage admin state. One completes the restore with the key,
            // result and failure. The last is the delay.
            var backend = new DinoRestoreBackend(
                (key, ct) => BeginDinoRestoreAsync(steamId, s.Id, key, garageChecked, ct),
                (p, ct) => AdminSessionHost.AddPlayerGarageDinoAsync(steamId, p.Species, p.GrowthPercent,
                    p.Gender, p.Groups.Active, p.Groups.Parent, p.Groups.ElderA, p.Groups.ElderB,
                    p.ElderType, reason, ct),
                async ct => (await AdminSessionHost.ReadGarageAdminStateAsync(steamId, ct)).State,
                (key, result, failure, ct) => CompleteDinoRestoreAsync(steamId, s.Id, key, result, failure, ct),
                DelayAsync);

            // Set before RunAsync, so cancellation or an exception inside the workflow still
            // clears the caches and rerenders in finally.
            ran = true;
            DinoRestoreOutcome outcome;
            try
            {
                // Each attempt gets a new key: a Guid in "N" format, which is 32 hex digits
                // without hyphens. AllGroupsKnown tells the workflow whether the snapshot's group
                // data is complete.
                outcome = await DinoRestoreWorkflow.RunAsync(
                    plan, DinoRestoreRules.AllGroupsKnown(s),
                    Guid.NewGuid().ToString("N"), backend, DescribeActionError, _closed.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            string message;
            // Restored gets the success text plus the workflow message in parentheses. A Partial
            // outcome whose returned snapshot is already Restored gets AlreadyRestored. Everything
            // else shows the outcome's message, or UnknownError. The toast is marked as an error
            // for every kind except Restored, including AlreadyRestored.
            switch (outcome.Kind)
            {
                case DinoRestoreOutcomeKind.Restored:
                    message = string.Format(RestoreTexts.Restored, player)
                              + (outcome.Message != null ? $" ({outcome.Message})" : "");
                    break;
                case DinoRestoreOutcomeKind.Partial when outcome.Snapshot?.Status == "Restored":
                    message = RestoreTexts.AlreadyRestored;
                    break;
                default:
                    message = outcome.Message ?? AdminText.UnknownError;
                    break;
            }
            ToastWindow.ShowMessage(this, message, error: outcome.Kind != DinoRestoreOutcomeKind.Restored);

            // Nur nach Erfolg: nach einem Fehlversuch bleibt die Wahl für den nächsten.
            if (outcome.Kind == DinoRestoreOutcomeKind.Restored)
            {
                _restoreChoices.Remove(s.Id);
            }
        }
        finally
        {
            // Removed before RerenderIfShowing, so the redrawn restore button is enabled again.
            _restoreInFlight.Remove(s.Id);
            if (ran)
            {
                // Serverwahrheit: das Snapshot hat sich geändert, und der Garagenbündel
                // wurde geschrieben, ob mit oder ohne Treffer.
                _deathSnapshotsFor = null;
                _garageAdminFor = null;
                _bundleFresh = true;
                RerenderIfShowing(steamId);
            }
        }
    }

    /// <summary>
    /// Requires team ticket access and the DiscordTicketCreate policy.
    /// </summary>
    private bool CanCreateDiscordTickets()
        => CanUseTeamTickets() && PolicyAllows("alvefen:DiscordTicketCreate");

    /// <summary>
    /// Lädt nur, wenn nichts Gültiges da ist, und blendet die Sektion ein.
    /// </summary>
    private void AppendDiscordTicketForPlayer(OverlayAdminPlayerDto p)
    {
        if (!CanCreateDiscordTickets()) return;

        var host = new StackPanel();
        CurrentTarget.Children.Add(host);
        // Stores the player and the host, so a load that finishes later can refill this same
        // panel.
        _discordSection = (p, host);

        // Loads when there is no entry or the entry is at least DiscordOptionsFreshFor old. Failed
        // results are cached too, so they wait for staleness before a retry.
        if (!_discordForPlayer.TryGetValue(p.SteamId, out var cached) ||
            DateTimeOffset.UtcNow - cached.At >= DiscordOptionsFreshFor)
        {
            LoadDiscordOptions(p.SteamId);
        }

        FillDiscordSection(host, p);
    }

    private void RefreshDiscordSection(string steamId)
    {
        // Returns when no section is registered or it belongs to another player.
        if (_discordSection is not (var p, var host) || p.SteamId != steamId) return;
        // Von einer neueren Karte oder aus dem Panel abgelöst: die
        // weitergereichte Fassung darf in dieses Fenster nicht hinein.
        if (host.Parent is null || Selected != steamId) return;
        FillDiscordSection(host, p);
        SyncPlayerContactCard();
    }

    /// <summary>
    /// Baut die ganze Sektion in einem Zug.
    /// </summary>
    private void FillDiscordSection(StackPanel host, OverlayAdminPlayerDto p)
    {
        // host is pushed for the duration of RenderDiscordSection and popped in finally even if
        // rendering throws, which keeps _cardTargets balanced.
        host.Children.Clear();
        _cardTargets.Push(host);
        try
        {
            RenderDiscordSection(p);
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    private void RenderDiscordSection(OverlayAdminPlayerDto p)
    {
        _discordForPlayer.TryGetValue(p.SteamId, out var cached);
        // Laden: noch keine Antwort da.
        if (!_discordForPlayer.ContainsKey(p.SteamId))
        {
            Caption(Loc.T("AdminDiscordCreate_Section"), 8);
            Hint(Loc.T("AdminDiscordCreate_Checking"));
            return;
        }

        switch (cached.Error)
        {
            // Kein Zugriff: die Sektion bleibt verborgen.
            case { Code: "forbidden" or "http_403" }:
                return;
            // Jeder andere Fehler beendet das Laden: sonst hängt "Checking…" für immer
            // dran und der Fehler bleibt unsichtbar.
            case not null:
                Caption(Loc.T("AdminDiscordCreate_Section"), 8);
                Hint(Loc.T("AdminDiscordCreate_LoadFailed"));
                return;
        }

        // Renders nothing when there is no value and no error, or when the guild is not linked.
        var o = cached.Value;
        if (o == null || o.State == "guild_not_linked") return;

        Caption(Loc.T("AdminDiscordCreate_Section"), 8);

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The create button appears only in the "ready" state. The show button appears whenever an
        // open ticket exists, in any state. The row is added only when it has a button, and the
        // state hint always follows.
        if (o.State == "ready")
        {
            var createButton = new Button
            {
                Content = Loc.T("AdminDiscordCreate_Open"),
                Style = Res("AdminPrimaryButtonStyle"),
                Height = 30, Margin = new Thickness(0, 0, 8, 4),
            };
            AutomationPropertiesHelper(createButton, "AdminDiscordCreateOpen");
            createButton.Click += async (_, _) => await OpenDiscordTicketForPlayerAsync(p);
            actions.Children.Add(createButton);
        }
        if (o.OpenTicket is { } open)
        {
            var showButton = new Button
            {
                Content = Loc.F("AdminDiscordCreate_ShowOpen", open.Number),
                Style = Res("AdminSecondaryButtonStyle"),
                Height = 30, Margin = new Thickness(0, 0, 8, 4),
            };
            AutomationPropertiesHelper(showButton, "AdminDiscordShowOpen");
            showButton.Click += (_, _) => OpenDiscordTicketInTickets(open.Id);
            actions.Children.Add(showButton);
        }
        if (actions.Children.Count > 0) CurrentTarget.Children.Add(actions);

        Hint(DiscordStateText(o));
    }

    /// <summary>
    /// "ready" falls back to "Discord" when no name is known, and adds the AldaDex note when the
    /// link came from there. Unrecognised states read as unavailable.
    /// </summary>
    private string DiscordStateText(OverlayAdminDiscordTicketOptionsDto o) => o.State switch
    {
        "ready" =>
            Loc.F("AdminDiscordCreate_Linked", o.DiscordName ?? "Discord") +
            (o.LinkSource == "aldadex"
                ? " · " + Loc.T("AdminDiscordCreate_LinkedViaAldaDex") : ""),
        "not_linked" =>
            Loc.T("AdminDiscordCreate_NotLinked") + " " + Loc.F("AdminDiscordCreate_NotLinkedHint", _context.ServerName),
        "not_member" =>
            Loc.F("AdminDiscordCreate_NotMember", _context.ServerName),
        _ => Loc.T("AdminDiscordCreate_Unavailable"),
    };

    /// <summary>
    /// HashSet.Add returns false while a load for this player is pending, so overlapping calls
    /// start one request. The work is queued at ApplicationIdle priority.
    /// </summary>
    private void LoadDiscordOptions(string steamId)
    {
        if (!_discordForPlayerLoading.Add(steamId)) return;

        _ = Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
        {
            ApiResult<OverlayAdminDiscordTicketOptionsDto> result;
            try
            {
                // Every exception, cancellation included, becomes an overlay_network failure, so
                // the loading flag is always cleared and an entry is always written.
                result = await _api.GetAdminDiscordTicketOptionsAsync(steamId, _closed.Token);
            }
            catch
            {
                result = ApiResult<OverlayAdminDiscordTicketOptionsDto>.Failure(
                    new ApiError("overlay_network", null, null, null));
            }
            _discordForPlayerLoading.Remove(steamId);
            // Stores the completion time with either the value or the error. RefreshDiscordSection
            // then refills the panel only if it still shows this player.
            _discordForPlayer[steamId] = (
                DateTimeOffset.UtcNow,
                result.Ok ? result.Value : null,
                result.Ok ? null : result.Error);
            RefreshDiscordSection(steamId);
        }));
    }
}
