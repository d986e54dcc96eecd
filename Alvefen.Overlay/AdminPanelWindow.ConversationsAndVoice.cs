/*
 * Builds the admin panel's handlers for ticket conversations and the card for proximity voice
 * settings. The conversation actions follow one pattern: an optional confirmation, an `_api` call
 * tied to `_closed.Token`, an error toast on failure, and otherwise an update of local state
 * followed by re-rendering. The voice card is fetched by `LoadVoiceSettingsCardAsync` and kept
 * only while its `RequestTicket` is current. It is then built into `slot` between `BeginCard` and
 * `EndCard`, with controls added to `CurrentTarget`. Its Apply button checks the form, saves it
 * and renders the card again.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Alvefen.Overlay;

/// <summary>
/// Admin-panelens handlare för ärendekonversationer och kortet för
/// röstinställningar (närhetsröst).
/// </summary>
public partial class AdminPanelWindow : Window
{
    /// <summary>Öppnar spelaren bakom en konversation i spelarvyn.</summary>
    private RoutedEventHandler OpenConversationPlayerHandler(string steamId) => (_, _) =>
    {
        // The tab is switched before the player is picked, so the selection happens in the players
        // view.
        SelectTab("Players");
        SelectPlayerFromMap(steamId);
    };

    /// <summary>Matchar spelarens övriga konversationer (samma spelare, annat id).</summary>
    private static Func<OverlayAdminConversationDto, bool> OtherConversationsOfPlayer(OverlayAdminConversationDto c) =>
        o => o.PlayerSteamId == c.PlayerSteamId && o.Id != c.Id;

    /// <summary>
    /// Each button gets its own handler that captures that conversation's `otherId`.
    /// </summary>
    private RoutedEventHandler SelectOtherConversationHandler(Guid otherId) => (_, _) =>
        SelectTeamConversation(otherId);

    /// <summary>Stänger en konversation efter bekräftelse.</summary>
    private Func<Task> CloseConversationAction(Guid id) => async () =>
    {
        // If the user declines, nothing is sent to the server.
        if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminTicket_CloseConversation"), Loc.T("AdminTicket_CloseConfirm"), Loc.T("AdminTeam_Close"), AdminText.Cancel))
            return;

        // `_closed.Token` cancels the call if the panel closes while it is pending.
        var result = await _api.CloseAdminConversationAsync(id, _closed.Token);
        if (!result.Ok)
        {
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), true);
            return;
        }

        // On success the conversation returned by the server replaces the local copy, without
        // reloading the whole inbox.
        ReplaceTeamConversation(result.Value);
    };

    /// <summary>Återöppnar en stängd konversation.</summary>
    private Func<Task> ReopenConversationAction(Guid reopenId) => async () =>
    {
        // Unlike close and delete, reopening asks for no confirmation.
        var result = await _api.ReopenAdminConversationAsync(reopenId, _closed.Token);
        if (!result.Ok)
        {
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), true);
            return;
        }

        ReplaceTeamConversation(result.Value);
    };

    /// <summary>Raderar en konversation efter bekräftelse och laddar om inkorgen.</summary>
    private RoutedEventHandler DeleteConversationHandler(Button delete, Guid deleteId) => async (_, _) =>
    {
        if (!ConfirmDialogWindow.Ask(this, Loc.T("AdminTicket_DeleteConfirmTitle"), Loc.T("AdminTicket_DeleteConfirmText"), Loc.T("AdminTicket_DeleteConfirm"), Loc.T("AdminTicket_DeleteCancel")))
            return;

        // The button is disabled while the request runs to block repeated deletes. It is
        // re-enabled only on failure, because on success the panes are rebuilt anyway.
        delete.IsEnabled = false;
        var result = await _api.DeleteAdminConversationAsync(deleteId, _closed.Token);
        if (!result.Ok)
        {
            delete.IsEnabled = true;
            ToastWindow.ShowMessage(this, MainWindow.DescribeAdminAccessError(result.Error), true);
            return;
        }

        // `?.` leaves `_teamInbox` null if it was never loaded. Otherwise the deleted id is
        // dropped locally, so the panes below render without it before `LoadTeamInbox` runs.
        _teamInbox = _teamInbox?.Where(x => x.Id != deleteId).ToList();
        // The selection and the reply composer are cleared because they may still point at the
        // deleted conversation.
        _selectedTeamConversation = null;
        _replyComposerFor = null;
        ToastWindow.ShowMessage(this, Loc.T("AdminTicket_Deleted"), false);
        RenderQueuePane();
        RenderThreadPane();
        RenderManagementPane();
        LoadTeamInbox(true);
    };

    /// <summary>
    /// Hämtar röstinställningarna och fyller kortets plats, om begäran
    /// fortfarande är den senaste och panelen inte har stängts.
    /// </summary>
    private async Task LoadVoiceSettingsCardAsync(StackPanel slot, Alvefen.Overlay.Services.AldaDexAdmin.LatestRequestGate.RequestTicket ticket)
    {
        var result = await _api.GetAdminVoiceSettingsAsync(_closed.Token);
        // A newer load may have started, or the panel may have closed, while this request ran. In
        // either case the response is thrown away so it cannot overwrite a newer card.
        if (!ticket.IsCurrent || _closed.IsCancellationRequested)
            return;

        Fill(slot, () => BuildVoiceSettingsCard(slot, ticket, result));
    }

    private void BuildVoiceSettingsCard(StackPanel slot, Alvefen.Overlay.Services.AldaDexAdmin.LatestRequestGate.RequestTicket ticket, ApiResult<OverlayAdminVoiceSettingsDto> result)
    {
        BeginCard();
        SectionHeader(Loc.T("AdminUi_Voice_Title"), Loc.T("AdminUi_Voice_TitleHint"), null, null);

        // This branch runs when the server reported an error, and also when it returned no value.
        if (result.Error is not null || result.Value is not { } dto)
        {
            // An error code meaning the feature is unavailable shows a licensing hint with no
            // retry. Any other error gets a Retry button that renders the card again into the same
            // slot with the same ticket.
            if (AdminVoiceSettingsForm.IsFeatureUnavailable(result.Error?.Code))
                Help(Loc.T("AdminUi_Voice_NotLicensed"));
            else
                InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded),
                    new (string, Action)[] { (AdminText.Retry, () => RenderVoiceSettingsCard(slot, ticket)) });
            // `EndCard` is called on every early return, so no card is left open.
            EndCard();
            return;
        }

        var s = dto.Settings;
        var canManage = dto.CanManage;

        var enabled = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = s.ProximityEnabled,
            IsEnabled = canManage,
            Content = Loc.T("AdminUi_Voice_ProximityEnabled"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        CurrentTarget.Children.Add(enabled);

        var range = AdminNumber.Numeric(InputBox(AdminVoiceSettingsForm.Metres(s.RangeMeters), 120));
        var falloff = AdminNumber.Numeric(InputBox(AdminVoiceSettingsForm.Metres(s.FalloffStartMeters), 120));
        var minVolume = AdminNumber.Numeric(InputBox(AdminVoiceSettingsForm.Percent(s.MinVolume), 120));
        // The same `canManage` flag locks the three number boxes and the switches for users who
        // may only view.
        foreach (var box in new[] { range, falloff, minVolume })
            box.IsEnabled = canManage;

        FieldRow(new FrameworkElement[]
        {
            Field(Loc.T("AdminUi_Voice_Range"), range, Loc.F("AdminUi_Voice_RangeHelp", new object[]
            {
                AdminVoiceSettingsForm.Metres(s.DefaultRangeMeters),
                AdminVoiceSettingsForm.Metres(s.MinRangeMeters),
                AdminVoiceSettingsForm.Metres(s.MaxRangeMeters),
            })),
            Field(Loc.T("AdminUi_Voice_Falloff"), falloff, Loc.F("AdminUi_Voice_FalloffHelp", new object[]
            {
                AdminVoiceSettingsForm.Metres(s.DefaultFalloffStartMeters),
            })),
            Field(Loc.T("AdminUi_Voice_MinVolume"), minVolume, Loc.F("AdminUi_Voice_MinVolumeHelp", new object[]
            {
                AdminVoiceSettingsForm.Percent(s.DefaultMinVolume),
            })),
        });

        // The switch shows visibility, so its checked state is the inverse of `NamesHidden`.
        var names = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = !s.NamesHidden,
            IsEnabled = canManage,
            Content = Loc.T("AdminUi_Voice_NamesVisible"),
            Margin = new Thickness(0, 8, 0, 8),
        };
        AutomationProperties.SetAutomationId(names, "AdminVoiceNamesVisible");
        CurrentTarget.Children.Add(names);
        Help(Loc.T("AdminUi_Voice_NamesHelp"));

        // Like the names switch, this one is checked when nearby players are not hidden.
        var nearby = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = !s.NearbyHidden,
            IsEnabled = canManage,
            Content = Loc.T("AdminUi_Voice_NearbyVisible"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        AutomationProperties.SetAutomationId(nearby, "AdminVoiceNearbyVisible");
        CurrentTarget.Children.Add(nearby);
        Help(Loc.T("AdminUi_Voice_NearbyHelp"));

        // The change time is passed as a round-trip ("O") string to `RelativeTime`.
        if (s.ChangedAt is { } changedAt)
            Hint(Loc.F("AdminUi_Voice_ChangedAt", new object[] { RelativeTime(changedAt.ToString("O"), null) }));

        // Read-only users get a hint and no Apply button.
        if (!canManage)
        {
            Hint(Loc.T("AdminUi_Voice_ReadOnly"));
            EndCard();
            return;
        }

        CurrentTarget.Children.Add(StyledButton(AdminText.Apply, "AdminPrimaryButtonStyle", async () =>
        {
            // Validation gets the raw box texts plus the loaded settings `s`, and returns either a
            // request or the first field that failed.
            var (request, formError) = AdminVoiceSettingsForm.BuildVoice(
                enabled.IsChecked.GetValueOrDefault(),
                range.Text,
                falloff.Text,
                minVolume.Text,
                names.IsChecked.GetValueOrDefault(),
                nearby.IsChecked.GetValueOrDefault(),
                s);

            // Each error case marks the matching box and returns without calling the server. Any
            // other value falls through to the save.
            switch (formError)
            {
                case AdminVoiceFormError.Range:
                    // The range message repeats the allowed minimum and maximum from the loaded
                    // settings.
                    AdminFieldError.Show(range, Loc.F("AdminUi_Voice_RangeInvalid", new object[]
                    {
                        AdminVoiceSettingsForm.Metres(s.MinRangeMeters),
                        AdminVoiceSettingsForm.Metres(s.MaxRangeMeters),
                    }));
                    return;
                case AdminVoiceFormError.Falloff:
                    AdminFieldError.Show(falloff, Loc.T("AdminUi_Voice_FalloffInvalid"));
                    return;
                case AdminVoiceFormError.MinVolume:
                    AdminFieldError.Show(minVolume, Loc.T("AdminUi_Voice_MinVolumeInvalid"));
                    return;
            }

            // Only the error is read from the save result, not its value.
            var error = (await _api.SetAdminVoiceSettingsAsync(request, _closed.Token)).Error;
            if (error is not null)
            {
                ToastWindow.ShowMessage(this, AdminText.ApiError(error, AdminText.NotLoaded), true);
                return;
            }

            ToastWindow.ShowMessage(this, Loc.T("AdminUi_Voice_Saved"), false);
            // The card is rendered again only if no newer load has replaced this ticket, so a late
            // save cannot overwrite a newer card.
            if (ticket.IsCurrent)
                RenderVoiceSettingsCard(slot, ticket);
        }, true));
        EndCard();
    }
}
