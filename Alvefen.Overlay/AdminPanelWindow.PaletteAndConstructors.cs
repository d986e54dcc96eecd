/*
 * Supplies the panel's two public entry constructors and its command palette. Both constructors
 * feed a shared constructor, the owner variant with an empty access set. Rendering takes a
 * permission-filtered snapshot of tabs, server pages, the selected player and the roster, lets
 * AdminCommandPalette build and order entries from it plus the query and recent ids, and draws
 * them into _paletteResults. _paletteRows and _paletteHighlight are rebuilt together and must stay
 * in step, because row handlers and keyboard movement index into that list. Running an entry
 * resolves it again against a fresh snapshot, so changes between render and click are caught
 * before anything acts.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Regular AldaDex admin entry point: passes ownerMode as false with the caller's real access
    /// set.
    /// </summary>
    public AdminPanelWindow(AlvefenApiClient api, OverlayAdminAccessDto context, AldaDexServerAccess access, AdminWindowPlacement? placement = null)
        : this(api, context, access, false, placement)
    {
    }

    /// <summary>Platform owner mode: no AldaDex session, an empty access set, only the owner's areas.</summary>
    public AdminPanelWindow(AlvefenApiClient api, OverlayAdminAccessDto context, bool ownerMode, AdminWindowPlacement? placement = null)
        : this(api, context, AdminOwnerMode.EmptyAccess(context.AldaDexServerId), ownerMode, placement)
    {
    }

    /// <summary>Builds the palette's read-only view of the panel: permitted tabs, server pages, the selected player and the roster.</summary>
    internal AdminPaletteSnapshot PaletteSnapshot()
    {
        // Without palette use the snapshot is empty, so the palette offers nothing.
        if (!CanUsePalette) return AdminPaletteSnapshot.Empty;
        // Each nav button's Tag holds its tab key as a string, and only permitted tabs are kept.
        var tabs = NavTabs.Where(b => IsTabAllowed((string)b.Tag!)).Select(b => new AdminPaletteTab((string)b.Tag!, RailLabel(b), RailGlyph(b))).ToList();

        var pages = new List<AdminPaletteServerPage>();
        // Server pages are listed only when the Server tab itself is permitted.
        if (IsTabAllowed("Server"))
        {
            foreach (var key in VisibleServerGroupKeys(true))
            {
                var g = ServerGroups.FirstOrDefault(g => g.Key == key);
                // The Diagnostics group takes its name from AdminText rather than from the group's
                // own Title.
                var groupName = key == "Diagnostics" ? AdminText.ServerDiagnostics : g.Title;
                var theme = GroupMeta.TryGetValue(key, out var m) ? m.Icon : "";
                var subs = (g.Sections ?? []).Where(sb => GroupVisible(key, sb.Key)).ToList();
                // More than one visible section gives one page per section with a three-part
                // breadcrumb. One or none gives a single group-level page with a null Sub.
                // Example: three visible sections yield three entries, and one yields a single
                // "Server › group" entry.
                if (subs.Count > 1)
                    foreach (var sb in subs)
                        pages.Add(new AdminPaletteServerPage(key, sb.Key, $"{AdminText.NavServer} › {groupName} › {sb.Title}", theme));
                else
                    pages.Add(new AdminPaletteServerPage(key, null, AdminText.NavServer + " › " + groupName, theme));
            }
        }

        // Player actions are offered only when some roster tab (Players, Garage or Wallet) is
        // permitted.
        var teleportEligible = IsTabAllowed("Players") || IsTabAllowed("Garage") || IsTabAllowed("Wallet");
        AdminPaletteSelection? selection = null;
        if (teleportEligible)
        {
            var target = PaletteSelectedPlayer();
            if (target is not null)
            {
                // GoTo and Bring are each enabled only when TeleportBlock reports None for that
                // mode. The label falls back to the SteamId when the name is null.
                selection = new AdminPaletteSelection(
                    target.SteamId,
                    target.Name ?? target.SteamId,
                    TeleportBlock(target, AdminTeleportMode.GoTo) == AdminTeleportBlock.None,
                    TeleportBlock(target, AdminTeleportMode.Bring) == AdminTeleportBlock.None,
                    IsTabAllowed("Garage"),
                    IsTabAllowed("Wallet"));
            }
        }

        // The roster comes from _data, so players hidden by the current search or filter are still
        // included.
        var players = _data.Select(d => new AdminPalettePlayer(d.SteamId, d.Name, d.Online)).ToList();
        // Refresh counts as available only when the button is both enabled and visible.
        return new AdminPaletteSnapshot(teleportEligible, _listLoaded, players, tabs, pages, selection, _refresh.IsEnabled && _refresh.IsVisible);
    }

    /// <summary>The selected roster row's player, preferring the loaded detail when it belongs to the same player.</summary>
    private OverlayAdminPlayerDto? PaletteSelectedPlayer()
    {
        if (_players.SelectedItem is not PlayerRow row) return null;
        // Cached detail is used only when both the bundle id and the detail's own id match the
        // selected row. Otherwise the row's list data is returned, so another player's detail is
        // never shown.
        return _cachedDetail is { } d && _bundleSteamId == row.Player.SteamId && d.SteamId == row.Player.SteamId ? d : row.Player;
    }

    /// <summary>The rail entry behind a nav tab — its TextBlock glyph, not the whole panel.</summary>
    private static string RailGlyph(Button tab) => (tab.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";

    /// <summary>Redraws the rows from scratch, grouped under section headers.</summary>
    private void RenderPaletteResults()
    {
        var entries = AdminCommandPalette.Build(PaletteSnapshot(), _paletteQuery.Text, PaletteRecent.Ids);
        _paletteResults.Children.Clear();
        _paletteRows.Clear();
        AdminPaletteSection? last = null;
        foreach (var e in entries)
        {
            // A header is emitted whenever the section differs from the previous entry's. Build is
            // expected to keep each section contiguous, or that section gets a second header.
            if (e.Section != last)
            {
                last = e.Section;
                // The first header gets a smaller top margin (4) than later ones (12).
                var header = new TextBlock { Text = PaletteSectionTitle(e.Section).ToUpper(Loc.Culture), Style = Res("AdminCaptionStyle"), Margin = new Thickness(10, _paletteResults.Children.Count == 0 ? 4 : 12, 0, 4) };
                AutomationProperties.SetAutomationId(header, "AdminPaletteSection:" + e.Section);
                _paletteResults.Children.Add(header);
            }
            // The index is the row's position in _paletteRows, with headers excluded. It is the
            // same index _paletteHighlight uses.
            var row = PaletteRow(e, _paletteRows.Count);
            _paletteResults.Children.Add(row);
            _paletteRows.Add((e, row));
        }
        if (entries.Count == 0)
            _paletteResults.Children.Add(new TextBlock { Text = Loc.T("AdminUi_Palette_NoResults"), Style = Res("AdminHelpStyle"), Margin = new Thickness(10, 12, 10, 12) });
        // Starts on the first enabled row. With none enabled it is -1, so PaletteHighlighted is
        // null and Enter does nothing.
        _paletteHighlight = _paletteRows.FindIndex(r => r.Entry.Enabled);
        ApplyPaletteHighlight(scroll: false);
        _paletteScroll.ScrollToTop();
    }

    private static string PaletteSectionTitle(AdminPaletteSection section) => section switch
    {
        AdminPaletteSection.Recent => Loc.T("AdminUi_Palette_SectionRecent"),
        AdminPaletteSection.Players => Loc.T("AdminUi_Palette_SectionPlayers"),
        AdminPaletteSection.Actions => Loc.T("AdminUi_Palette_SectionActions"),
        _ => Loc.T("AdminUi_Palette_SectionNavigation"),
    };

    private Border PaletteRow(AdminPaletteEntry entry, int index)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });   // icon column
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Entries whose Online is null, which are not players, use the plain body brush.
        var icon = Glyph(entry.Glyph, 14, entry.Online == true ? ResBrush("AdminOnlineBrush") : entry.Online == false ? ResBrush("AdminOfflineBrush") : ResBrush("AdminBodyTextBrush")); // player presence colour
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        var title = new TextBlock { Text = entry.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ResBrush("AdminHeadingTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = entry.Title };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(entry.Detail))
        {
            var detail = new TextBlock { Text = entry.Detail, FontSize = 11.5, Foreground = ResBrush("AdminMutedTextBrush"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(detail, 2);
            grid.Children.Add(detail);
        }
        var row = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8, 12, 8),
            Background = Brushes.Transparent,
            Cursor = entry.Enabled ? Cursors.Hand : Cursors.Arrow,
            Opacity = entry.Enabled ? 1 : 0.6,
        };
        AutomationProperties.SetAutomationId(row, "AdminPaletteEntry:" + entry.Id);
        AutomationProperties.SetName(row, entry.Title);
        // Disabled rows get no handlers, so hovering cannot highlight them and clicking cannot run
        // them.
        if (entry.Enabled)
        {
            // The captured index stays valid until the next render clears and rebuilds both lists.
            row.MouseEnter += (_, _) => { _paletteHighlight = index; ApplyPaletteHighlight(scroll: false); };
            row.MouseLeftButtonUp += (_, _) => RunPaletteEntry(entry);
        }
        return row;
    }

    /// <summary>
    /// The sign of step gives the direction and its size the number of enabled rows to move.
    /// Disabled rows are skipped and there is no wrap-around. Example: rows [on, off, on] at 0 with
    /// step +1 land on 2. Step +5 from 0 also ends at 2, because the loop breaks when it runs past
    /// the end.
    /// </summary>
    private void MovePaletteHighlight(int step)
    {
        if (_paletteRows.Count == 0) return;
        var dir = Math.Sign(step);
        var i = _paletteHighlight;
        for (var moved = 0; moved < Math.Abs(step); moved++)
        {
            var next = i + dir;
            while (next >= 0 && next < _paletteRows.Count && !_paletteRows[next].Entry.Enabled) next += dir;
            if (next < 0 || next >= _paletteRows.Count) break;
            i = next;
        }
        // No redraw or scroll when nothing moved, or when no enabled row was ever reached.
        if (i == _paletteHighlight || i < 0) return;
        _paletteHighlight = i;
        ApplyPaletteHighlight(scroll: true);
    }

    private void ApplyPaletteHighlight(bool scroll)
    {
        for (var i = 0; i < _paletteRows.Count; i++)
            _paletteRows[i].Row.Background = i == _paletteHighlight ? ResBrush("AdminAccentSelectedBrush") : (Brush)Brushes.Transparent;
        // Only keyboard moves scroll. Hover passes false so the list does not shift under the
        // pointer.
        if (scroll && _paletteHighlight >= 0) _paletteRows[_paletteHighlight].Row.BringIntoView();
    }

    /// <summary>The keyboard cursor's destination, for Enter.</summary>
    internal AdminPaletteEntry? PaletteHighlighted => _paletteHighlight >= 0 && _paletteHighlight < _paletteRows.Count ? _paletteRows[_paletteHighlight].Entry : null;

    /// <summary>
    /// Returns a snapshot copy, so later renders do not change a list already handed out.
    /// </summary>
    internal IReadOnlyList<AdminPaletteEntry> PaletteEntries => _paletteRows.Select(r => r.Entry).ToList();

    /// <summary>Re-resolves the chosen entry against a fresh snapshot, then runs it the way a click would.</summary>
    internal void RunPaletteEntry(AdminPaletteEntry entry)
    {
        if (!entry.Enabled) return;
        // Matching is by Id against a fresh candidate set, so an entry whose permission or target
        // changed since rendering is refused.
        var destination = AdminCommandPalette.Candidates(PaletteSnapshot()).FirstOrDefault(c => c.Id == entry.Id && c.Enabled);
        // Focus goes back to its earlier place only on failure. On success the destination view
        // takes over.
        ClosePalette(restoreFocus: destination is null);
        if (destination is null)
        {
            Notice(Loc.T("Wheel_Admin_NotAvailable"));
            return;
        }
        // Only entries that actually resolve are recorded as recent.
        PaletteRecent.Remember(destination.Id);
        switch (destination.Kind)
        {
            case AdminPaletteKind.Player: SelectPlayerFromPalette(destination.SteamId!); return;
            case AdminPaletteKind.Tab: SelectTab(destination.Tab!); return;
            case AdminPaletteKind.ServerPage:
                // The group and optional sub are stored before SelectTab("Server"), so they are
                // already set when the tab is selected.
                _serverGroup = destination.Group!;
                if (destination.Sub is string sub)
                {
                    _serverSub[destination.Group!] = sub;
                    if (sub == "Logs") _logsQuery = new LogsQuery(null, null, null); // default view
                }
                SelectTab("Server");
                return;
            // The selected player may have changed since the palette was rendered.
            case AdminPaletteKind.TeleportGoTo or AdminPaletteKind.TeleportBring:
                var current = PaletteSelectedPlayer();
                // Compared by SteamId against the live selection, not the snapshot's.
                if (current is null || current.SteamId != destination.SteamId) { Notice(Loc.T("Wheel_Admin_TargetChanged")); return; }
                RunTeleportAsync(current.SteamId, current.Name ?? current.SteamId, current.Online,
                    destination.Kind == AdminPaletteKind.TeleportBring ? AdminTeleportMode.Bring : AdminTeleportMode.GoTo);
                return;
            case AdminPaletteKind.OpenGarage or AdminPaletteKind.OpenWallet: SelectTab(destination.Tab!); return;
            // Reuses the refresh button's own click handler with synthesized click args.
            case AdminPaletteKind.Refresh: RefreshClicked(_refresh, new RoutedEventArgs(Button.ClickEvent, _refresh)); return;
            case AdminPaletteKind.PlayersLoading: return; // roster still loading
        }
    }

    /// <summary>Picks a player row anywhere that is permitted to: Players directly, Garage/Wallet by reroute (a palette jump must land on the roster a click would).</summary>
    private void SelectPlayerFromPalette(string steamId)
    {
        // Players is chosen when permitted. Otherwise an open Garage or Wallet tab is kept, then
        // Garage if permitted, then Wallet. Example: with only Garage and Wallet allowed and
        // Wallet open, the palette stays on Wallet.
        var target = IsTabAllowed("Players") ? "Players" : _tab is "Garage" or "Wallet" ? _tab : IsTabAllowed("Garage") ? "Garage" : "Wallet";
        if (_tab != target) SelectTab(target);
        // Filters are cleared only when the player is missing and some search or overlay filter is
        // active. A visible player keeps the admin's current filtering.
        if (PlayerRowFor(steamId) is null && (!string.IsNullOrEmpty(_search.Text) || _overlayFilter != "all"))
        {
            // The player is hidden by the search or the overlay filter, so clear both.
            _search.Text = "";
            // Stopped so a pending tick from earlier typing does not run after the reset.
            _searchTimer.Stop();
            _overlayFilter = "all";
            RenderOverlayFilter();
            // Re-filters the roster with the cleared criteria so the target row can appear.
            Filter();
        }
        var row = PlayerRowFor(steamId);
        // Still missing after clearing filters means the player is not in the roster, so a notice
        // is shown instead of a selection.
        if (row is null) { Notice(Loc.T("Wheel_Admin_TargetChanged")); return; }
        _players.SelectedItem = row;
        _players.ScrollIntoView(row);
    }

    /// <summary>Monotonic clock started at construction — wall-clock time would be corrupted by an NTP step or manual time change.</summary>
    internal Stopwatch OpenClock { get; init; } = Stopwatch.StartNew();

}
