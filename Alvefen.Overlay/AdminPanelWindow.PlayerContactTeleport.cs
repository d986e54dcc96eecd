using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Text.Json;
using System.Security.Cryptography;
using System.Web;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Contracts;
using WpfClipboard = System.Windows.Clipboard;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    // Danger Zone: destructive actions are set apart from the other cards by separate styling.
    private void AppendPlayerDangerZone(OverlayAdminPlayerDto p, Func<AdminCapability, bool> has)
    {
        var shell = new StackPanel();
        var card = new Border { Style = Res("AdminDangerZoneStyle"), Child = shell };
        AutomationProperties.SetAutomationId(card, "AdminPlayerDangerZone");
        // The first card in a container gets no margin, so nothing is added above it.
        if (CurrentTarget.Children.Count == 0)
            card.Margin = new Thickness(0);
        CurrentTarget.Children.Add(card);
        _cardTargets.Push(shell);
        shell.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminUi_Player_DangerZone").ToUpper(Loc.Culture),
            Style = Res("AdminCaptionStyle"),
            Foreground = ResBrush("AdminDangerZoneTitleBrush"),
            Margin = new Thickness(0, 0, 0, 2),
        });
        shell.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminUi_Player_DangerZoneHint"),
            Style = Res("AdminHelpStyle"),
            Margin = new Thickness(0, 0, 0, 12),
        });
        // This only applies when neither message capability exists. Otherwise AppendPlayerMessages
        // sets the same anchor.
        if (has(AdminCapability.WarnPlayer) && !has(AdminCapability.SendDirectMessage) &&
            !has(AdminCapability.RevokeWarning))
        {
            // Without a message surface the Warn card is the first wheel target.
            MarkWheelAnchor("admin.player.messages");
        }

        var columns = new ColumnsPanel { MinColumnWidth = 300, ColumnGap = S5, RowGap = 8 };
        // CurrentTarget is the danger shell pushed above, so the columns panel sits inside the
        // danger card. Both pushes are undone by the two pops at the end, and the count has to
        // stay matched.
        CurrentTarget.Children.Add(columns);
        _cardTargets.Push(columns);
        if (has(AdminCapability.WarnPlayer))
            AppendWarnSection(p.SteamId);
        var kick = has(AdminCapability.KickPlayer);
        var slay = has(AdminCapability.SlayPlayer);
        var ban = has(AdminCapability.BanPlayer);
        if (kick || slay || ban)
            AppendModerationSection(p.SteamId, p.Online, kick, slay, ban);
        _cardTargets.Pop();
        _cardTargets.Pop();
    }

    // Primary actions tile: always visible verbs on the row itself; only the
    // rare, high-risk action remains in the Danger zone.
    private Button QuickTile(string glyph, string label, string automationId, bool warning = false)
    {
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var icon = Glyph(glyph, 20);
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        if (warning)
            icon.Foreground = ResBrush("AdminWarningBrush");
        else
            icon.SetResourceReference(TextBlock.ForegroundProperty, "AdminAccent");
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // The content is a StackPanel, so the label is also set as the automation name to give the
        // tile readable text.
        var tile = new Button { Content = stack, Style = Res("AdminQuickTileStyle") };
        AutomationProperties.SetAutomationId(tile, automationId);
        AutomationProperties.SetName(tile, label);
        return tile;
    }

    // Tile that opens another area — system state is opened like a door from
    // the landing card.
    private Button NavigationTile(string glyph, string label, string tab, string tooltip,
        string automationId)
    {
        var tile = QuickTile(glyph, label, automationId);
        tile.ToolTip = tooltip;
        tile.Click += (_, _) => SelectTab(tab);
        return tile;
    }

    // Player contact: where the person is, what leaves nothing behind (a message),
    // and how to reach them. The block is built once up front (containers pushed
    // for the whole async load), filled card by card, and hidden if nothing
    // ended up inside.
    private void BeginPlayerContactCard()
    {
        var shell = new StackPanel();
        var card = new Border
        {
            Style = Res("AdminPanelStyle"),
            Child = shell,
            Margin = new Thickness(0, 0, 0, S5),
            Padding = new Thickness(18, S4, 18, 10),
        };
        AutomationProperties.SetAutomationId(card, "AdminPlayerContact");
        CurrentTarget.Children.Add(card);
        shell.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminUi_Player_Contact"),
            Style = Res("AdminSectionTitleStyle"),
            Margin = new Thickness(0, 0, 0, 12),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        _playerContact = (card, shell);
        // This push stays in place across the whole async load. Every later Append lands in the
        // card until EndPlayerContactCard pops it, so the two calls must stay paired.
        _cardTargets.Push(shell);
    }

    private void EndPlayerContactCard()
    {
        _cardTargets.Pop();
        SyncPlayerContactCard();
    }

    private void SyncPlayerContactCard()
    {
        if (_playerContact is not var (card, panel))
            return;
        // Anything other than the built-in header counts: filled sections, or a
        // surface being assembled into the card right now.
        var hasContent = panel.Children.Cast<UIElement>().Skip(1).Any(
            e => e.Visibility != Visibility.Collapsed && (e is not Panel p || p.Children.Count > 0));
        card.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
    }

    // Message surface: direct messages and warning revocation share one surface.
    private void AppendPlayerMessages(OverlayAdminPlayerDto p)
    {
        var has = PlayerWriteChecks(p);
        // A null check set means the player's write surface is not available at all.
        if (has is null)
            return;

        var direct = has(AdminCapability.SendDirectMessage);
        var revoke = has(AdminCapability.RevokeWarning);
        if (!direct && !revoke)
            return;

        // The shell is only created when at least one capability exists. Otherwise nothing is
        // added, and SyncPlayerContactCard can hide the card.
        var shell = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        CurrentTarget.Children.Add(shell);
        _cardTargets.Push(shell);
        // A standalone card can be the start of the whole player surface; the
        // revoke card becomes the first wheel target when no Warn card exists.
        MarkWheelAnchor("admin.player.messages");
        AppendMessagesSection(p.SteamId, direct, revoke);
        _cardTargets.Pop();
    }

    // Position is shown only when it is genuinely known. Offline player =
    // honest "unavailable" + Offline badge, never a fake zero.
    private AdminWorldPosition? KnownPlayerPosition(OverlayAdminPlayerDto p)
    {
        var cached = _cachedPosition;
        // A cached position is used only when it belongs to this player. A position left over from
        // a previously selected player is ignored.
        var pos = cached is not null && cached.SteamId == p.SteamId ? cached : null;
        // Either source saying offline is enough. The DTO flag or a cached offline state both give
        // "unknown".
        if (!p.Online || pos?.Online == false)
            return null;

        return AdminPositionRules.Known(pos?.Position?.X, pos?.Position?.Y, pos?.Position?.Z);
    }

    private void AppendPlayerPosition(OverlayAdminPlayerDto p)
    {
        var position = KnownPlayerPosition(p);
        // One line instead of a full-width header row: LOCATION is a label,
        // X/Y/Z is the payload, Offline is the state badge.
        var header = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var label = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 4) };
        label.Children.Add(Glyph("\uE707", 12, position is null ? (Brush)ResBrush("AdminMutedTextBrush") : (Brush)Resources["AdminAccent"]));
        label.Children.Add(new TextBlock
        {
            Text = Loc.T("AdminPlayer_Position"),
            Style = Res("AdminLabelStyle"),
            FontSize = 12.5,
            Margin = new Thickness(6, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The tooltip rounds each axis to a whole number, so 123.6 shows as 124.
        label.Children.Add(position is null
            ? new TextBlock { Text = Loc.T("AdminPlayer_PositionUnavailable"), FontSize = 12.5, Foreground = ResBrush("AdminMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center }
            : new TextBlock
            {
                Text = position.Display,
                FontSize = 12.5,
                FontFamily = (FontFamily)FindResource("AdminMonoFont"),
                Foreground = ResBrush("AdminHeadingTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = $"X {position.X:0}  ·  Y {position.Y:0}  ·  Z {position.Z:0}",
            });
        header.Children.Add(label);
        // The Offline badge follows only the DTO flag. An online player can still show
        // "unavailable" when no known position is cached.
        if (!p.Online)
            header.Children.Add(StatusBadge(BadgeKind.Offline, Loc.T("AdminPlayer_PlayerOffline")));

        CurrentTarget.Children.Add(header);
    }

    // The player's destination actions as large tiles: teleport first, then
    // copying the coordinates when the position is known.
    private IEnumerable<Button> PlayerPositionTiles(OverlayAdminPlayerDto p)
    {
        foreach (var tile in TeleportButtons(p, true))
            yield return tile;
        var position = KnownPlayerPosition(p);
        if (position is null)
            yield break;

        // The closure holds the position from when the tile was built. A later position update
        // needs a rebuilt tile to be copied.
        var copy = QuickTile("\uE8C8", Loc.T("AdminPlayer_CopyCoordinates"), "AdminPlayerCopyCoordinates");
        copy.Click += (_, _) =>
        {
            // If the clipboard call throws, the click ends quietly and no "copied" toast appears.
            try { System.Windows.Clipboard.SetText(position.Display); }
            catch { return; }
            ToastWindow.ShowMessage(this, Loc.T("AdminTicket_Copied"), false);
        };
        yield return copy;
    }

    // GoTo and Bring may be available independently. A blocked action is
    // disabled, yet a disabled button keeps its tooltip.
    private IReadOnlyList<Button> TeleportButtons(OverlayAdminPlayerDto p, bool tile = false)
    {
        // The tooltips identify the target too ("…to <name>"): a row that
        // never renders text anywhere else has no name to fall back on.
        var name = p.Name ?? p.SteamId;
        // TeleportBlock returns null only for conditions that do not depend on the mode. Checking
        // GoTo therefore decides for both buttons, and the null-forgiving access in the loop
        // relies on that.
        if (TeleportBlock(p, AdminTeleportMode.GoTo) is null)
            return Array.Empty<Button>();
        var result = new List<Button>();
        foreach (var mode in new[] { AdminTeleportMode.GoTo, AdminTeleportMode.Bring })
        {
            var block = TeleportBlock(p, mode)!.Value;
            var glyph = mode == AdminTeleportMode.GoTo ? "\uE707" : "\uE77B";
            Button button = tile
                ? QuickTile(glyph, AdminTeleportRules.Label(mode),
                    mode == AdminTeleportMode.GoTo ? "AdminPlayerTeleportGoTo" : "AdminPlayerTeleportBring",
                    mode == AdminTeleportMode.Bring)
                : new Button
                {
                    Content = TeleportRowContent(glyph, mode),
                    Style = Res(mode == AdminTeleportMode.Bring ? "AdminWarningButtonStyle" : "AdminSecondaryButtonStyle"),
                    Height = 30,
                    Margin = new Thickness(0, 0, 8, 0),
                };
            // Only AdminTeleportBlock.None enables the button.
            button.IsEnabled = block == AdminTeleportBlock.None;
            button.ToolTip = AdminTeleportRules.Tooltip(mode, block, name);
            // WPF does not show tooltips on disabled elements by default. This keeps the block
            // reason visible exactly when the button cannot be used.
            ToolTipService.SetShowOnDisabled(button, true);
            // The handler uses the id, name, online flag and mode from when the button was built,
            // not whatever the DTO holds later.
            var steamId = p.SteamId;
            var online = p.Online;
            var selectedMode = mode;
            button.Click += async (_, _) => await RunTeleportAsync(steamId, name, online, selectedMode);
            result.Add(button);
        }
        return result;
    }

    // The player's writes in AldaDex's actual terms.
    private AdminTeleportBlock? TeleportBlock(OverlayAdminPlayerDto p, AdminTeleportMode mode)
    {
        var host = AdminSessionHost;
        // Denied-gated surface: collapsed unless the Players area is allowed.
        if (host is null || _access is null || !AdminAccessMap.Allows(_access, AdminArea.Players))
            return null;

        var state = host.Capabilities.GetValueOrDefault(AdminCapability.AdminTeleport);
        // The in-flight flag feeds the block, so both buttons for this player disable while a
        // request runs.
        return AdminTeleportRules.Block(state, CanTeleport(mode), p.Online, _teleportInFlight.Contains(p.SteamId));
    }

    // Row layout for the non-tile teleport buttons: leading glyph beside the label.
    private StackPanel TeleportRowContent(string glyph, AdminTeleportMode mode)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(Glyph(glyph, 12));
        stack.Children.Add(new TextBlock
        {
            Text = AdminTeleportRules.Label(mode),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return stack;
    }

    private async Task RunTeleportAsync(string steamId, string name, bool online, AdminTeleportMode mode)
    {
        // This is re-checked here because a click queued before the buttons were rebuilt as
        // disabled can still arrive.
        if (_teleportInFlight.Contains(steamId))
            return;
        // Only a mode that moves the target asks for confirmation.
        if (AdminTeleportModes.RequiresConfirmation(mode) && !ConfirmDialogWindow.Ask(
            this,
            Loc.T("AdminUi_Teleport_BringConfirmTitle"),
            Loc.F("AdminUi_Teleport_BringConfirmText", name),
            Loc.T("AdminUi_Teleport_BringConfirmButton"),
            AdminText.Cancel))
        {
            return;
        }
        if (!GuardTeleport(mode) || AdminSessionHost is not { } host)
            return;
        // The id is added before refreshing so TeleportBlock reports the request as in flight and
        // the rebuilt buttons come out disabled.
        _teleportInFlight.Add(steamId);
        // Update this player's own actions immediately so the surface shows the
        // request in flight.
        RefreshTeleportSurfaces();
        AdminActionResult result;
        try
        {
            result = await host.AdminTeleportAsync(steamId, mode, online, _closed.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the window closing. Nothing is reported, and the finally
            // block still clears the in-flight id.
            return;
        }
        catch
        {
            // Any other exception becomes a failed "network_error" result, so it goes through the
            // same reporting path as a server refusal.
            result = AdminActionResult.Failed("network_error");
        }
        finally
        {
            _teleportInFlight.Remove(steamId);
        }

        // After close, the surfaces are not rebuilt and no result is shown.
        if (_closed.IsCancellationRequested)
            return;
        RefreshTeleportSurfaces();
        await ReportWriteResultAsync(result, steamId,
            AdminTeleportRules.Done(mode, name), DescribeActionError);
    }

    // Rebuilds whichever surface is showing the teleport set: the map's detail
    // panel on the Map tab, the full player profile otherwise.
    private void RefreshTeleportSurfaces()
    {
        if (_closed.IsCancellationRequested)
            return;
        // Other tabs show no teleport buttons, so there is nothing to rebuild there.
        if (_tab == "Map")
            RenderAdminMapSide();
        else if (_tab == "Players" && _bundleSteamId is not null)
            RenderTab();
    }

    // Live server model of the selected role, plus the local draft being edited.
    // The draft is replaced wholesale on select.
    private IReadOnlyList<AdminPolicyItem> PolicyItems
        => AdminRolePolicyCatalog.Build(NavTabs.Select(b => (string)b.Tag));
    private StaffRolePolicyDto? SelectedPolicyRole
        => _rolePolicies?.Roles.FirstOrDefault(r => r.RoleId == _policyRoleId);

    /// <summary>
    /// This is false when no role is selected. Key order does not matter because the sets are
    /// compared.
    /// </summary>
    private bool PolicyDirty
        => SelectedPolicyRole is { } r
           && (r.PolicyEnabled != _policyDraftEnabled || !_policyDraft.SetEquals(r.AllowedKeys));

    /// <summary>
    /// A missing server id becomes an empty string, and missing access gives an empty feature set.
    /// </summary>
    private AldaDexServerAccess RoleAldaDexAccess(StaffRolePolicyDto role)
        => AdminRolePolicyCatalog.RoleAccess(_context.AldaDexServerId ?? "", role.AldaDexPermissions,
            _access?.Features ?? new HashSet<string>());

    // Role policies are an owner-only surface.
    private void RenderRolePolicies()
    {
        // A non-owner who reaches this tab is sent to the first allowed tab instead.
        if (!_context.IsServerOwner)
        {
            SelectTab(FirstAllowedTab());
            return;
        }

        ClearRoot();
        PageHeader(RolePolicyTexts.Title, RolePolicyTexts.Subtitle, null);
        LoadingRows(4, 38);
        _ = LoadRolePoliciesAsync();
    }

    private async Task LoadRolePoliciesAsync()
    {
        // Each load takes a new version number. A response from an older load, or one arriving
        // after the Roles tab was left or the window closed, is dropped. For example, if loads 1
        // and 2 overlap, load 1 returns with version 1 while the counter is 2, so only load 2
        // renders.
        var version = ++_rolePoliciesVersion;
        var result = await _api.GetAdminRolePoliciesAsync(_closed.Token);
        if (version != _rolePoliciesVersion || _tab != "Roles" || _closed.IsCancellationRequested)
            return;
        var policies = result.Value;
        if (policies is null)
        {
            ClearRoot();
            PageHeader(RolePolicyTexts.Title, RolePolicyTexts.Subtitle, null);
            InlineError(AdminText.ApiError(result.Error, AdminText.NotLoaded),
                new[] { (AdminText.Retry, (Action)(() => RenderRolePolicies())) });
            return;
        }

        _rolePolicies = policies;
        // Keep the selected role while it still exists; otherwise prefer the
        // first role that has not been removed.
        if (_policyRoleId is null || !policies.Roles.Any(r => r.RoleId == _policyRoleId))
        {
            // This falls back to a removed role only when every role is removed. With no roles at
            // all, the id is null and the draft starts empty and disabled.
            var roleId = policies.Roles.FirstOrDefault(r => !r.Removed)?.RoleId
                ?? policies.Roles.FirstOrDefault()?.RoleId;
            // Rendering is skipped here because the page renders right after.
            SelectPolicyRole(roleId, false);
        }
        RenderRolePolicyPage();
    }

    private void SelectPolicyRole(string? roleId, bool render = true)
    {
        _policyRoleId = roleId;
        var role = SelectedPolicyRole;
        // This is a new set, so editing the draft never alters the server model. Keys match
        // case-sensitively.
        _policyDraft = new HashSet<string>(role?.AllowedKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
        _policyDraftEnabled = role?.PolicyEnabled ?? false;
        if (render)
            RenderRolePolicyPage();
    }

    private void RenderRolePolicyPage()
    {
        ClearRoot();
        PageHeader(RolePolicyTexts.Title, RolePolicyTexts.Subtitle, null);
        Help(RolePolicyTexts.RestrictOnly);
        Hint(RolePolicyTexts.AldaDexBoundary);
        var policies = _rolePolicies;
        // Missing policies and an empty role list both show the empty state.
        if (policies?.Roles is not { Count: > 0 })
        {
            EmptyState(RolePolicyTexts.NoRoles, RolePolicyTexts.NoRolesText, "");
            return;
        }

        var columns = new[]
        {
            (RolePolicyTexts.ColRole, new GridLength(1.6, GridUnitType.Star)),
            (RolePolicyTexts.ColMembers, new GridLength(110)),
            (RolePolicyTexts.ColStatus, new GridLength(1.2, GridUnitType.Star)),
        };
        TableHeader(columns);
        foreach (var role in policies.Roles)
        {
            var id = role.RoleId;
            TableRow(columns, new UIElement[]
            {
                Cell(role.Name ?? role.RoleId, true, false, false),
                Cell(RolePolicyTexts.Members(role.MemberCount), false, false, true),
                RoleStatusBadge(role),
            }, () =>
            {
                // Clicking the already selected row does nothing. Switching roles first asks
                // whether to discard an unsaved draft.
                if (id != _policyRoleId && ConfirmDiscardPolicy())
                    SelectPolicyRole(id);
            }, id == _policyRoleId);
        }

        if (SelectedPolicyRole is { } selected)
            RenderRolePolicyDetail(selected);
    }
}
