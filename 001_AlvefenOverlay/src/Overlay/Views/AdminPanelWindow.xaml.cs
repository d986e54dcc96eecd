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
        var version = _selectionVersion;
        var fresh = _bundleFresh;
        _bundleFresh = false;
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
            return;
        }
        finally
        {
            if (ReferenceEquals(_bundleCts, cts)) _bundleCts = null;
        }
        if (_closed.IsCancellationRequested || version != _selectionVersion || Selected != selected) return;
        var detailResult = await detailTask;
        var garageResult = await garageTask;
        var walletResult = await walletTask;
        var positionResult = await positionTask;
        _bundles.TryGetValue(selected, out var previous);
        _bundleSteamId = selected;
        _cachedDetail = AdminRequestRules.Merge(detailResult.Ok, detailResult.Value, previous?.Detail);
        _detailError = _cachedDetail is null ? MainWindow.DescribeAdminAccessError(detailResult.Error) : null;
        _cachedGarage = AdminRequestRules.Merge(garageResult.Ok, garageResult.Value, previous?.Garage);
        _garageError = _cachedGarage is null ? MainWindow.DescribeAdminAccessError(garageResult.Error) : null;
        _cachedWallet = AdminRequestRules.Merge(walletResult.Ok, walletResult.Value, previous?.Wallet);
        _walletError = _cachedWallet is null ? MainWindow.DescribeAdminAccessError(walletResult.Error) : null;
        _cachedPosition = positionResult.Ok && positionResult.Value?.SteamId == selected
            ? positionResult.Value
            : positionResult.Ok ? null : previous?.Position;
        var complete = detailResult.Ok && garageResult.Ok && walletResult.Ok && positionResult.Ok;
        _bundles[selected] = new PlayerBundle(_cachedDetail, _cachedPosition, _cachedGarage, _cachedWallet,
            complete ? DateTimeOffset.UtcNow : previous?.At ?? DateTimeOffset.MinValue);
        if (!complete && previous is not null) _status.Text = Loc.T("Admin_RefreshFailed");
        if (_deathSnapshotsFor != selected || fresh) _deathSnapshotsFor = null;
        RenderTab();
    }

    private static void PulseIntoView(FrameworkElement anchor)
    {
        anchor.BringIntoView();
        var target = anchor.Parent as FrameworkElement;
        if (target is not null)
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase() });
    }

    private void WireBalanceActions(string steamId,
        System.Windows.Controls.TextBox amountBox, System.Windows.Controls.Button giveBtn,
        System.Windows.Controls.Button takeBtn, System.Windows.Controls.TextBox reasonBox)
    {
        var pending = false;

        void UpdateBalanceButtons()
        {
            var writeable = WalletWriteAllowed(steamId, amountBox.Text, pending);
            giveBtn.IsEnabled = writeable;
            takeBtn.IsEnabled = writeable;
        }

        async Task ChangeBalanceAsync(int sign)
        {
            if (AdminNumber.TryRead(amountBox, 1, 1_000_000_000, true, out var raw) == false) return;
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
                var result = await AdminSessionHost.AdjustBalanceAsync(steamId, sign * (int)raw, reasonBox.Text, _closed.Token);
                ToastWindow.ShowMessage(this, result.Success ? AdminText.BalanceApplied : DescribeAdminWriteError(result.ErrorCode), !result.Success);
                if (result.Success) await ReloadWalletAsync(steamId);
            }
            finally
            {
                pending = false;
                UpdateBalanceButtons();
            }
        }

        amountBox.TextChanged += (_, _) => UpdateBalanceButtons();
        giveBtn.Click += async (_, _) => await ChangeBalanceAsync(1);
        takeBtn.Click += async (_, _) => await ChangeBalanceAsync(-1);
    }

    private UIElement AddForm(string steamId)
    {
        var active = AdminText.Field(Loc.T("Admin_StatActive"));
        var generation = AdminText.Field(Loc.T("Admin_StatGen"));
        if (_catalogsFor != steamId || _cachedCatalogs is null)
            return StateCardWithAction(AdminText.CatalogUnavailable, AdminText.Retry, () => RetryCatalogs(steamId, false));
        var catalogs = _cachedCatalogs;
        var species = AdminSearchableSelect.Create(catalogs.Species.Select(s => (s, AldaDexSpecies.Display(s))));
        var growth = new System.Windows.Controls.TextBox { Text = "100.0", Style = (Style)FindResource("AdminInputStyle"), MaxLength = 5 };
        WireNumberBox(growth, 1, 100, false);
        string gender = AdminText.Genders[0].Value;
        string elderType = AdminText.ElderTypes[0].Value;
        var genderHost = new ContentControl();
        var elderHost = new ContentControl();
        void RenderSegments()
        {
            genderHost.Content = Segments(AdminText.Genders.Select(g => (g.Value, g.Label)), gender,
                v => { gender = v; RenderSegments(); }, false);
            elderHost.Content = Segments(AdminText.ElderTypes.Select(e => (e.Value, e.Label)), elderType,
                v => { elderType = v; RenderSegments(); }, false);
            ((FrameworkElement)genderHost.Content).Margin = new Thickness(0);
            ((FrameworkElement)elderHost.Content).Margin = new Thickness(0);
        }
        RenderSegments();
        var editor = new MutationSlotsEditor(AdminTextUi.EditMenu, WireNumberBox) { ScrollHost = _contentScroll };
        editor.ApplyGroups(3, new MutationGroups(["activeResource.head1"], ["genResource.head1"], [], []));
        var panel = new StackPanel();
        var identity = Card(Loc.T("Admin_AddIdentity"));
        identity.Child = new StackPanel { Children = { Field(AdminText.Species, species), genderHost, Field(Loc.T("Admin_StatGrowth"), growth) } };
        panel.Children.Add(identity);
        var lineage = Card(Loc.T("Admin_AddLineage"));
        lineage.Child = new StackPanel { Children = { PanelText(AdminText.ElderType), elderHost, PanelText(string.Concat(AdminText.ElderType, ": ", AdminText.Elder)), PanelText($"{AdminText.BuilderHint} · {active} / {generation}"), editor } };
        panel.Children.Add(lineage);
        var add = AdminActionButton(Loc.T("Admin_AddDinoConfirm"), async () =>
        {
            if (species.SelectedValueKey is not { } selectedSpecies ||
                !catalogs.Species.Contains(selectedSpecies))
            {
                AdminFieldError.Show(species, AdminText.SelectSpecies);
                return;
            }
            if (!AdminNumber.TryRead(growth, 1, 100, false, out var percent)) return;
            if (!editor.TryGetGroups(out var groups, out var invalid))
            {
                ToastWindow.ShowMessage(this, invalid ?? AdminText.InvalidValue, true);
                return;
            }
            if (Selected != steamId || _bundleSteamId != steamId)
            {
                ToastWindow.ShowMessage(this, AdminText.SelectionChangedAction, true);
                return;
            }
            var confirmText = string.Format(
                GarageTexts.AddConfirmText,
                AldaDexSpecies.Display(selectedSpecies),
                percent.ToString("0.#", Loc.Culture),
                AdminText.GenderLabel(gender),
                AdminText.ElderTypes.First(e => e.Value == elderType).Label,
                _cachedDetail?.Name ?? steamId);
            if (!ConfirmDialogWindow.Ask(this, GarageTexts.AddConfirmTitle, confirmText, AdminText.Add, AdminText.Cancel)) return;
            if (!Guard(AdminCapability.AddPlayerGarageDino)) return;
            var result = await AdminSessionHost.AddPlayerGarageDinoAsync(steamId, selectedSpecies, percent, gender, groups.Active, groups.Parent, groups.ElderA, groups.ElderB, elderType, cancellationToken: _closed.Token);
            await ReportWriteResultAsync(result, steamId, AdminText.GarageAdded);
        }, disabledReason: AdminText.Disabled_AddDino_Reason);
        return new StackPanel { Children = { panel, add } };
    }

    private async Task ApplyNutritionCoreAsync(string steamId,
        System.Windows.Controls.TextBox carbBox, System.Windows.Controls.TextBox proteinBox,
        System.Windows.Controls.TextBox lipidBox, NutritionState? known)
    {
        if (!TryReadNutritionEdit(carbBox, known?.Carb, out var carb) |
            !TryReadNutritionEdit(proteinBox, known?.Protein, out var protein) |
            !TryReadNutritionEdit(lipidBox, known?.Lipid, out var lipid)) return;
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
