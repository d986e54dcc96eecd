/*
 * Runs every Admin Panel load through one guarded pipeline and saves the extras shop's price tiers
 * to both the backend and the game config. RunCore turns a request away when the window is closed,
 * busy or in cooldown. Otherwise it rechecks admin access, drops the work if the selection moved,
 * and replays at most one deferred selection reload at the end. SaveExtrasTiersAsync checks a
 * fresh config snapshot against the plan and saves the tiers to the API. It then writes the game
 * config and mirrors the result, or rolls the API save back when that write neither succeeded nor
 * ended unknown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay
{
    // Admin Panel: the request pipeline (generation guard + cooldown) and the
    // price-tier save of the extras shop.
    public partial class AdminPanelWindow
    {
        internal enum BadgeKind
        {
            Online = 0,
            Offline = 1,
            Enabled = 2,
            Disabled = 3,
            Warning = 4,
            Danger = 5,
            Neutral = 6,
            Accent = 7,
        }

        internal enum ShellChipTone
        {
            Neutral = 0,
            Success = 1,
        }

        /// <summary>
        /// bypassCooldown marks a user-driven request: it skips the cooldown and may skip the
        /// access recheck, while automatic requests honour both.
        /// </summary>
        private async Task RunCore(Func<Task> action, bool bypassCooldown)
        {
            if (_closed.IsCancellationRequested)
            {
                return;
            }
            if (_busy)
            {
                // While busy, an automatic request is dropped outright, but a user request is
                // remembered as one pending reload for the finally block.
                if (bypassCooldown)
                    _reloadAfterBusy = true;
                return;
            }
            if (!bypassCooldown && DateTimeOffset.UtcNow < _nextRequest)
            {
                return;
            }

            // The selection generation is captured before any await so a player change during the
            // access check can be detected afterwards.
            var generation = _selectionVersion;
            _busy = true;
            _status.Text = AdminText.LoadingShort;
            // Reopening the selected player's data already on screen should not flash
            // a spinner over a view it is about to replace anyway.
            var keepCurrentPlayer = Selected != null && Selected == _bundleSteamId && _cachedDetail != null
                && (_tab == "Players" || _tab == "Garage" || _tab == "Wallet");
            if (!keepCurrentPlayer)
            {
                ClearRoot();
                LoadingRows(4, 38);
            }
            UpdateControls();
            try
            {
                // Automatic requests always recheck access. User requests recheck only once
                // AdminRequestRules.AccessRecheck has passed since the last check, so rapid clicks
                // do not each hit the API.
                if (!bypassCooldown
                    || DateTimeOffset.UtcNow - _accessCheckedAt >= AdminRequestRules.AccessRecheck)
                {
                    // A pulled scope or a changed server closes the Panel.
                    var fresh = await _api.GetAdminAccessAsync(_closed.Token);
                    if (_closed.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!Accept(fresh))
                    {
                        return;
                    }

                    if (fresh.Value.TenantId != _context.TenantId
                        || fresh.Value.ServerId != _context.ServerId)
                    {
                        Close();
                        return;
                    }

                    ApplyAlvefenContext(fresh.Value);
                    _accessCheckedAt = DateTimeOffset.UtcNow;
                }

                // If the selection changed while access was being checked, the action would load
                // data for the wrong player, so it is skipped.
                if (generation != _selectionVersion)
                {
                    _status.Text = AdminText.SelectionChanged;
                    return;
                }
                await action();
                // Replace the loading text with an explicit refresh marker, but only
                // when the status line still reads as loading.
                if (_status.Text == AdminText.LoadingShort)
                {
                    _statusUpdatedAt = DateTime.Now;
                    _status.Text = UpdatedStatusText(_statusUpdatedAt.Value);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by the window closing stays silent; any other cancellation
                // clears the view and reports it.
                if (!_closed.IsCancellationRequested)
                {
                    Clear();
                    _status.Text = AdminText.RequestCancelled;
                }
            }
            catch
            {
                // Loading failures use friendly classified copy, never exception text.
                Clear();
                _status.Text = Loc.T("AdminUi_Status_LoadFailed");
            }
            finally
            {
                // _busy is reset before the replay below, otherwise the replayed request would be
                // dropped again as busy.
                _busy = false;
                // The next automatic load waits five seconds after this one has finished.
                _nextRequest = DateTimeOffset.UtcNow.AddSeconds(5);
                UpdateControls();
                // A selection press that landed on this busy window is replayed exactly once,
                // now, against the player actually selected.
                if (_reloadAfterBusy && !_closed.IsCancellationRequested)
                {
                    _reloadAfterBusy = false;
                    // The replay only matters when the selected player differs from the loaded
                    // bundle and the tab shows player data.
                    if (Selected != null && Selected != _bundleSteamId
                        && (_tab != "Server" && _tab != "WebAdmin" && _tab != "Support"))
                    {
                        // The reload is queued on the dispatcher rather than awaited, so this call
                        // finishes first and the replay runs as a fresh request.
                        Dispatcher.BeginInvoke(new Action(() => { _ = RunAuto(LoadPlayerBundle); }));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the status message, whether it is an error, and whether the server rejected the
        /// save because the stored tiers had changed under it.
        /// </summary>
        private async Task<(string Message, bool IsError, bool TiersChanged)> SaveExtrasTiersAsync(
            AldaDexAdminSessionHost host,
            AdminExtrasOfferDto o,
            ExtrasTierPlan plan)
        {
            var (snapshot, readError) = await host.ReadExtrasConfigSnapshotAsync(o.Kind, _closed.Token);
            // A null snapshot means the current game config could not be read, so nothing is
            // saved.
            if (snapshot is null)
            {
                return (DescribeAdminWriteError(readError), true, false);
            }
            // The plan was built against an older config. Saving would overwrite someone else's
            // edit, so the editor is reopened on the new snapshot instead.
            if (!ExtrasPriceTierPlanner.Unchanged(plan, snapshot.Config))
            {
                await ReopenExtrasTiersAsync(o, snapshot);
                return (ExtrasTierTexts.Changed, true, false);
            }

            // The backend is saved first. Its false flag marks a normal save, and the rollback
            // below sends the previous and new tiers swapped with true.
            var saved = await _api.SaveExtrasPriceTiersAsync(
                o.Kind,
                o.OfferId,
                new SaveExtrasPriceTiersRequestDto(plan.AlvefenTiers, plan.CreatedOfferIds, plan.PreviousTiers, false),
                _closed.Token);
            if (saved.Error is { } saveError)
            {
                // A tiers-changed rejection invalidates the cached tier editor state so it is
                // reloaded next time.
                var tiersChanged = saveError.Code == TiersChangedCode;
                if (tiersChanged)
                    _extrasTiers = null;
                return (AdminText.ApiError(saveError, AdminText.NotLoaded), true, tiersChanged);
            }
            _extras = saved.Value;
            // When the plan leaves the game config untouched, the backend save alone completes the
            // change.
            if (!plan.ChangesAldaDex)
            {
                _extrasTiers = null;
                return (ExtrasTierTexts.Saved, false, false);
            }

            var write = await host.ApplyExtrasPriceTiersAsync(plan, _closed.Token);
            switch (write.Outcome)
            {
                case ExtrasTierWriteOutcome.Written:
                {
                    // The game config is already written here. A failed mirror update is reported
                    // as pending rather than triggering a rollback.
                    var mirror = await _api.UpdateExtrasMirrorAsync(
                        new ExtrasMirrorUpdateDto(_context.AldaDexServerId, write.After.Growth, write.After.Carcass),
                        _closed.Token);
                    if (mirror.Error is null && mirror.Value is not null)
                        _extras = mirror.Value;
                    _extrasTiers = null;
                    return mirror.Error is null
                        ? (ExtrasTierTexts.Saved, false, false)
                        : (ExtrasTierTexts.MirrorLater, true, false);
                }
                // An unknown outcome may or may not have written the config, so the backend save
                // is kept and nothing is rolled back.
                case ExtrasTierWriteOutcome.Unknown:
                    _extrasTiers = null;
                    return (ExtrasTierTexts.Unknown, true, false);
            }

            // The game config was not written: put the saved tiers back.
            var rollback = await _api.SaveExtrasPriceTiersAsync(
                o.Kind,
                o.OfferId,
                new SaveExtrasPriceTiersRequestDto(plan.PreviousTiers, Array.Empty<string>(), plan.AlvefenTiers, true),
                CancellationToken.None);
            // The rollback above uses CancellationToken.None so closing the window cannot leave
            // the backend ahead of the unwritten game config.
            if (rollback.Error is null && rollback.Value is not null)
                _extras = rollback.Value;

            string message;
            // The message reports rollback trouble first. Only a clean rollback explains why the
            // game write failed.
            if (rollback.Error is { } skipped && skipped.Code == TiersChangedCode)
            {
                message = ExtrasTierTexts.RollbackSkipped;
            }
            else if (rollback.Error is { } rollbackError)
            {
                message = ExtrasTierTexts.RollbackFailed(AdminText.ApiError(rollbackError, rollbackError.Code ?? ""));
            }
            else
            {
                message = write.Outcome == ExtrasTierWriteOutcome.ConfigChanged
                    ? ExtrasTierTexts.Changed
                    : ExtrasTierTexts.Rejected(ExtrasTierErrorText(write.ErrorCode));
            }

            // On a config conflict, the editor is reopened on the current config. Otherwise any
            // state the failed write still reported is mirrored to the backend.
            if (write.Outcome == ExtrasTierWriteOutcome.ConfigChanged)
            {
                var (current, _) = await host.ReadExtrasConfigSnapshotAsync(o.Kind, _closed.Token);
                if (current is null)
                    _extrasTiers = null;
                else
                    await ReopenExtrasTiersAsync(o, current);
            }
            else if (write.After is not null)
            {
                var mirror = await _api.UpdateExtrasMirrorAsync(
                    new ExtrasMirrorUpdateDto(_context.AldaDexServerId, write.After.Growth, write.After.Carcass),
                    _closed.Token);
                if (mirror.Value is not null)
                    _extras = mirror.Value;
            }

            // TiersChanged here reflects only the rollback; the game write's own failure is
            // already carried by the message.
            return (message, true, rollback.Error is { } error && error.Code == TiersChangedCode);
        }
    }
}
