/*
 * Builds the server area of the admin window and the role-policy editor. EnsureServerShell lays
 * out a sidebar of group buttons next to a scrollable content panel. The role-policy code edits
 * shared draft state: the key set _policyDraft, the flag _policyDraftEnabled and the text
 * _policySearch. RenderPolicyItems rebuilds the switch list and the preview/footer from that state
 * after every toggle, keystroke or enable click. RenderRolePolicyDetail must run first because it
 * creates the two hosts that RenderPolicyItems fills. Saving sends only available keys in ordinal
 * order and swaps the returned role into the cached _rolePolicies.
 */
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using AldaDexAdmin = Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    // ------------------------------------------------------ Server-Ansicht
    /// <summary>Gruppe → Titel und Unterbereiche für die Server-Navigation.</summary>
    internal static (string Key, string Title, (string Key, string Title)[] Sections)[] ServerGroups => [
        ("Overview", AdminText.ServerOverview, Array.Empty<(string, string)>()),
        ("Environment", AdminText.ServerEnvironment, Array.Empty<(string, string)>()),
        ("Rules", AdminText.ServerRules, new (string, string)[]
        {
            ("GroupLimits", AdminText.GroupLimits),
            ("Population", AdminText.ServerTexts.Population),
            ("Mixpacking", AdminText.ServerTexts.Mixpacking),
        }),
        ("Voice", VoiceTexts.Nav, Array.Empty<(string, string)>()),
        ("Communication", AdminText.ServerCommunication, Array.Empty<(string, string)>()),
        ("Maintenance", AdminText.ServerMaintenance, Array.Empty<(string, string)>()),
        ("Activity", AdminText.ServerActivity, new (string, string)[]
        {
            ("Logs", AdminText.ServerTexts.Logs),
            ("LiveFeed", AdminText.ServerTexts.LiveFeed),
        }),
    ];

    /// <summary>
    /// Each read builds a new dictionary that maps a group key to its icon glyph and subtitle. It
    /// has an entry for every group in ServerGroups plus Diagnostics.
    /// </summary>
    private static Dictionary<string, (string Icon, string Subtitle)> GroupMeta => new()
    {
        ["Overview"]      = ("\uE80F", AdminText.ServerTexts.OverviewSubtitle),
        ["Environment"]   = ("\uE706", AdminText.ServerTexts.EnvironmentSubtitle),
        ["Rules"]         = ("\uE8A1", AdminText.ServerTexts.RulesSubtitle),
        ["Voice"]         = ("\uE720", VoiceTexts.Subtitle),
        ["Communication"] = ("\uE789", AdminText.ServerTexts.CommunicationSubtitle),
        ["Maintenance"]   = ("\uE90F", AdminText.ServerTexts.MaintenanceSubtitle),
        ["Activity"]      = ("\uE81C", AdminText.ServerTexts.ActivitySubtitle),
        ["Diagnostics"]   = ("\uE9D9", AdminText.ServerTexts.DiagnosticsSubtitle),
    };

    /// <summary>
    /// Builds the shell only once per stay on the server view: a 216-pixel navigation column and a
    /// star-sized content column. When it does rebuild, it first empties the workspace grid of
    /// children, columns and rows.
    /// </summary>
    private void EnsureServerShell()
    {
        // Returns early only if the shell exists and is still attached. Once another view has
        // cleared the workspace, the detached shell is rebuilt rather than reused.
        if (_serverShell is not null && _workspace.Children.Contains(_serverShell)) return;
        _workspace.Children.Clear();
        _workspace.ColumnDefinitions.Clear();
        _workspace.RowDefinitions.Clear();
        // The button registry is emptied together with the old sidebar, so it starts empty for the
        // buttons created below.
        _serverNavButtons.Clear();

        // Shell: Navigation | Scroll-Inhalt.
        var shell = new Grid();
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
        shell.ColumnDefinitions.Add(new ColumnDefinition());

        var nav = new DockPanel { Margin = new Thickness(12, S4, 12, 12) };
        var navTitle = new TextBlock
        {
            Text = AdminText.NavServer.ToUpper(Loc.Culture),
            Style = Res("AdminCaptionStyle"),
            Margin = new Thickness(12, 0, 0, 12),
        };
        // In a DockPanel, docked children must be added before the last child, which fills the
        // remaining space. So the title (top) and Diagnostics (bottom) go in before groupHost.
        DockPanel.SetDock(navTitle, Dock.Top);
        nav.Children.Add(navTitle);
        // Diagnostics ist Hauptgruppe (kein Unter-Chip).
        if (Allowed(AldaDexAdmin.AdminArea.Diagnostics) && AdminSessionHost is not null)
        {
            var diagBtn = SideNavItem("Diagnostics", AdminText.ServerDiagnostics);
            // Diagnostics appears only when that area is allowed and a session host exists. The
            // smaller font sets it apart from the main groups.
            diagBtn.FontSize = 12;
            DockPanel.SetDock(diagBtn, Dock.Bottom);
            nav.Children.Add(diagBtn);
        }
        var groupHost = new StackPanel();
        // The visible keys go into a set for membership checks only. The button order always
        // follows ServerGroups, not the order of the returned keys.
        var visibleGroups = VisibleServerGroupKeys(true).ToHashSet();
        foreach (var (key, title, _) in ServerGroups)
        {
            if (!visibleGroups.Contains(key)) continue;
            groupHost.Children.Add(SideNavItem(key, title));
        }        nav.Children.Add(groupHost);
        shell.Children.Add(new Border
        {
            Child = nav,
            Background = ResBrush("AdminSidebarBrush"),
            CornerRadius = new CornerRadius(10, 0, 0, 10),
            BorderBrush = ResBrush("AdminDividerBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
        });

        // _serverContent and _serverScroll are kept as fields so other server-view code can fill
        // and scroll the content. Disabling the horizontal scrollbar holds content to the column
        // width.
        _serverContent = new StackPanel { Margin = new Thickness(S6, S5, 28, S6) };
        _serverScroll = new ScrollViewer
        {
            Content = _serverContent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetColumn(_serverScroll, 1);
        shell.Children.Add(_serverScroll);

        // Storing the shell is what lets the check at the top of this method skip the rebuild next
        // time.
        _serverShell = shell;
        _workspace.Children.Add(shell);
    }

    // ------------------------------------------------------------- Rollenrechte
    private Border RoleStatusBadge(StaffRolePolicyDto role) =>
        role.Removed
            ? StatusBadge(BadgeKind.Danger, RolePolicyTexts.StatusRemoved)
            : !role.PolicyExists
                ? StatusBadge(BadgeKind.Neutral, RolePolicyTexts.StatusNone)
                : !role.PolicyEnabled
                    ? StatusBadge(BadgeKind.Disabled, RolePolicyTexts.StatusDisabled)
                    : StatusBadge(BadgeKind.Enabled, RolePolicyTexts.StatusActive);

    /// <summary>
    /// Builds the card for one role in a fixed order: header, optional warning, enable switch,
    /// presets, search and note. It then adds two empty hosts and fills them by calling
    /// RenderPolicyItems last, which would return early if the hosts did not exist yet.
    /// </summary>
    private void RenderRolePolicyDetail(StaffRolePolicyDto role)
    {
        BeginCard();
        // The title falls back to RoleId when the role has no name. The delete action is offered
        // only for a removed role that still has a stored policy.
        SectionHeader(role.Name ?? role.RoleId,
            RolePolicyTexts.Members(role.MemberCount) + " · ID " + role.RoleId,
            role.Removed && role.PolicyExists ? RolePolicyTexts.DeletePolicy : null,
            role.Removed && role.PolicyExists ? () => _ = DeleteRolePolicyAsync(role) : null);
        if (role.Removed)
            CurrentTarget.Children.Add(WarningBox(RolePolicyTexts.RemovedWarning));

        // The switch shows the draft flag, not the saved one, and is locked for removed roles.
        var enabled = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = _policyDraftEnabled,
            IsEnabled = !role.Removed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the items and footer are redrawn, so this switch and the search box are not
        // rebuilt.
        enabled.Click += (_, _) =>
        {
            _policyDraftEnabled = enabled.IsChecked == true;
            RenderPolicyItems();
        };
        var enabledRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, S4) };
        enabledRow.Children.Add(enabled);
        enabledRow.Children.Add(new TextBlock
        {
            Text = RolePolicyTexts.Enabled,
            Style = Res("AdminLabelStyle"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        });
        CurrentTarget.Children.Add(enabledRow);

        Caption(RolePolicyTexts.Presets, 0);
        CurrentTarget.Children.Add(Segments(AldaDexAdmin.AdminRolePolicyCatalog.Presets,
            null,
            p =>
            {
                // The preset replaces the whole draft using the role's server access. Any preset
                // except "none" also turns the policy on, so the full page is re-rendered to
                // refresh the enable switch built above.
                _policyDraft = AldaDexAdmin.AdminRolePolicyCatalog.ApplyPreset(p, PolicyItems, RoleAldaDexAccess(role));
                if (p != "none") _policyDraftEnabled = true;
                RenderRolePolicyPage();
            }, false));
        var search = new TextBox { Text = _policySearch, Width = 260, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12), ToolTip = RolePolicyTexts.Search };
        // Each keystroke stores the filter and redraws just the list. The TextBox lives outside
        // the hosts, so it keeps its text and focus.
        search.TextChanged += (_, _) => { _policySearch = search.Text; RenderPolicyItems(); };
        CurrentTarget.Children.Add(Field(RolePolicyTexts.Search, search, null));
        Hint(RolePolicyTexts.RolePermsNote);
        _policyItemsHost = new StackPanel();
        CurrentTarget.Children.Add(_policyItemsHost);
        _policyFooterHost = new StackPanel();
        CurrentTarget.Children.Add(_policyFooterHost);
        EndCard();
        RenderPolicyItems();
    }

    private void RenderPolicyItems()
    {
        // Does nothing until the detail card has created both hosts and a role is selected.
        if (_policyItemsHost is null || _policyFooterHost is null) return;
        var role = SelectedPolicyRole;
        if (role is null) return;
        var items = PolicyItems;
        var access = RoleAldaDexAccess(role);
        _policyItemsHost.Children.Clear();
        // Pushing the host makes Caption, Help and Hint write into it. The finally block pops it
        // so the target stack stays balanced even if rendering throws.
        _cardTargets.Push(_policyItemsHost);
        try
        {
            // Groups appear in the order they first occur in PolicyItems. A group whose items all
            // fail the search gets no caption at all.
            foreach (var group in items.Select(i => i.Group).Distinct())
            {
                var visible = items.Where(i => i.Group == group
                    && AldaDexAdmin.AdminRolePolicyCatalog.Matches(i, _policySearch)).ToList();
                if (visible.Count == 0) continue;
                Caption(AldaDexAdmin.AdminRolePolicyCatalog.GroupLabel(group), S4);
                foreach (var item in visible)
                    _policyItemsHost.Children.Add(PolicySwitchRow(item, items, access, role.Removed));
            }
        }
        finally { _cardTargets.Pop(); }

        _policyFooterHost.Children.Clear();
        _cardTargets.Push(_policyFooterHost);
        try
        {
            Caption(RolePolicyTexts.Preview, S5);
            // No preview is shown while the draft is disabled or the role is removed.
            if (!_policyDraftEnabled || role.Removed)
            {
                Help(RolePolicyTexts.PreviewDisabled);
            }
            else
            {
                var keys = _policyDraft;
                var tabs = items.Where(i => i.Kind == AldaDexAdmin.AdminPolicyItemKind.Tab
                    && AldaDexAdmin.AdminRolePolicyCatalog.IsEffective(i, keys, access, items))
                    .Select(i => i.Label).ToList();
                // Parsed as (Kind is Area or Action) && IsEffective(...), so this counts effective
                // Area and Action items together. Tabs are counted separately above.
                var actions = items.Count(i => i.Kind is AldaDexAdmin.AdminPolicyItemKind.Area
                    or AldaDexAdmin.AdminPolicyItemKind.Action
                    && AldaDexAdmin.AdminRolePolicyCatalog.IsEffective(i, keys, access, items));
                // For example, effective tabs "A" and "B" are joined as "A, B" into the
                // PreviewTabs format.
                Help(tabs.Count == 0 ? RolePolicyTexts.PreviewNoTabs : string.Format(RolePolicyTexts.PreviewTabs, string.Join(", ", tabs)));
                Hint(string.Format(RolePolicyTexts.PreviewActions, actions));
            }

            var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, S4, 0, 0) };
            // Saving needs unsaved changes, no save in flight and a role that still exists.
            // Discard, below, still works for removed roles.
            var save = new Button
            {
                Content = RolePolicyTexts.Save,
                Style = Res("AdminPrimaryButtonStyle"),
                IsEnabled = PolicyDirty && !_policySaving && !role.Removed,
                Margin = new Thickness(0, 0, 8, 0),
            };
            save.Click += async (_, _) => await SaveRolePolicyAsync(role);
            var discard = new Button
            {
                Content = RolePolicyTexts.Discard,
                Style = Res("AdminSecondaryButtonStyle"),
                IsEnabled = PolicyDirty && !_policySaving,
            };
            discard.Click += (_, _) => SelectPolicyRole(role.RoleId, true);
            footer.Children.Add(save);
            footer.Children.Add(discard);
            if (PolicyDirty)
                footer.Children.Add(StatusBadge(BadgeKind.Warning, RolePolicyTexts.Unsaved));
            _policyFooterHost.Children.Add(footer);
        }
        finally { _cardTargets.Pop(); }
    }

    /// <summary>Eine Policy-Zeile: Schalter links, Laientext rechts.
    /// Nicht verfügbare Zeilen sind sicht-, nicht nur funktionslos.</summary>
    private FrameworkElement PolicySwitchRow(
        AldaDexAdmin.AdminPolicyItem item,
        IReadOnlyList<AldaDexAdmin.AdminPolicyItem> items,
        AldaDexAdmin.AldaDexServerAccess access,
        bool roleRemoved)
    {
        // Availability depends on the item and the role's server access, not on the draft.
        var availability = AldaDexAdmin.AdminRolePolicyCatalog.Availability(item, access);
        var parent = item.Parent;
        // A parent counts as off only if its key is one of the listed items and is missing from
        // the draft. A parent key that is not listed never dims the child.
        var parentOff = parent is not null
            && items.Any(i => i.Key == parent)
            && !_policyDraft.Contains(parent);
        // Only one note is shown, chosen in this order: AldaDexDenies, then OwnerOnly, then parent
        // off.
        string note = availability == AldaDexAdmin.AdminPolicyAvailability.AldaDexDenies
            ? RolePolicyTexts.AldaDexDenies
            : availability == AldaDexAdmin.AdminPolicyAvailability.OwnerOnly
                ? RolePolicyTexts.OwnerOnly
                : parentOff ? RolePolicyTexts.ParentOff : null;
        // Indentation shows the hierarchy: Tab 0, Area 22, any other kind 44 pixels.
        var indent = item.Kind == AldaDexAdmin.AdminPolicyItemKind.Tab ? 0.0
            : item.Kind == AldaDexAdmin.AdminPolicyItemKind.Area ? 22.0 : 44.0;

        var row = new Grid { Margin = new Thickness(indent, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // An unavailable item shows as off even if its key is in the draft. The key stays in the
        // draft, but the save filters it out. A row whose parent is off stays clickable and is
        // only dimmed.
        var toggle = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = availability == AldaDexAdmin.AdminPolicyAvailability.Available
                && _policyDraft.Contains(item.Key),
            IsEnabled = availability == AldaDexAdmin.AdminPolicyAvailability.Available
                && !roleRemoved && !_policySaving,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = note,
        };
        // Without this, a disabled switch would never show its explanatory tooltip.
        ToolTipService.SetShowOnDisabled(toggle, true);
        toggle.Click += (_, _) =>
        {
            // The draft set is changed in place, then everything is redrawn so child rows, the
            // preview and the dirty state reflect it.
            if (toggle.IsChecked == true) _policyDraft.Add(item.Key); else _policyDraft.Remove(item.Key);
            RenderPolicyItems();
        };
        row.Children.Add(toggle);
        var label = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock
        {
            Text = item.Label,
            Style = Res(item.Kind == AldaDexAdmin.AdminPolicyItemKind.Tab ? "AdminLabelStyle" : "AdminHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
        };
        if (item.Kind == AldaDexAdmin.AdminPolicyItemKind.Tab) name.FontWeight = FontWeights.SemiBold;
        if (availability != AldaDexAdmin.AdminPolicyAvailability.Available || parentOff)
            name.Opacity = 0.55;
        label.Children.Add(name);
        if (note is not null)
            label.Children.Add(new TextBlock
            {
                Text = note,
                Style = Res("AdminHelpStyle"),
                FontSize = 11,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap,
            });
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Returns true without asking when nothing is unsaved. Otherwise it returns the answer from
    /// the confirm dialog.
    /// </summary>
    private bool ConfirmDiscardPolicy() =>
        !PolicyDirty || ConfirmDialogWindow.Ask(this, RolePolicyTexts.DiscardTitle,
            RolePolicyTexts.DiscardText, RolePolicyTexts.Discard, AdminText.Cancel);

    private async Task SaveRolePolicyAsync(StaffRolePolicyDto role)
    {
        // Blocks a second concurrent save and any save by a non-owner.
        if (_policySaving || !_context.IsServerOwner) return;
        _policySaving = true;
        // Redrawing with _policySaving set disables every switch and the Save and Discard buttons
        // while the request runs.
        RenderPolicyItems(); // Schaltflächen sperren
        try
        {
            // Example: draft {"b", "a", "x"} where "x" is AldaDexDenies sends ["a", "b"]. Ordinal
            // ordering places "B" before "a".
            var access = RoleAldaDexAccess(role);
            // Nur verfügbare Schlüssel aus dem Entwurf senden, geordnet.
            var entries = PolicyItems
                .Where(i => _policyDraft.Contains(i.Key)
                    && AldaDexAdmin.AdminRolePolicyCatalog.Availability(i, access)
                        == AldaDexAdmin.AdminPolicyAvailability.Available)
                .Select(i => i.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
            var result = await _api.SaveAdminRolePolicyAsync(role.RoleId,
                new StaffRolePolicyUpdateDto(_policyDraftEnabled, entries, role.Name), _closed.Token);
            // If the window has closed, stop here without touching the cache or showing a toast.
            if (_closed.IsCancellationRequested) return;
            var saved = result.Value;
            // A null value is treated as failure. The finally block then re-enables the buttons.
            if (saved is null)
            {
                ToastWindow.ShowMessage(this, AdminText.ApiError(result.Error, AdminText.NotLoaded), true);
                return;
            }
            // The cached list gets a new Roles array in which only the entry with the saved RoleId
            // is replaced.
            if (_rolePolicies is not null)
                _rolePolicies = _rolePolicies with
                {
                    Roles = [.. _rolePolicies.Roles.Select(r => r.RoleId == saved.RoleId ? saved : r)],
                };
            ToastWindow.ShowMessage(this, RolePolicyTexts.Saved, false);
            // The flag is cleared here so the finally block does nothing on success. Reselecting
            // then redraws with buttons enabled.
            _policySaving = false;
            if (_tab == "Roles") SelectPolicyRole(saved.RoleId, true);
        }
        finally
        {
            // The flag is still set only on the failure, closed-window or exception paths.
            if (_policySaving)
            {
                _policySaving = false;
                // Fehler- oder Abbruchpfad: Schaltflächen wieder freigeben.
                if (_tab == "Roles") RenderPolicyItems();
            }
        }
    }

    private async Task DeleteRolePolicyAsync(StaffRolePolicyDto role)
    {
        // Only an owner may delete, and only the policy of a role that has been removed.
        if (!_context.IsServerOwner || !role.Removed) return;
        if (!ConfirmDialogWindow.Ask(this, RolePolicyTexts.DeleteTitle,
                RolePolicyTexts.DeleteText, RolePolicyTexts.DeletePolicy, AdminText.Cancel))
            return;
        var result = await _api.DeleteAdminRolePolicyAsync(role.RoleId, _closed.Token);
        if (_closed.IsCancellationRequested) return;
        if (!result.Ok)
        {
            ToastWindow.ShowMessage(this, AdminText.ApiError(result.Error, AdminText.NotLoaded), true);
            return;
        }
        // On success the selection is cleared, and the list is redrawn only while the Roles tab is
        // showing.
        _policyRoleId = null;
        if (_tab == "Roles") RenderRolePolicies();
    }
}
