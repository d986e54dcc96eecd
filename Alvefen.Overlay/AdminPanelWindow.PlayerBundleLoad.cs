/*
 * Loads a selected player's detail, garage, wallet and position in parallel, merges each result
 * with that player's previously cached bundle, records per-section error text and re-renders the
 * tab. A newer load cancels an older one, and results are dropped if the window closed or the
 * selection changed meanwhile. Balance buttons are wired so they are enabled only while a write is
 * allowed and no adjustment is pending. Writes pass a capability Guard before calling
 * AdminSessionHost, and a successful balance change reloads the wallet.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    private async Task LoadPlayerBundle()
    {
        var selected = Selected;
        if (selected is null) return;
        // Captured so results arriving after the selection changed can be discarded once the
        // requests finish.
        var version = _selectionVersion;
        // The fresh flag is consumed by this load only; it is passed to three of the API calls and
        // also clears death snapshots.
        var fresh = _bundleFresh;
        _bundleFresh = false;
        // Cancels any in-flight load so only the latest one proceeds; the linked source also
        // cancels when the window closes.
        _bundleCts?.Cancel();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _bundleCts = cts;
        var detailTask = _api.GetAdminPlayerAsync(selected, cts.Token, fresh);
        var garageTask = _api.GetAdminGarageAsync(selected, cts.Token, fresh);
        var walletTask = _api.GetAdminWalletAsync(selected, cts.Token, fresh);
        var positionTask = _api.GetAdminPlayerPositionAsync(selected, cts.Token);
        try
        {
            await Task.WhenAll(detailTask, garageTask, walletTask, positionTask);
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            // Cancellation not caused by closing means a newer load superseded this one, so it
            // exits quietly; cancellation on close propagates.
            return;
        }
        finally
        {
            // Clears the field only if a newer load has not already replaced it.
            if (ReferenceEquals(_bundleCts, cts)) _bundleCts = null;
        }
        if (_closed.IsCancellationRequested || version != _selectionVersion || Selected != selected) return;
        // All tasks have completed here, so these awaits only unwrap results.
        var detailResult = await detailTask;
        var garageResult = await garageTask;
        var walletResult = await walletTask;
        var positionResult = await positionTask;
        _bundles.TryGetValue(selected, out var previous);
        _bundleSteamId = selected;
        _cachedDetail = AdminRequestRules.Merge(detailResult.Ok, detailResult.Value, previous?.Detail);
        // Error text is set only when merging produced no value to show.
        _detailError = _cachedDetail is null ? MainWindow.DescribeAdminAccessError(detailResult.Error) : null;
        _cachedGarage = AdminRequestRules.Merge(garageResult.Ok, garageResult.Value, previous?.Garage);
        _garageError = _cachedGarage is null ? MainWindow.DescribeAdminAccessError(garageResult.Error) : null;
        _cachedWallet = AdminRequestRules.Merge(walletResult.Ok, walletResult.Value, previous?.Wallet);
        _walletError = _cachedWallet is null ? MainWindow.DescribeAdminAccessError(walletResult.Error) : null;
        // A successful position is used only if it belongs to the selected player, otherwise null;
        // a failed request keeps the previous position.
        _cachedPosition = positionResult.Ok && positionResult.Value?.SteamId == selected
            ? positionResult.Value
            : positionResult.Ok ? null : previous?.Position;
        // The timestamp advances only when all four requests succeed; otherwise it keeps the
        // previous time, or MinValue on a first load.
        var complete = detailResult.Ok && garageResult.Ok && walletResult.Ok && positionResult.Ok;
        _bundles[selected] = new PlayerBundle(_cachedDetail, _cachedPosition, _cachedGarage, _cachedWallet,
            complete ? DateTimeOffset.UtcNow : previous?.At ?? DateTimeOffset.MinValue);
        // A refresh failure is reported only when older data is still being shown.
        if (!complete && previous is not null) _status.Text = Loc.T("Admin_RefreshFailed");
        if (_deathSnapshotsFor != selected || fresh) _deathSnapshotsFor = null;
        RenderTab();
    }

    private static void PulseIntoView(FrameworkElement anchor)
    {
        anchor.BringIntoView();
        // The parent fades from 0.55 to full opacity over 420 ms to draw attention to the anchor.
        var target = anchor.Parent as FrameworkElement;
        if (target is not null)
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase() });
    }

    private void WireBalanceActions(string steamId,
        System.Windows.Controls.TextBox amountBox, System.Windows.Controls.Button giveBtn,
        System.Windows.Controls.Button takeBtn, System.Windows.Controls.TextBox reasonBox)
    {
        // Shared by both closures to keep the buttons disabled while an adjustment is in flight.
        var pending = false;

        void UpdateBalanceButtons()
        {
            var writeable = WalletWriteAllowed(steamId, amountBox.Text, pending);
            giveBtn.IsEnabled = writeable;
            takeBtn.IsEnabled = writeable;
        }

        async Task ChangeBalanceAsync(int sign)
        {
            // The amount must lie between 1 and 1,000,000,000.
            if (AdminNumber.TryRead(amountBox, 1, 1_000_000_000, true, out var raw) == false) return;
            // Stops the write if another player was selected, or another player's bundle was
            // loaded, after these controls were built.
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            if (!Guard(AdminCapability.AdjustBalance)) return;
            pending = true;
            UpdateBalanceButtons();
            try
            {
                // The sign turns the amount into a credit or debit, so taking 250 sends -250.
                var result = await AdminSessionHost.AdjustBalanceAsync(steamId, sign * (int)raw, reasonBox.Text, _closed.Token);
                ToastWindow.ShowMessage(this, result.Success ? AdminText.BalanceApplied : DescribeAdminWriteError(result.ErrorCode), !result.Success);
                if (result.Success) await ReloadWalletAsync(steamId);
            }
            finally
            {
                // Runs even if the call throws, so the buttons are re-evaluated.
                pending = false;
                UpdateBalanceButtons();
            }
        }

        amountBox.TextChanged += (_, _) => UpdateBalanceButtons();
        giveBtn.Click += async (_, _) => await ChangeBalanceAsync(1);
        takeBtn.Click += async (_, _) => await ChangeBalanceAsync(-1);
    }

    private async Task ApplyNutritionCoreAsync(string steamId,
        System.Windows.Controls.TextBox carbBox, System.Windows.Controls.TextBox proteinBox,
        System.Windows.Controls.TextBox lipidBox, NutritionState? known)
    {
        // The non-short-circuit | runs all three reads even when an earlier one fails.
        if (!TryReadNutritionEdit(carbBox, known?.Carb, out var carb) |
            !TryReadNutritionEdit(proteinBox, known?.Protein, out var protein) |
            !TryReadNutritionEdit(lipidBox, known?.Lipid, out var lipid)) return;
        // All three null means no field holds a change.
        if (carb is null && protein is null && lipid is null)
        {
            ToastWindow.ShowMessage(this, AdminText.NothingToApply, true);
            return;
        }
        if (!Guard(AdminCapability.SetNutrition)) return;
        var result = await AdminSessionHost.SetNutritionAsync(steamId, carb, protein, lipid, "", _closed.Token);
        await ReportWriteResultAsync(result, steamId, AdminText.NutritionApplied);
    }
}
