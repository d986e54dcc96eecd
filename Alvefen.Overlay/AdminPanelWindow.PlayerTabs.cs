using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

// The player list and the per-player tabs (Players, Garage, Wallet).
public partial class AdminPanelWindow
{
    private string? Selected => (_players.SelectedItem as PlayerRow)?.Player.SteamId;

    private async Task LoadPlayers()
    {
        var result = await _api.GetAdminPlayersAsync(_closed.Token);
        if (!Accept(result))
            return;
        _data = result.Value!.Players;
        _listLoaded = true;
        Filter();
        if (AdminPlayerListStateRules.From(result.Value.State ?? "", _data.Count) == AdminPlayerListState.Delayed)
            _status.Text = Loc.T("Admin_ListDelayed");
        ShowSelection();
    }

    // Search text and overlay filter narrow the loaded roster; the selection survives when still listed.
    private void Filter()
    {
        var query = _search.Text.Trim();
        var keep = Selected;
        var rows = _data
            .Where(p => AdminOverlayPresenceText.MatchesFilter(p.Overlay, _overlayFilter))
            .Where(p => query.Length == 0
                || (p.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || p.SteamId.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(p => new PlayerRow(p))
            .ToList();
        _players.ItemsSource = rows;
        if (keep is not null)
            _players.SelectedItem = rows.FirstOrDefault(r => r.Player.SteamId == keep);
        if (_listLoaded)
            _count.Text = string.Format(AdminText.PlayerCount, rows.Count, _data.Count);
        _empty.Visibility = _listLoaded && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateOnlineChip();
        if (PaletteOpen)
            RenderPaletteResults();
    }

    private void UpdateOnlineChip()
    {
        _onlineChipText.Text = $"{_data.Count(p => p.Online)} {AdminText.Online}";
        _onlineChip.Visibility = _listLoaded && !_accessRevoked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetRailItem(Button tab, string glyph, string label, string? tooltip)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Glyph(glyph, 16, ResBrush("AdminBodyTextBrush"));
        icon.Margin = new Thickness(0, 0, 10, 0);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        tab.Content = content;
        tab.ToolTip = tooltip ?? label;
    }

    // Paints the selected player's tab from the loaded bundle.
    private void RenderTab()
    {
        if (_accessRevoked || _tab is not ("Players" or "Garage" or "Wallet"))
            return;
        var row = _players.SelectedItem as PlayerRow;
        ClearRoot();
        if (row is null)
        {
            EmptyState(AdminText.SelectPlayer, AdminText.SelectPlayerHint, "\uE77B");
            return;
        }
        if (_bundleSteamId != row.Player.SteamId)
        {
            LoadingRows(4, 38);
            return;
        }
        switch (_tab)
        {
            case "Garage":
                if (_cachedGarage is null && _garageError is not null)
                    InlineError(_garageError, (AdminText.Retry, LoadBundleClicked));
                RenderGarage();
                break;
            case "Wallet":
                RenderWallet(row.Player.SteamId);
                break;
            default:
                RenderPlayer(_cachedDetail ?? row.Player);
                break;
        }
    }

    private void RenderPlayer(OverlayAdminPlayerDto p)
    {
        if (_detailError is not null)
            InlineError(_detailError, (AdminText.Retry, LoadBundleClicked));
        // Identity and actions on top, the contact card in the aside, the edit cards below.
        var columns = new AdminPlayerColumnsPanel();
        CurrentTarget.Children.Add(columns);
        _cardTargets.Push(columns.Top);
        BeginPlayerIdentityCard(p);
        AppendPlayerMeters(p);
        EndPlayerIdentityCard();
        AppendPlayerQuickActions(p);
        _cardTargets.Pop();
        _cardTargets.Push(columns.Aside);
        BeginPlayerContactCard();
        AppendPlayerPosition(p);
        AppendPlayerMessages(p);
        AppendTeamConversations(p);
        AppendDiscordTicketForPlayer(p);
        EndPlayerContactCard();
        _cardTargets.Pop();
        _cardTargets.Push(columns.Rest);
        AppendAdminWriteSections(p);
        _cardTargets.Pop();
        ApplyPendingWheelAnchor();
    }

    private void RenderWallet(string steamId)
    {
        BeginCard();
        SectionHeader(AdminText.NavWallet);
        if (_cachedWallet is not { } wallet)
            InlineError(_walletError ?? AdminText.NoWalletData, (AdminText.Retry, LoadBundleClicked));
        else
            MetricRow(AdminText.Balance, wallet.Balance is { } balance
                ? balance.ToString("N0", Loc.Culture) + " " + wallet.CurrencyLabel
                : AdminText.NoWalletData, mono: true);
        EndCard();
        AppendEconomySection(steamId);
    }

    // The header's session chip: green while an AldaDex session (or owner mode) is connected.
    private static ShellChipTone SessionChipTone(bool ownerMode, bool hasHost, bool connected)
        => ownerMode || (hasHost && connected) ? ShellChipTone.Success : ShellChipTone.Neutral;

    private void ApplySessionChipTone(ShellChipTone tone)
        => _sessionChip.SetResourceReference(Border.BorderBrushProperty,
            tone == ShellChipTone.Success ? "AdminOnlineBrush" : "AdminOfflineBrush");

    // An empty text field means "no value".
    private static string? Valueless(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // Re-reads the player's character past the cache, so a write is checked against the live dino.
    private Func<CancellationToken, Task<CharacterDto?>> FreshCharacterReader(string steamId) => async ct =>
    {
        var result = await _api.GetAdminPlayerAsync(steamId, ct, fresh: true);
        return result.Ok && result.Value?.SteamId == steamId ? result.Value.Character : null;
    };

    // After a balance change: re-read the wallet past the cache and repaint the tab.
    private async Task ReloadWalletAsync(string steamId)
    {
        var result = await _api.GetAdminWalletAsync(steamId, _closed.Token, fresh: true);
        if (_closed.IsCancellationRequested || _bundleSteamId != steamId)
            return;
        if (result.Ok && result.Value is { } wallet)
        {
            _cachedWallet = wallet;
            _walletError = null;
            if (_bundles.TryGetValue(steamId, out var bundle))
                _bundles[steamId] = bundle with { Wallet = wallet };
        }
        else
        {
            _walletError = MainWindow.DescribeAdminAccessError(result.Error);
        }
        RenderTab();
    }
}
