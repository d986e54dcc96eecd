/*
 * Builds the player page's admin sections and sends their writes: Prime eligibility, live
 * mutations, moderation, warnings, direct messages, balance adjustment and adding a garage dino.
 * Some sections push their own StackPanel onto _cardTargets so that helpers such as Caption, Hint
 * and Field write into it, and pop it before returning; the others use BeginCard/EndCard. Button
 * handlers check their input, ask for confirmation where needed, call Guard for the capability,
 * and then call AdminSessionHost. Most results go through ReportWriteResultAsync, which shows a
 * toast and, after a short wait, reloads the player bundle if the same player is still selected.
 * Prime toggles instead use _characterWriteInFlight to block a second write for the same player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

/* Player page sections and player writes. */
public partial class AdminPanelWindow
{
    /// <summary>
    /// Rounds a finite value to a whole number, with halves going away from zero, and formats it
    /// with the invariant culture. For example, 12.5 gives "13" and 2.4 gives "2". Null, NaN and
    /// infinities give an empty string. NutritionEditValue compares typed text against this same
    /// string to detect an untouched field.
    /// </summary>
    internal static string SupplyPrefill(double? value) =>
        value is { } v && double.IsFinite(v)
            ? Math.Round(v, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// True when any field is either invalid or holds a real change (a non-null edit value), so a
    /// bad entry also counts as an edit. Blank or unchanged fields do not count, and an empty
    /// argument list gives false.
    /// </summary>
    internal static bool NutritionHasEdits(
        params (string Text, double? Current)[] fields) =>
        fields.Any(f =>
            !NutritionEditValue(f.Text, f.Current, out var v) ||
            v != null);

    /// <summary>
    /// Same result as NutritionEditValue, but on invalid text it also marks the box with the
    /// invalid-number field error before returning false.
    /// </summary>
    private static bool TryReadNutritionEdit(
        TextBox box,
        double? current,
        out double? value)
    {
        if (NutritionEditValue(box.Text, current, out value))
        {
            return true;
        }

        AdminFieldError.Show(box, AdminText.InvalidNumberField);
        return false;
    }

    /// <summary>
    /// Three outcomes. It returns true with null when there is nothing to send, false when the text
    /// is not a usable number, and true with the parsed value when there is a real edit. The out
    /// value is cleared first, so a false return also leaves it null.
    /// </summary>
    internal static bool NutritionEditValue(
        string text,
        double? current,
        out double? value)
    {
        value = null;
        // A blank field means "leave as is", not zero.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Rejects text that does not parse, non-finite results and negatives. Zero is accepted.
        if (!TryParseDouble(text, out var d) ||
            !double.IsFinite(d) ||
            d < 0)
        {
            return false;
        }

        // A field still showing its prefill counts as no edit. With current 12.5 the prefill is
        // "13", so " 13 " is trimmed, matches, and yields null. "13.0" does not match by ordinal
        // comparison, so it is sent as 13.
        if (current is { } c &&
            string.Equals(
                SupplyPrefill(c),
                text.Trim(),
                StringComparison.Ordinal))
        {
            return true;
        }

        value = d;
        return true;
    }

    /// <summary>
    /// Draws the Prime block into its own host. Without a character it shows a disabled grant
    /// button and stops. Otherwise it shows eligibility, elder status, progress and any quests,
    /// plus one button that flips eligibility.
    /// </summary>
    private void AppendPrimeSection(string steamId, CharacterDto? character)
    {
        var sectionHost = new StackPanel();
        CurrentTarget.Children.Add(sectionHost);
        _cardTargets.Push(sectionHost);
        Caption(AdminText.PrimeBlock);

        if (character == null)
        {
            Hint(AdminText.PrimeNoCharacter);
            CurrentTarget.Children.Add(new Button
            {
                Content = AdminText.PrimeGrant,
                Style = Res("AdminPrimaryButtonStyle"),
                IsEnabled = false,
                ToolTip = AdminText.PrimeNoCharacter,
                Margin = new Thickness(0, 4, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            });
            // The early return pops here as well, so _cardTargets stays balanced for the sections
            // drawn after this one.
            _cardTargets.Pop();
            return;
        }

        var prime = character.Prime;
        MetricRow(
            AdminText.PrimeEligible,
            prime.Eligible ? AdminText.Yes : AdminText.No,
            prime.Eligible ? BadgeKind.Enabled : BadgeKind.Neutral);
        MetricRow(
            AdminText.PrimeElder,
            prime.IsElder ? AdminText.Yes : AdminText.No,
            prime.IsElder ? BadgeKind.Accent : BadgeKind.Neutral);
        MetricRow(
            AdminText.PrimeProgress,
            $"{prime.Completed} / {prime.Required}");

        var quests = prime.Quests;
        // A null or empty quest list skips the quest caption entirely.
        if (quests is { Count: > 0 })
        {
            Caption(AdminText.PrimeQuests, 8);
            foreach (var quest in quests)
            {
                Line(
                    (quest.Done ? "✓" : "○") + " " +
                        PrimeGoalText.Display(quest.Name));
            }
        }
        Hint(AdminText.PrimeTasksHint);

        // The label and style follow the current state: grant when not eligible, revoke when
        // eligible. The click passes the current value, and RequestPrimeEligibleAsync requests its
        // opposite.
        var makesEligible = !prime.Eligible;
        var primeButton = ApplyButton(
            makesEligible ? AdminText.PrimeGrant : AdminText.PrimeRevoke,
            () => RequestPrimeEligibleAsync(steamId, prime.Eligible),
            makesEligible
                ? "AdminPrimaryButtonStyle"
                : "AdminWarningButtonStyle");
        // Disabled while a Prime write for this player is already running, so a rerender during
        // the write cannot offer a second click.
        primeButton.IsEnabled = !_characterWriteInFlight.Contains(steamId);
        CurrentTarget.Children.Add(primeButton);
        _cardTargets.Pop();
    }

    /// <summary>
    /// Flips Prime eligibility for the selected player. First it checks that the selection and the
    /// loaded bundle both still match, then the capability, and then it reserves the player in
    /// _characterWriteInFlight. The workflow sends the write and reads the character back with
    /// DelayAsync between attempts.
    /// </summary>
    private async Task RequestPrimeEligibleAsync(
        string steamId,
        bool current)
    {
        // Both checks are needed: the visible selection and the loaded bundle must refer to this
        // player. Otherwise the click came from a page that no longer matches.
        if (Selected != steamId || _bundleSteamId != steamId)
        {
            ToastWindow.ShowMessage(
                this,
                AdminText.SelectionChangedAction,
                true);
            return;
        }

        if (!Guard(AdminCapability.SetPrimeEligible))
        {
            // A failed Guard rerenders the page so that buttons reflect the capability state.
            RerenderIfShowing(steamId);
            return;
        }

        // HashSet.Add returns false when the player is already reserved, which is how a concurrent
        // write is detected.
        if (!_characterWriteInFlight.Add(steamId))
        {
            ToastWindow.ShowMessage(
                this,
                AdminText.WriteInProgress,
                true);
            return;
        }

        var makeEligible = !current;
        // The default is never read: the try block either assigns outcome or the method leaves
        // through the catch.
        var outcome = default(PrimeOutcome);
        try
        {
            outcome = await PrimeEligibleWorkflow.RunAsync(
                makeEligible,
                desired => AdminSessionHost.SetPrimeEligibleAsync(
                    steamId,
                    desired,
                    current,
                    _closed.Token),
                FreshCharacterReader(steamId),
                DelayAsync,
                _closed.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from _closed, so the method ends quietly without a toast or
            // readback.
            return;
        }
        finally
        {
            // Released on every exit path, including cancellation and other exceptions, so the
            // player is never left blocked.
            _characterWriteInFlight.Remove(steamId);
        }

        switch (outcome.Kind)
        {
            // A rejection shows the described error and rerenders, and skips the readback below.
            case PrimeOutcomeKind.Rejected:
                ToastWindow.ShowMessage(
                    this,
                    DescribeActionError(outcome.ErrorCode),
                    true);
                RerenderIfShowing(steamId);
                return;
            case PrimeOutcomeKind.Confirmed:
                ToastWindow.ShowMessage(
                    this,
                    makeEligible ? AdminText.PrimeGranted : AdminText.PrimeRevoked,
                    false);
                break;
            // Any other outcome means the write was sent but not yet confirmed by the reads. It
            // still falls through to the readback.
            default:
                ToastWindow.ShowMessage(
                    this,
                    AdminText.PrimeNotYetVisible,
                    true);
                break;
        }

        await ReadbackAfterCharacterWriteAsync(steamId, false);
    }

    /// <summary>
    /// Checks run in a fixed order: mutation catalog ready, player page loaded, player online with
    /// a live editor offered, page known. Only then is the editor shown. Each failed check shows
    /// its own message and closes the card.
    /// </summary>
    private void AppendMutationsSection(string steamId, bool online)
    {
        BeginCard();
        SectionHeader(
            AdminText.SectionMutations,
            AdminText.MutationsReplaceHint);

        // Both loads are started on every render. The checks below only decide what to show while
        // they are pending.
        EnsureCatalogsLoading(steamId);
        EnsurePlayerPageLoading(steamId);
        var catalogs = AdminSessionHost.Catalogs;
        if (catalogs is not { HasMutations: true })
        {
            if (CatalogFailed)
            {
                // Retry is offered only after a catalog failure. Otherwise the card shows loading
                // placeholders.
                InlineError(
                    AdminText.MutationsCatalogUnavailable,
                    (AdminText.Retry, () => RetryCatalogs(steamId, true)));
            }
            else
            {
                Help(AdminText.MutationsLoading);
                LoadingRows(2);
            }
            EndCard();
            return;
        }

        if (PlayerPageLoading(steamId))
        {
            Help(AdminText.MutationsCurrentLoading);
            LoadingRows(1);
            EndCard();
            return;
        }

        var page = FreshPlayerPage(steamId);
        // The property pattern does not match a null page. So when online with no page, this
        // branch is skipped and the null page reaches the "current unknown" error below.
        if (!online || page is { LiveMutationEditorPresent: false })
        {
            Help(online
                ? AdminText.MutationsNotOffered
                : AdminText.MutationsOnlyOnline);
            EndCard();
            return;
        }

        if (page == null)
        {
            InlineError(
                AdminText.MutationsCurrentUnknown,
                (AdminText.Retry, () => RetryCatalogs(steamId, true)));
            EndCard();
            return;
        }

        // The editor starts from the player's current mutations in live-edit mode.
        var editor = new MutationSlotsEditor(
            catalogs.Mutations,
            page.Current,
            MutationSlotsEditor.Mode.LiveEdit);
        CurrentTarget.Children.Add(editor);
        Hint(AdminText.MutationsStageHint);
        var apply = ApplyButton(AdminText.MutationsApply, async () =>
        {
            // The editor turns its slots into groups. When it cannot, its own message is shown, or
            // a generic invalid-value text if it gives none.
            if (!editor.TryGetGroups(
                    out var groups,
                    out var editorError))
            {
                ToastWindow.ShowMessage(
                    this,
                    editorError ?? AdminText.InvalidValue,
                    true);
                return;
            }

            // The confirmation wording depends on whether the editor knows the current mutations.
            var confirmed = ConfirmDialogWindow.Ask(
                this,
                AdminText.MutationsConfirmTitle,
                editor.CurrentKnown
                    ? AdminText.MutationsConfirmText
                    : AdminText.MutationsConfirmUnknownText,
                AdminText.MutationsConfirmButton,
                AdminText.Cancel);
            // Guard runs after the dialog, so the capability is checked at the moment of sending
            // rather than when the card was drawn.
            if (!confirmed ||
                !Guard(AdminCapability.SetLiveMutations))
            {
                return;
            }

            var result = await AdminSessionHost!.SetLiveMutationsAsync(
                steamId,
                groups.Active,
                groups.Parent,
                groups.ElderA,
                groups.ElderB,
                "",
                _closed.Token);
            await ReportWriteResultAsync(
                result,
                steamId,
                AdminText.MutationsApplied);
        }, "AdminPrimaryButtonStyle");
        apply.Margin = new Thickness(0, 16, 8, 0);
        // The apply button starts enabled only if the editor can apply, and follows every later
        // Changed event.
        apply.IsEnabled = editor.CanApply;
        editor.Changed += (_, _) => apply.IsEnabled = editor.CanApply;
        CurrentTarget.Children.Add(apply);
        EndCard();
    }

    /// <summary>
    /// Draws moderation actions as allowed by the three flags. One reason box is shared by kick,
    /// slay and ban, and its text is read when each button is clicked.
    /// </summary>
    private void AppendModerationSection(
        string steamId,
        bool online,
        bool canKick,
        bool canSlay,
        bool canBan)
    {
        var sectionHost = new StackPanel();
        CurrentTarget.Children.Add(sectionHost);
        _cardTargets.Push(sectionHost);
        MarkWheelAnchor("admin.player.moderation");
        Caption(AdminText.SectionModeration);
        var reasonBox = TextArea("", double.NaN, 56);
        CurrentTarget.Children.Add(Field(AdminText.ReasonOptional, reasonBox));

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (canKick)
        {
            // Kick is shown but disabled for offline players, with the offline tooltip explaining
            // why. The handler also passes the online flag it was drawn with.
            var kickBtn = new Button
            {
                Content = AdminText.Kick,
                Style = Res("AdminWarningButtonStyle"),
                IsEnabled = online,
                ToolTip = online
                    ? AdminText.KickTooltip
                    : AdminText.PlayerOffline
            };
            kickBtn.Click += async (_, _) =>
            {
                if (!Guard(AdminCapability.KickPlayer))
                {
                    return;
                }
                var result = await AdminSessionHost!.KickPlayerAsync(
                    steamId,
                    online,
                    reasonBox.Text,
                    _closed.Token);
                await ReportWriteResultAsync(result, steamId);
            };
            actions.Children.Add(kickBtn);
        }

        if (canSlay)
        {
            var slayBtn = new Button
            {
                Content = AdminText.SlayDino,
                Style = Res("AdminDangerButtonStyle")
            };
            slayBtn.Click += async (_, _) =>
            {
                // Slay asks for confirmation before checking the capability. Cancelling the dialog
                // sends nothing.
                var confirmed = ConfirmDialogWindow.Ask(
                    this,
                    AdminText.SlayConfirmTitle,
                    AdminText.SlayConfirmText,
                    AdminText.SlayConfirmButton,
                    AdminText.Cancel);
                if (!confirmed)
                {
                    return;
                }
                if (!Guard(AdminCapability.SlayPlayer))
                {
                    return;
                }
                var result = await AdminSessionHost!.SlayPlayerAsync(
                    steamId,
                    reasonBox.Text,
                    _closed.Token);
                await ReportWriteResultAsync(result, steamId);
            };
            actions.Children.Add(slayBtn);
        }
        CurrentTarget.Children.Add(actions);

        if (canBan)
        {
            var hoursBox = AdminNumber.Numeric(InputBox("", 120));
            hoursBox.HorizontalAlignment = HorizontalAlignment.Left;
            var banRow = new WrapPanel();
            banRow.Children.Add(Field(AdminText.BanHours, hoursBox));
            var banBtn = new Button
            {
                Content = AdminText.Ban,
                Style = Res("AdminDangerButtonStyle"),
                Margin = new Thickness(0, 22, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            banBtn.Click += async (_, _) =>
            {
                // Hours must lie between 0 and 87600. The value can come back null, which the next
                // line keeps as a null duration.
                if (!AdminNumber.TryRead(
                        hoursBox,
                        0,
                        87600,
                        true,
                        out var hours,
                        true))
                {
                    return;
                }
                // The value is truncated to an int. For example, 24 gives 24.
                var duration = hours is { } h ? (int)h : (int?)null;
                // Only a positive duration shows the hour-count text. For example, 24 fills
                // BanConfirmHours with 24, while 0 or an empty field shows the permanent wording.
                var durationText = duration is > 0
                    ? string.Format(AdminText.BanConfirmHours, duration)
                    : AdminText.BanConfirmPermanent;
                var confirmed = ConfirmDialogWindow.Ask(
                    this,
                    AdminText.BanConfirmTitle,
                    durationText,
                    AdminText.Ban,
                    AdminText.Cancel);
                if (!confirmed)
                {
                    return;
                }
                if (!Guard(AdminCapability.BanPlayer))
                {
                    return;
                }
                var result = await AdminSessionHost!.BanPlayerAsync(
                    steamId,
                    null,
                    reasonBox.Text,
                    duration,
                    _closed.Token);
                await ReportWriteResultAsync(
                    result,
                    steamId,
                    AdminText.BanApplied);
            };
            banRow.Children.Add(banBtn);
            CurrentTarget.Children.Add(banRow);
        }
        _cardTargets.Pop();
    }

    /// <summary>
    /// A free-text warning to the player. Empty or whitespace text is flagged on the box before any
    /// capability check or request.
    /// </summary>
    private void AppendWarnSection(string steamId)
    {
        var sectionHost = new StackPanel();
        CurrentTarget.Children.Add(sectionHost);
        _cardTargets.Push(sectionHost);
        Caption(AdminText.SendWarning);
        var warnBox = TextArea("", double.NaN, 56);
        CurrentTarget.Children.Add(Field(AdminText.WarningMessage, warnBox));
        CurrentTarget.Children.Add(ApplyButton(
            AdminText.SendWarning,
            async () =>
            {
                if (string.IsNullOrWhiteSpace(warnBox.Text))
                {
                    AdminFieldError.Show(warnBox, AdminText.MessageEmpty);
                    return;
                }

                if (!Guard(AdminCapability.WarnPlayer))
                {
                    return;
                }
                var result = await AdminSessionHost!.WarnPlayerAsync(
                    steamId,
                    warnBox.Text,
                    _closed.Token);
                await ReportWriteResultAsync(
                    result,
                    steamId,
                    AdminText.WarningSent);
            }, "AdminWarningButtonStyle"));
        _cardTargets.Pop();
    }

    /// <summary>
    /// Direct messages and warning revocation share one block, and each appears only when its flag
    /// allows.
    /// </summary>
    private void AppendMessagesSection(
        string steamId,
        bool canMessage,
        bool canRevokeWarning)
    {
        var sectionHost = new StackPanel();
        CurrentTarget.Children.Add(sectionHost);
        _cardTargets.Push(sectionHost);
        Caption(AdminText.SectionMessages);
        if (canMessage)
        {
            var msgBox = TextArea("", double.NaN, 56);
            CurrentTarget.Children.Add(Field(AdminText.DirectMessage, msgBox));
            CurrentTarget.Children.Add(ApplyButton(
                AdminText.SendMessage,
                async () =>
                {
                    if (string.IsNullOrWhiteSpace(msgBox.Text))
                    {
                        AdminFieldError.Show(msgBox, AdminText.MessageEmpty);
                        return;
                    }

                    if (!Guard(AdminCapability.SendDirectMessage))
                    {
                        return;
                    }
                    var result = await AdminSessionHost!.SendDirectMessageAsync(
                        steamId,
                        msgBox.Text,
                        _closed.Token);
                    await ReportWriteResultAsync(
                        result,
                        steamId,
                        AdminText.MessageSent);
                }, "AdminPrimaryButtonStyle"));
        }

        if (canRevokeWarning)
        {
            // Revocation sits inside a collapsed Expander. Its body is built by pushing
            // advancedHost so that FieldRow and the button land there instead of in the outer
            // section.
            var advanced = new Expander
            {
                Header = AdminText.AdvancedRevokeWarning,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var advancedHost = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _cardTargets.Push(advancedHost);
            var warningIdBox = InputBox("", 260);
            FieldRow(Field(AdminText.RevokeWarningId, warningIdBox));
            CurrentTarget.Children.Add(ApplyButton(
                AdminText.RevokeWarning,
                async () =>
                {
                    // The warning id is only checked for being non-blank, and the raw text is
                    // sent.
                    if (string.IsNullOrWhiteSpace(warningIdBox.Text))
                    {
                        AdminFieldError.Show(
                            warningIdBox,
                            AdminText.WarningIdRequired);
                        return;
                    }

                    if (!Guard(AdminCapability.RevokeWarning))
                    {
                        return;
                    }
                    var result = await AdminSessionHost!.RevokeWarningAsync(
                        steamId,
                        warningIdBox.Text,
                        _closed.Token);
                    await ReportWriteResultAsync(
                        result,
                        steamId,
                        AdminText.WarningRevoked);
                },
                "AdminSecondaryButtonStyle"));
            // This pop must come before the Expander is added, so the Expander goes into the
            // section host and not into its own body.
            _cardTargets.Pop();
            advanced.Content = advancedHost;
            CurrentTarget.Children.Add(advanced);
        }
        _cardTargets.Pop();
    }

    /// <summary>
    /// Shows the balance card only when the adjust-balance capability is Verified and CanWrite
    /// allows it. While capabilities are still loading it shows a checking hint instead, and
    /// without a session it draws nothing.
    /// </summary>
    private void AppendEconomySection(string steamId)
    {
        if (AdminSessionHost == null)
        {
            return;
        }
        if (!EnsureCapabilitiesLoadingFor(steamId))
        {
            Help(AdminText.CapabilitiesChecking);
            return;
        }
        if (AdminSessionHost.Capabilities.GetValueOrDefault(
                AdminCapability.AdjustBalance) !=
            AdminCapabilityState.Verified ||
            !CanWrite(AdminCapability.AdjustBalance))
        {
            return;
        }

        BeginCard();
        SectionHeader(AdminText.AdjustBalance);
        // Amount and reason share one row. WireBalanceActions attaches the behaviour to both
        // buttons.
        var amountBox = AdminNumber.Numeric(InputBox("", 140));
        var reasonBox = InputBox("", 320);
        FieldRow(Field(AdminText.Amount, amountBox), Field(AdminText.ReasonOptional, reasonBox));
        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var giveBtn = new Button
        {
            Content = AdminText.BalanceGive,
            Style = Res("AdminPrimaryButtonStyle")
        };
        var takeBtn = new Button
        {
            Content = AdminText.BalanceTake,
            Style = Res("AdminWarningButtonStyle")
        };

        buttons.Children.Add(giveBtn);
        buttons.Children.Add(takeBtn);
        CurrentTarget.Children.Add(buttons);
        WireBalanceActions(steamId, amountBox, giveBtn, takeBtn, reasonBox);

        // No usable balance means both write actions wait.
        giveBtn.IsEnabled = takeBtn.IsEnabled = WalletWriteAllowed(steamId, amountBox.Text, false);
        EndCard();
    }

    /// <summary>
    /// Both balance buttons need all of the following: no pending write, this player still selected
    /// and loaded, a known wallet balance, write permission, and a valid amount.
    /// </summary>
    private bool WalletWriteAllowed(
        string steamId,
        string amountText,
        bool pending) =>
        !pending &&
        Selected == steamId &&
        _bundleSteamId == steamId &&
        _cachedWallet?.Balance != null &&
        CanWrite(AdminCapability.AdjustBalance) &&
        IsValidWalletAmount(amountText);

    // Whole-unit Int64 contract: up to 10 digits.
    internal static bool IsValidWalletAmount(string? text) =>
        !string.IsNullOrWhiteSpace(text) &&
        long.TryParse(
            text.Trim(),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var amount) &&
        amount is >= 1 and <= 1_000_000_000L;

    /// <summary>
    /// Adds a dino to the player's garage. It uses the same capability gate as the balance card and
    /// needs both the species and mutation catalogs before showing the form.
    /// </summary>
    private void AppendGarageAddSection(string steamId)
    {
        if (AdminSessionHost == null)
        {
            return;
        }

        if (!EnsureCapabilitiesLoadingFor(steamId))
        {
            Help(AdminText.CapabilitiesChecking);
            return;
        }

        if (AdminSessionHost.Capabilities.GetValueOrDefault(
                AdminCapability.AddPlayerGarageDino) !=
            AdminCapabilityState.Verified ||
            !CanWrite(AdminCapability.AddPlayerGarageDino))
        {
            return;
        }

        Divider(8, 24);
        BeginCard();
        SectionHeader(
            AdminText.GarageAdd,
            AdminText.GarageAddSubtitle);
        EnsureCatalogsLoading(steamId);
        var catalogs = AdminSessionHost.Catalogs;
        if (catalogs is not { HasSpecies: true, HasMutations: true })
        {
            // && binds tighter than ||. The error shows after a catalog failure, or when a catalog
            // exists with status Ready but still lacks species or mutations. Otherwise the
            // catalogs are treated as still loading.
            if (CatalogFailed ||
                catalogs != null &&
                AdminSessionHost.CatalogStatus ==
                    AdminCatalogStatus.Ready)
            {
                InlineError(
                    AdminText.SpeciesCatalogUnavailable,
                    (AdminText.Retry, () => RetryCatalogs(steamId, false)));
            }
            else
            {
                Help(AdminText.SpeciesLoading);
                LoadingRows(2);
            }
            EndCard();
            return;
        }
        // Options use display names while keeping the raw species key, and the first species is
        // preselected.
        var speciesBox = SearchSelect(
            catalogs.Species
                .Select(s => new AdminOption(
                    s,
                    AldaDexSpecies.Display(s))),
            catalogs.Species[0],
            240);
        // Growth is prefilled with 100, the top of the 1–100 range checked on submit.
        var growthBox = AdminNumber.Numeric(InputBox("100", 96));
        var gender = AdminText.Genders[0].Value;
        var elderType = AdminText.ElderTypes[0].Value;
        var genderHost = new ContentControl();
        var elderHost = new ContentControl();
        Render();

        // Rebuilds both segment controls. Each choice writes the captured gender or elderType and
        // calls Render again, so the highlighted segment follows the value the add handler sends.
        // The outer margins are cleared on every rebuild.
        void Render()
        {
            genderHost.Content = Segments(AdminText.Genders.Select(g => (g.Value, g.Label)), gender,
                v => { gender = v; Render(); }, false);
            elderHost.Content = Segments(AdminText.ElderTypes.Select(e => (e.Value, e.Label)), elderType,
                v => { elderType = v; Render(); }, false);
            ((FrameworkElement)genderHost.Content).Margin = new Thickness(0);
            ((FrameworkElement)elderHost.Content).Margin = new Thickness(0);
        }

        FieldRow(
            Field(AdminText.Species, speciesBox),
            Field(AdminText.GrowthPercent, growthBox, "1–100"),
            Field(AdminText.Gender, genderHost),
            Field(AdminText.ElderType, elderHost));
        Caption(AdminText.SectionMutations, 8);
        // New-dino mode with no current mutations.
        var editor = new MutationSlotsEditor(
            catalogs.Mutations,
            null,
            MutationSlotsEditor.Mode.NewDino);
        CurrentTarget.Children.Add(editor);
        Hint(AdminText.MutationsStageHint);
        var addBtn = ApplyButton(AdminText.GarageAddButton, async () =>
        {
            // With no species selected the click does nothing and shows no message.
            if (speciesBox.SelectedValueKey is not { } species)
            {
                return;
            }

            // Growth must be between 1 and 100. On failure TryRead's own handling applies and
            // nothing is sent.
            if (!AdminNumber.TryRead(growthBox, 1, 100, false, out var growth))
            {
                return;
            }

            if (!editor.TryGetGroups(
                    out var groups,
                    out var editorError))
            {
                ToastWindow.ShowMessage(
                    this,
                    editorError ?? AdminText.InvalidValue,
                    true);
                return;
            }

            if (!Guard(AdminCapability.AddPlayerGarageDino))
            {
                return;
            }

            var result = await AdminSessionHost!.AddPlayerGarageDinoAsync(
                steamId,
                species,
                growth,
                gender,
                groups.Active,
                groups.Parent,
                groups.ElderA,
                groups.ElderB,
                elderType,
                "",
                _closed.Token);
            await ReportWriteResultAsync(
                result,
                steamId,
                AdminText.GarageAdded);
        }, "AdminPrimaryButtonStyle");
        addBtn.Margin = new Thickness(0, 16, 8, 0);
        CurrentTarget.Children.Add(addBtn);
        EndCard();
    }

    /// <summary>
    /// Shows a success or error toast for a player write. After a success it waits two seconds and
    /// reloads the player bundle, unless the window closed, the selection changed or the bundle
    /// moved to another player during the wait.
    /// </summary>
    private async Task ReportWriteResultAsync(
        AdminActionResult result,
        string steamId,
        string? successMessage = null,
        Func<string?, string>? describeError = null)
    {
        // describeError replaces the default error text when given. Success uses the given message
        // or the generic "action sent" text.
        var message = result.Success
            ? successMessage ?? AdminText.ActionSentText
            : (describeError ?? DescribeAdminWriteError)(result.ErrorCode);
        ToastWindow.ShowMessage(this, message, !result.Success);

        if (!result.Success)
        {
            return;
        }

        // The selection version is taken before the wait, so any change of selection during the
        // delay cancels the reload below.
        var version = _selectionVersion;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), _closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_closed.IsCancellationRequested ||
            version != _selectionVersion ||
            _bundleSteamId != steamId)
        {
            return;
        }

        // Clears the cached player page and the session's page state for this player, then marks
        // the bundle fresh before reloading it.
        _playerPageFor = null;
        AdminSessionHost?.InvalidatePageState($"players/{steamId}");
        _bundleFresh = true;
        await RunAuto(LoadPlayerBundle);
    }

    /// <summary>
    /// Server-level counterpart of ReportWriteResultAsync. It waits one second and refreshes only
    /// if the window is open and the Server tab is still showing.
    /// </summary>
    private async Task ReportServerWriteResultAsync(
        AdminActionResult result,
        string successMessage)
    {
        var message = result.Success
            ? successMessage
            : DescribeAdminWriteError(result.ErrorCode);
        ToastWindow.ShowMessage(this, message, !result.Success);

        if (!result.Success)
        {
            return;
        }

        try
        {
            // Give the local game time to apply the command before re-reading
            // state, so the state banner and badges reflect the new reality.
            await Task.Delay(TimeSpan.FromSeconds(1), _closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_closed.IsCancellationRequested ||
            !string.Equals(_tab, "Server", StringComparison.Ordinal))
        {
            return;
        }

        // Redraws the server section without forcing a refresh.
        ShowServerSection(forceRefresh: false);
    }
}
