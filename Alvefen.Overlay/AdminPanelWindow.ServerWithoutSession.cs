using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

/// <summary>
/// Server page without an AldaDex session, the overview's game-agent card, the staff-link
/// hint and the two server calls of a dino restore.
/// </summary>
public partial class AdminPanelWindow
{
    /// <summary>Overview refresh timers; each stops itself once its page is gone.</summary>
    private readonly List<DispatcherTimer> _adminTimers = new();

    /// <summary>
    /// Server page while no AldaDex session exists: the server status from Alvefen and the notice
    /// that every other area needs the session.
    /// </summary>
    private Task LoadServer()
    {
        var ticket = _serverView.Begin();
        ClearRoot();
        _serverScroll?.ScrollToTop();
        PageHeader(ServerGroups.First(g => g.Key == "Overview").Title, GroupMeta["Overview"].Subtitle);
        if (_ownerMode) AppendOwnerModeCard(); else StateNotice("session_missing");
        ShowServerControlOverview(NewSlot(), ticket);
        return Task.CompletedTask;
    }

    /// <summary>The game-agent card of the server overview: the last known status at once, then a fresh read.</summary>
    private async Task LoadOverviewGameAgentAsync(StackPanel slot, LatestRequestGate.RequestTicket ticket)
    {
        Fill(slot, () => RenderGameAgentOverview(_ingameAdminAgent));
        ApiResult<GameAgentIngameAdminStatusDto> read;
        try
        {
            read = await _api.GetIngameAdminGameAgentAsync(_closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!ticket.IsCurrent || _closed.IsCancellationRequested)
            return;
        if (read.Value is { } status)
        {
            _ingameAdminAgent = status;
            Fill(slot, () => RenderGameAgentOverview(status));
        }
        else if (_ingameAdminAgent is null)
        {
            // A missing agent is not an error in the panel: the card is left out.
            slot.Children.Clear();
        }
    }

    /// <summary>
    /// The team mirror links AldaDex members to Alvefen accounts by Discord: an admin who is
    /// not linked and has no Discord account on file is told once.
    /// </summary>
    private void ShowStaffLinkHintIfNeeded()
    {
        if (_staffHintShown || _ownerMode || _context.IsServerOwner || _context.StaffSource == "aldadex")
            return;
        if (!string.IsNullOrWhiteSpace(App.Settings.DiscordUserId))
            return;
        _staffHintShown = true;
        ToastWindow.ShowMessage(this, Loc.T("Admin_ApiError_DiscordNotLinked"), false);
    }

    private async Task<(DinoDeathSnapshotDto Snapshot, string Root)> BeginDinoRestoreAsync(
        string steamId, Guid snapshotId, string idempotencyKey, bool garageChecked, CancellationToken ct)
    {
        var result = await _api.BeginDinoRestoreAsync(steamId, snapshotId, idempotencyKey, garageChecked, ct);
        return (result.Value!, result.Ok ? null! : AdminText.ApiError(result.Error));
    }

    private async Task<(DinoDeathSnapshotDto Snapshot, string Root)> CompleteDinoRestoreAsync(
        string steamId, Guid snapshotId, string idempotencyKey, string outcome, string? failureReason, CancellationToken ct)
    {
        var result = await _api.CompleteDinoRestoreAsync(steamId, snapshotId, idempotencyKey, outcome, failureReason, ct);
        return (result.Value!, result.Ok ? null! : AdminText.ApiError(result.Error));
    }
}
