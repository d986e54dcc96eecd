/*
 * Draws the card that shows and toggles whether the server's limits panel is hidden. The slot is
 * filled with a loader that fetches the visibility and then redraws the slot with the state, the
 * time of the last change and help text. Users who cannot manage it get a read-only hint. Others
 * get one button for the opposite state. That button confirms, writes, shows a toast and reloads
 * the card, but only while the caller's request ticket is still current.
 */
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    private void RenderServerLimitsPanelCard(StackPanel? slot,
        LatestRequestGate.RequestTicket ticket)
    {
        Fill(slot, async () =>
        {
            var result = await _api.GetServerLimitsVisibilityAsync(_closed.Token);
            // A stale ticket or a closed window drops the response so it cannot overwrite newer
            // content.
            if (!ticket.IsCurrent || _closed.IsCancellationRequested)
            {
                return;
            }

            Fill(slot, () =>
            {
                BeginCard();
                SectionHeader(PanelVisibilityTexts.Title, PanelVisibilityTexts.Subtitle);

                if (result.Error is not null || result.Value is null)
                {
                    // Retry reruns the whole load with the same ticket.
                    InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded),
                        (AdminText.Retry, () => RenderServerLimitsPanelCard(slot, ticket)));
                    EndCard();
                    return;
                }

                var value = result.Value;
                CurrentTarget.Children.Add(value.PanelHidden
                    ? StatusBadge(BadgeKind.Warning, Loc.T("AdminUi_PanelVis_StateHidden"))
                    : StatusBadge(BadgeKind.Enabled, Loc.T("AdminUi_PanelVis_StateShown")));
                if (value.ChangedAt is { } changedAt)
                {
                    Hint(Loc.F("AdminUi_PanelVis_ChangedAt",
                        RelativeTime(changedAt.ToString("O"))));
                }

                Help(Loc.T("AdminUi_PanelVis_HiddenHelp"));
                if (!value.CanManage)
                {
                    Hint(Loc.T("AdminUi_PanelVis_ReadOnly"));
                    EndCard();
                    return;
                }

                // The button always offers the opposite of the current state.
                var hide = !value.PanelHidden;
                async Task ApplyAsync()
                {
                    var confirmKey = hide
                        ? "AdminUi_PanelVis_HideConfirm"
                        : "AdminUi_PanelVis_ShowConfirm";
                    if (!ConfirmDialogWindow.Ask(this, PanelVisibilityTexts.Title, Loc.T(confirmKey),
                        AdminText.Apply, AdminText.Cancel))
                    {
                        return;
                    }

                    var write = await _api.SetServerLimitsVisibilityAsync(hide, _closed.Token);
                    if (write.Error is not null)
                    {
                        // A failed write only shows an error toast. The card stays as it was.
                        ToastWindow.ShowMessage(this, AdminText.ApiError(write.Error, AdminText.NotLoaded), error: true);
                        return;
                    }

                    // The toast reports the state returned by the server, not the one that was
                    // requested.
                    ToastWindow.ShowMessage(this,
                        write.Value!.PanelHidden
                            ? Loc.T("AdminUi_PanelVis_Hidden")
                            : Loc.T("AdminUi_PanelVis_Shown"),
                        error: false);
                    // The card is reloaded only while this ticket is still current, so a newer
                    // load is left alone.
                    if (ticket.IsCurrent)
                    {
                        RenderServerLimitsPanelCard(slot, ticket);
                    }
                }

                CurrentTarget.Children.Add(StyledButton(
                    hide ? Loc.T("AdminUi_PanelVis_Hide") : Loc.T("AdminUi_PanelVis_Show"),
                    hide ? "AdminWarningButtonStyle" : "AdminPrimaryButtonStyle",
                    ApplyAsync));
                EndCard();
            });
        });
    }
}
