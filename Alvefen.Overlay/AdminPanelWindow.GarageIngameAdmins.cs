/*
 * Renders two admin panel sections: the detail editor for a parked garage dino, and the in-game
 * admin list for team members. Garage edits parse the text boxes, compare them with the dino
 * captured at render time, validate them and send them through AdminSessionHost.
 * AfterGarageWriteAsync then reloads the garage state and runs a predicate to check whether the
 * change really landed. The in-game admin page loads the staff page, agent status and manual list
 * together and drops stale results through a version counter. Every write first re-checks that
 * Selected and _bundleSteamId still equal the steamId captured when the view was built.
 */
using System.Windows.Media;
using BrushColor = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Ellipse = System.Windows.Shapes.Ellipse;
using FontFamily = System.Windows.Media.FontFamily;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Separator = System.Windows.Controls.Separator;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>Renders the opened dino's detail: summary fields, editable values and mutations.</summary>
    private void RenderGarageDinoDetail(string steamId, GarageAdminState state, GarageAdminDino dino)
    {
        string name = AldaDexSpecies.Display(dino.Species);
        SectionHeader(name,
            $"{AdminText.GenderLabel(dino.Gender)} · {GarageTexts.Parked} "
            + (dino.ParkedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")) ?? "—"));

        // Value edits and mutation edits are gated separately: values need state.CanEdit,
        // mutations need state.CanAdminGarage, and each also needs its own write capability.
        bool canEdit = state.CanEdit && CanWrite(AdminCapability.EditGarageDino);
        bool canMutations = state.CanAdminGarage && CanWrite(AdminCapability.EditGarageDinoMutations);
        if (canEdit || canMutations)
            Hint(GarageTexts.AppliesOnRestore);

        // Growth uses scale 100 and the vitals use scale 1; TryParseGarageEdit passes the same
        // factors to ChangedScaledValue, so display and diff use matching units.
        var growth = AdminNumber.Numeric(InputBox(ScaledValueText(dino.Growth, 100), 96));
        var health = AdminNumber.Numeric(InputBox(ScaledValueText(dino.Health, 1), 110));
        var hunger = AdminNumber.Numeric(InputBox(ScaledValueText(dino.Hunger, 1), 110));
        var thirst = AdminNumber.Numeric(InputBox(ScaledValueText(dino.Thirst, 1), 110));
        // Without edit rights the boxes are disabled rather than hidden, so the current values
        // stay readable.
        foreach (TextBox box in new[] { growth, health, hunger, thirst })
            box.IsEnabled = canEdit;

        Caption(GarageTexts.Progression, 8);
        FieldRow(Field(AdminText.GrowthPercent, growth, "1–100"));
        Caption(GarageTexts.Vitals, 8);
        FieldRow(
            Field(GarageTexts.Health, health, null),
            Field(GarageTexts.Hunger, hunger, dino.MaxHunger is { } hungerMax ? string.Format(GarageTexts.Max, Math.Round(hungerMax)) : null),
            Field(GarageTexts.Thirst, thirst, dino.MaxThirst is { } thirstMax ? string.Format(GarageTexts.Max, Math.Round(thirstMax)) : null));

        if (canEdit)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // Discard restores the boxes from the dino captured when this view was rendered, not
            // from a fresh server read.
            actions.Children.Add(StyledButton(GarageTexts.Discard, "AdminSecondaryButtonStyle",
                () => ResetGarageValues(dino, growth, health, hunger, thirst)));
            // The box texts are read inside the lambda, so Save uses what is typed at click time.
            actions.Children.Add(ApplyButton(GarageTexts.Save, () => SaveGarageValuesAsync(steamId, dino, growth.Text, health.Text, hunger.Text, thirst.Text), "AdminPrimaryButtonStyle"));
            CurrentTarget.Children.Add(actions);
        }

        Caption(GarageTexts.Mutations, 24);
        // ToEditorGroups returns null when a group holds more slots than the editor supports, and
        // reports that group's index and slot count through the out parameters.
        var mutationsGroups = AldaDexMutationCatalog.ToEditorGroups(
            new MutationGroups(dino.Active, dino.Parent, dino.ElderA, dino.ElderB),
            out int overflowGroup, out int overflowSlots);
        // A row with more mutations than three groups cannot be edited group-wise — showing only the
        // first three silently would drop the rest on save. Read-only, with a notice instead.
        if (canMutations && mutationsGroups == null)
            CurrentTarget.Children.Add(WarningBox(string.Format(AdminText.MutationsGroupOverflow,
                MutationSlotsEditor.GroupLabels[overflowGroup], overflowSlots)));

        // Without the right, or when the groups overflow, control falls to the read-only list in
        // the else branch.
        if (canMutations && mutationsGroups != null)
        {
            var editor = new MutationSlotsEditor(state.Mutations, mutationsGroups, MutationSlotsEditor.Mode.LiveEdit);
            CurrentTarget.Children.Add(editor);
            Hint(AdminText.MutationsStageHint);

            // A null elder type means nothing is picked yet, and saving mutations is refused until
            // one is chosen.
            string? elderType = AdminEditRules.DefaultGarageElderType(dino);
            var elderHost = new ContentControl();
            // Each pick rebuilds the segment control so the highlighted segment follows elderType,
            // and clears any earlier "required" error on the field.
            void RenderElder()
            {
                elderHost.Content = Segments(AdminText.ElderTypes, elderType ?? "", picked =>
                {
                    elderType = picked;
                    AdminFieldError.Show(elderHost, null);
                    RenderElder();
                });
            }
            RenderElder();
            // The note is chosen once from the initial default and does not change when a type is
            // picked later.
            CurrentTarget.Children.Add(Field(GarageTexts.Elder, elderHost,
                elderType is null ? GarageTexts.ElderRequiredNote : GarageTexts.FrailNote));

            CurrentTarget.Children.Add(ApplyButton(GarageTexts.SaveMutations,
                async () =>
                {
                    // Checks run in order: editor contents, elder pick, selection, capability;
                    // only then is the write sent.
                    if (!editor.TryGetGroups(out var groups, out var problem))
                    {
                        ToastWindow.ShowMessage(this, problem ?? AdminText.InvalidValue, true);
                        return;
                    }
                    if (elderType is not { } pickedElder)
                    {
                        AdminFieldError.Show(elderHost, GarageTexts.ElderRequired);
                        ToastWindow.ShowMessage(this, GarageTexts.ElderRequired, true);
                        return;
                    }
                    // The click can come long after render, so the player must still be selected
                    // and still own the loaded bundle.
                    if (Selected != steamId || _bundleSteamId != steamId)
                    {
                        ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                        return;
                    }
                    if (!Guard(AdminCapability.EditGarageDinoMutations)) return;

                    var runtimeResult = await AdminSessionHost!.EditGarageDinoMutationsAsync(steamId, dino.Id, groups.Active, groups.Parent, groups.ElderA, groups.ElderB, pickedElder, _closed.Token);
                    // Counts as applied only if the reloaded garage still has a dino with this Id
                    // and its groups and elder type match what was sent.
                    await AfterGarageWriteAsync(steamId, runtimeResult, after =>
                        after.Dinos.FirstOrDefault(d => d.Id == dino.Id) is { } saved
                        && AdminEditRules.GarageMutationsApplied(saved, groups, pickedElder));
                }, "AdminPrimaryButtonStyle"));
        }
        else
        {
            // All four groups are flattened, empty slots dropped and duplicates removed, so a
            // mutation found in several groups shows once and its group is not shown.
            var list = dino.Active.Concat(dino.Parent).Concat(dino.ElderA).Concat(dino.ElderB)
                .Where(m => !AldaDexMutationCatalog.IsEmptySlot(m)).Distinct().ToList();
            if (list.Count == 0)
                Line(AdminText.NoMutations, false);
            else
            {
                var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
                foreach (string m in list)
                    wrap.Children.Add(Pill(m, ResBrush("AdminBodyTextBrush"), null));
                CurrentTarget.Children.Add(wrap);
            }
        }

        if (CanWrite(AdminCapability.DeletePlayerGarageDino))
        {
            Caption(GarageTexts.Danger, 24);
            // The delete reason is optional and capped at 256 characters.
            var reason = InputBox("", PaletteFieldWidth);
            reason.MaxLength = 256;
            CurrentTarget.Children.Add(Field(GarageTexts.DeleteReason, reason, null));
            var del = StyledButton(GarageTexts.DeleteButton, "AdminDangerButtonStyle",
                () => DeleteGarageDinoAsync(steamId, dino, reason.Text ?? ""));
            del.HorizontalAlignment = HorizontalAlignment.Left;
            CurrentTarget.Children.Add(del);
        }
    }

    /// <summary>
    /// Works synchronously and returns an already completed Task so it fits the button's async
    /// callback.
    /// </summary>
    private static Task ResetGarageValues(GarageAdminDino dino, TextBox growth, TextBox health, TextBox hunger, TextBox thirst)
    {
        growth.Text = ScaledValueText(dino.Growth, 100);
        health.Text = ScaledValueText(dino.Health, 1);
        hunger.Text = ScaledValueText(dino.Hunger, 1);
        thirst.Text = ScaledValueText(dino.Thirst, 1);
        return Task.CompletedTask;
    }

    internal static bool TryParseGarageEdit(GarageAdminDino dino, string growthText, string healthText,
        string hungerText, string thirstText, out GarageDinoEdit edit)
    {
        // The out value is set to an all-null edit first, so it is assigned even when parsing
        // fails.
        edit = new GarageDinoEdit(null, null, null, null);
        // A single unparseable field rejects the whole edit, and nothing is sent.
        if (!TryParseOptionalNumber(growthText, out double? growth)
            || !TryParseOptionalNumber(healthText, out double? health)
            || !TryParseOptionalNumber(hungerText, out double? hunger)
            || !TryParseOptionalNumber(thirstText, out double? thirst))
            return false;

        // Each parsed value is compared with the dino's current value at the display scale; the
        // caller checks IsEmpty to tell whether anything changed.
        edit = new GarageDinoEdit(
            ChangedScaledValue(growth, dino.Growth, 100),
            ChangedScaledValue(health, dino.Health, 1),
            ChangedScaledValue(hunger, dino.Hunger, 1),
            ChangedScaledValue(thirst, dino.Thirst, 1));
        return true;
    }

    private async Task SaveGarageValuesAsync(string steamId, GarageAdminDino dino, string growthText, string healthText,
        string hungerText, string thirstText)
    {
        if (!TryParseGarageEdit(dino, growthText, healthText, hungerText, thirstText, out var edit))
        {
            ToastWindow.ShowMessage(this, AdminText.InvalidValue, true);
            return;
        }
        // No change is an information toast, not an error.
        if (edit.IsEmpty)
        {
            ToastWindow.ShowMessage(this, GarageTexts.NothingChanged);
            return;
        }
        // Range and consistency rules are checked against the dino before any network call; a
        // non-null message stops the save.
        string? problem = AdminEditRules.ValidateGarageEdit(edit, dino);
        if (problem != null)
        {
            ToastWindow.ShowMessage(this, problem, true);
            return;
        }

        // If the selection changed or is not the bundle the opened dino belongs to, ask the user to
        // reload instead of writing a player they did not pick.
        if (Selected != steamId || _bundleSteamId != steamId)
        {
            ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
            return;
        }
        // Guard runs last so the capability is checked immediately before the write.
        if (!Guard(AdminCapability.EditGarageDino)) return;

        AdminActionResult result = await AdminSessionHost!.EditGarageDinoAsync(steamId, dino.Id, edit, _closed.Token);
        // Verification looks the dino up again by Id in the reloaded state; a missing dino counts
        // as not applied.
        await AfterGarageWriteAsync(steamId, result, after =>
        {
            GarageAdminDino? d = after.Dinos.FirstOrDefault(x => x.Id == dino.Id);
            return d is not null && AdminEditRules.GarageEditApplied(edit, d);
        });
    }

    private async Task DeleteGarageDinoAsync(string steamId, GarageAdminDino dino, string reason)
    {
        // Growth is shown as a percent, for example 0.5 becomes PercentText(50); missing growth
        // shows a dash.
        string growth = dino.Growth is { } g ? PercentText(g * 100) : "—";
        // Uses the cached player name when one exists, otherwise the steam id.
        string player = _cachedDetail?.Name ?? steamId;
        bool confirmed = ConfirmDialogWindow.Ask(this,
            GarageTexts.DeleteTitle,
            string.Format(GarageTexts.DeleteText, AldaDexSpecies.Display(dino.Species), growth, player),
            GarageTexts.DeleteButton, AdminText.Cancel);
        if (!confirmed)
            return;

        // Re-guard after the modal is closed: selection may have changed while it was open.
        if (Selected != steamId || _bundleSteamId != steamId)
        {
            ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
            return;
        }
        if (!Guard(AdminCapability.DeletePlayerGarageDino)) return;

        // A blank or whitespace-only reason is sent as null rather than as an empty string.
        AdminActionResult result = await AdminSessionHost!.DeletePlayerGarageDinoAsync(steamId, dino.Id,
            string.IsNullOrWhiteSpace(reason) ? null : reason, _closed.Token);
        // The delete counts as applied when no dino with this Id remains in the reloaded garage.
        await AfterGarageWriteAsync(steamId, result, after => after.Dinos.All(d => d.Id != dino.Id), GarageTexts.Deleted);
    }

    /// <summary>
    /// Shared aftermath of a Garage write: on success, reload the state and check that the change
    /// actually applied; otherwise toast the error.
    /// </summary>
    private async Task AfterGarageWriteAsync(string steamId, AdminActionResult result,
        Func<GarageAdminState, bool> applied, string? successText = null)
    {
        successText ??= GarageTexts.Saved;
        // On failure nothing is reloaded, and only the described error code is shown.
        if (!result.Success)
        {
            ToastWindow.ShowMessage(this, DescribeActionError(result.ErrorCode), true);
            return;
        }

        // Reloads the garage for this player so the predicate can compare against server state.
        await LoadGarageAdminAsync(steamId, false);
        // If the loaded state belongs to another player after the reload, ok is false and the
        // not-applied toast is shown.
        bool ok = _garageAdminFor == steamId && _garageAdmin is { } after && applied(after);
        ToastWindow.ShowMessage(this, ok ? successText : GarageTexts.NotApplied, !ok);
        _bundleFresh = true;
        // The view is re-rendered only while the Garage tab still shows this player's bundle.
        if (_tab == "Garage" && _bundleSteamId == steamId)
            RenderTab();
    }

    /// <summary>True when the alvefen:ManageNativeGameAdmins staff permission is granted and the policy allows it.</summary>
    private bool CanManageIngameAdmins => AlvefenAdminCapabilities.CanManageIngameAdmins(_context.IsServerOwner, _context.StaffPermissions ?? Array.Empty<string>()) && PolicyAllows("alvefen:ManageNativeGameAdmins");

    /// <summary>Opens the "In-Game-Admins" section: loads the team members and their current granted status.</summary>
    private void RenderIngameAdmins()
    {
        // Clears tracked row states and cached page data, so a refresh also drops old Updating or
        // Error markers.
        _ingameAdminRowState.Clear();
        _ingameAdminPage = null;
        _ingameAdminManual = null;
        _ingameAdminManualError = null;
        ClearRoot();
        PageHeader(IngameAdminTexts.Title, IngameAdminTexts.Subtitle, IngameAdminRefreshButton());
        Hint(IngameAdminTexts.Hint);
        LoadingRows(4, 38);
        // Fire-and-forget; the loader checks the version and tab itself before drawing anything.
        _ = LoadIngameAdminsAsync();
    }

    private async Task LoadIngameAdminsAsync()
    {
        // Each load increments the counter; an older load that finishes later sees a mismatch and
        // draws nothing.
        int version = ++_ingameAdminsVersion;
        if (_ownerMode)
        {
            await ShowOwnerModeIngameAdminsAsync(version);
            return;
        }
        // The agent status and manual-list reads start before the staff page is awaited, so all
        // three run at the same time.
        var statusRead = _api.GetIngameAdminGameAgentAsync(_closed.Token);
        var manualRead = StartIngameAdminManualRead();
        var host = AdminSessionHost;
        (AldaDexStaffPageState? Page, string? Error) read;
        // Without a session the page stays null, and the NoSession message is chosen below.
        if (host == null) read = (null, null);
        else
        {
            try
            {
                read = await host.ReadStaffPageStateAsync(_closed.Token);
            }
            catch (OperationCanceledException) { return; }
        }
        // A missing agent is not an error in the panel: it only hides the agent hint.
        try
        {
            // Any failure reading the agent status only clears the agent hint.
            _ingameAdminAgent = (await statusRead).Value;
        }
        catch (Exception)
        {
            _ingameAdminAgent = null;
        }
        // The manual-administration list is independent of the game session: load it even
        // without one, so a planned grant can still be prepared.
        try { await ApplyIngameAdminManualReadAsync(manualRead); }
        catch (OperationCanceledException) { return; }
        // Checked after every await: the load must still be current, the Team tab open and the
        // window not closing.
        if (version != _ingameAdminsVersion || _tab != "Team" || _closed.IsCancellationRequested) return;
        _ingameAdminPage = read.Page;
        if (AdminSessionHost == null)
        {
            ShowIngameAdmins(null, IngameAdminTexts.NoSession);
            return;
        }
        ShowIngameAdmins(read.Page, IngameAdminTexts.ReadFailed);
        // The staff mirror is published only when the page read returned a page.
        if (read.Page is { } fresh) await TryPublishStaffMirrorAsync(fresh);
    }

    private Button IngameAdminRefreshButton()
    {
        var refreshButton = new Button { Content = IngameAdminTexts.Refresh, Style = Res("AdminSecondaryButtonStyle"), IsEnabled = !_ingameAdminBusy };
        // The handler re-checks busy because the button may have been created before a change
        // started.
        refreshButton.Click += (_, _) => { if (!_ingameAdminBusy) RenderIngameAdmins(); };
        return refreshButton;
    }

    private void ShowIngameAdmins(AldaDexStaffPageState? page, string? error)
    {
        ClearRoot();
        PageHeader(IngameAdminTexts.Title, IngameAdminTexts.Subtitle, IngameAdminRefreshButton());
        Hint(IngameAdminTexts.Hint);
        string? agentLine = IngameAdminTexts.AgentLine(_ingameAdminAgent);
        if (agentLine != null)
            Hint(agentLine);
        // When the page could not be read, an error with a retry action is shown, but the manual
        // and migration sections still render.
        if (page == null)
        {
            InlineError(error ?? IngameAdminTexts.ReadFailed, (AdminText.Retry, () => RenderIngameAdmins()));
            RenderIngameAdminManual();
            RenderIngameAdminMigration();
            return;
        }

        // A page-wide block reason shows a warning and also removes every action button
        // (IngameAdminActionCell returns null).
        string? pageBlock = IngameAdminFlow.PageBlockReason(page, IsAldaDexOwner,
            CanWrite(AdminCapability.SetMemberIngameAdmin));
        if (pageBlock != null)
            CurrentTarget.Children.Add(WarningBox(pageBlock));

        if (page.Members.Count == 0)
            EmptyState(IngameAdminTexts.NoTeam, IngameAdminTexts.NoTeamText, "");
        else
        {
            var cols = new[] { (IngameAdminTexts.ColName, new GridLength(1.4, GridUnitType.Star)),
                (IngameAdminTexts.ColRole, new GridLength(1.0, GridUnitType.Star)),
                (IngameAdminTexts.ColStatus, new GridLength(1.3, GridUnitType.Star)),
                (IngameAdminTexts.ColAction, new GridLength(110)) };
            TableHeader(cols);
            // Members are sorted by name, falling back to Id, case-insensitive in the current
            // culture.
            foreach (var member in page.Members.OrderBy(m => m.Name ?? m.Id, StringComparer.CurrentCultureIgnoreCase))
                TableRow(cols, new UIElement?[] { Cell(member.Name, true), Cell(member.RoleName, false, false, true), IngameAdminStatusCell(member), IngameAdminActionCell(member, pageBlock) });
        }
        RenderIngameAdminManual();
        RenderIngameAdminMigration();
    }

    private UIElement IngameAdminStatusCell(AldaDexStaffPageMember member)
    {
        // A tracked row state, such as Updating or Error, takes precedence over the status read
        // from the page.
        var status = _ingameAdminRowState.TryGetValue(member.Id, out var tracked)
            ? tracked : IngameAdminFlow.StatusOf(member);
        var kind = status switch
        {
            IngameAdminRowStatus.Active => BadgeKind.Enabled,
            IngameAdminRowStatus.ViaPerms => BadgeKind.Accent,
            IngameAdminRowStatus.Updating => BadgeKind.Warning,
            IngameAdminRowStatus.Error => BadgeKind.Danger,
            _ => BadgeKind.Neutral,
        };
        var badge = StatusBadge(kind, IngameAdminFlow.StatusText(status));
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        if (status == IngameAdminRowStatus.ViaPerms) badge.ToolTip = IngameAdminTexts.ViaPerms;
        return badge;
    }

    private UIElement? IngameAdminActionCell(AldaDexStaffPageMember member, string? pageBlock)
    {
        if (pageBlock != null) return null;
        // Members whose IngameAdmin is false or unknown get Grant; only a true value offers
        // Revoke.
        bool enable = !(member.IngameAdmin ?? false);
        var button = new Button { Content = enable ? IngameAdminTexts.Grant : IngameAdminTexts.Revoke, Style = Res("AdminSecondaryButtonStyle"), Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
        string? blocked = IngameAdminFlow.MemberBlockReason(member);
        // Disabled while any change is running or when the member is blocked; the tooltip stays
        // visible on the disabled button to explain why.
        button.IsEnabled = blocked == null && !_ingameAdminBusy;
        if (blocked != null)
        {
            button.ToolTip = blocked;
            ToolTipService.SetShowOnDisabled(button, true);
        }
        button.Click += async (_, _) => await ChangeIngameAdminAsync(member, enable);
        return button;
    }

    private async Task ChangeIngameAdminAsync(AldaDexStaffPageMember member, bool enable)
    {
        // Only one change can run at a time; the busy flag also disables every action button.
        if (_ingameAdminBusy) return;
        string who = member.Name ?? Loc.T("AdminUi_Ingame_UnnamedMember");
        bool confirmed = enable
            ? ConfirmDialogWindow.Ask(this, IngameAdminTexts.GrantTitle, IngameAdminTexts.GrantText(who), IngameAdminTexts.Grant, AdminText.Cancel)
            : ConfirmDialogWindow.Ask(this, IngameAdminTexts.RevokeTitle, IngameAdminTexts.RevokeText(who), IngameAdminTexts.Revoke, AdminText.Cancel);
        if (!confirmed) return;
        // Capability is checked after the dialog closes, so a right lost while it was open is
        // caught.
        if (!Guard(AdminCapability.SetMemberIngameAdmin)) return;
        var host = AdminSessionHost;
        if (host == null)
        {
            ToastWindow.ShowMessage(this, IngameAdminTexts.NoSession, true);
            return;
        }

        // The row is marked Updating and the table redrawn so the badge and disabled buttons
        // appear before the network call.
        _ingameAdminBusy = true;
        _ingameAdminRowState[member.Id] = IngameAdminRowStatus.Updating;
        if (_tab == "Team") ShowIngameAdmins(_ingameAdminPage, null);
        IngameAdminChangeOutcome outcome;
        try
        {
            // The flow gets the host's read and set calls as delegates, plus the error describer
            // and report callback.
            var flow = new IngameAdminFlow(
                token => host.ReadStaffPageStateAsync(token),
                (memberId, value, token) => host.SetMemberIngameAdminAsync(memberId, value, token),
                DescribeActionError,
                ReportIngameAdminAsync,
                null);
            outcome = await flow.ChangeAsync(member.Id, enable, _closed.Token);
        }
        catch (OperationCanceledException) { return; }
        finally { _ingameAdminBusy = false; }
        if (_closed.IsCancellationRequested) return;

        // Error stays on the row only when the request was sent and failed; otherwise the tracked
        // state is removed and the status comes from the page again.
        if (outcome.Sent && !outcome.Success)
            _ingameAdminRowState[member.Id] = IngameAdminRowStatus.Error;
        else
            _ingameAdminRowState.Remove(member.Id);
        ToastWindow.ShowMessage(this, outcome.Message, !outcome.Success);

        // Update the panel's own cache from the (verified) read-back instead of forcing a reload round trip.
        _ingameAdminPage = outcome.LastRead;
        if (_tab == "Team")
            ShowIngameAdmins(outcome.LastRead, IngameAdminTexts.ReadFailed);
    }
}
