using System.Windows;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>The player's dead dinos (death snapshots) with their restore actions; loaded once per player
    /// and again after a restore clears <see cref="_deathSnapshotsFor"/>.</summary>
    private void AppendDinoRestoreSection(OverlayAdminPlayerDto player)
    {
        var steamId = player.SteamId;
        BeginCard();
        Caption(RestoreTexts.Title, 0);
        Help(RestoreTexts.Subtitle);
        if (_deathSnapshotsFor != steamId)
        {
            LoadDeathSnapshots(steamId);
            Help(RestoreTexts.Loading);
        }
        else if (_deathSnapshotsError is not null)
        {
            Help(RestoreTexts.LoadFailed);
        }
        else if (_deathSnapshots is not { Snapshots.Count: > 0 } snapshots)
        {
            Help(RestoreTexts.None);
        }
        else
        {
            if (!snapshots.CanRestore) Help(RestoreTexts.NoPermission);
            foreach (var snapshot in snapshots.Snapshots)
                AppendDeathSnapshotRow(steamId, snapshot, snapshots.CanRestore);
        }
        EndCard();
    }

    private async void LoadDeathSnapshots(string steamId)
    {
        if (_deathSnapshotsLoadingFor == steamId) return;
        _deathSnapshotsLoadingFor = steamId;
        ApiResult<DinoDeathSnapshotsDto> result;
        try
        {
            result = await _api.GetAdminDeathSnapshotsAsync(steamId, _closed.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (_deathSnapshotsLoadingFor != steamId) return;
        _deathSnapshotsLoadingFor = null;
        _deathSnapshotsFor = steamId;
        _deathSnapshots = result.Ok ? result.Value : null;
        _deathSnapshotsError = result.Ok ? null : Loc.Error(result.Error);
        RerenderIfShowing(steamId);
    }
}
