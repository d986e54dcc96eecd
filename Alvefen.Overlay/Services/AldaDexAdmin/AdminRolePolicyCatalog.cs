/*
 * Builds the flat row list for a role editor and answers per-row questions about it. Build walks
 * each allowlisted tab, nests areas under it through GroupOf and capabilities under each area
 * through AreaOf, then adds tab-specific Alvefen rows; areas and capabilities whose tab is absent
 * fall into the Other group. Availability maps a row's key back to an access requirement or
 * permission check for a given role. IsEffective combines the stored selection, that availability
 * and the parent chain, and ApplyPreset narrows a preset selection to the available rows. Labels
 * come from Loc or AdminText, with Humanize as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>The Overlay role-editor tree: Tab → Area → Action, plus Alvefen tab/action rows.</summary>
public static class AdminRolePolicyCatalog
{
    /// <summary>
    /// Group name for rows whose tab is not in Build's allowlist; GroupLabel shows it through its
    /// own localized label instead of TabLabel.
    /// </summary>
    public const string OtherGroup = "Other";

    /// <summary>
    /// Build drops these tabs before anything else, so the "Roles" tab never gets a row; the
    /// comparison is ordinal, so only that exact spelling is removed.
    /// </summary>
    public static readonly IReadOnlySet<string> OwnerOnlyTabs =
        new HashSet<string>(new[] { "Roles" }, StringComparer.Ordinal);

    /// <summary>
    /// The returned names must equal the tab strings passed to Build, because Build matches areas
    /// to tabs with ==. Tickets belongs to the "Support" tab, and any area not listed here,
    /// including a newly added enum value, lands in OtherGroup.
    /// </summary>
    public static string GroupOf(AdminArea area) => area switch
    {
        AdminArea.Players => "Players",
        AdminArea.Garage => "Garage",
        AdminArea.Wallet => "Wallet",
        AdminArea.Tickets => "Support",
        AdminArea.Weather or AdminArea.DayCycle or AdminArea.GroupLimits
            or AdminArea.Population or AdminArea.Mixpacking or AdminArea.MixpackRules
            or AdminArea.Announcements or AdminArea.AutoRestart or AdminArea.AiWipe
            or AdminArea.ServerControl or AdminArea.Purge or AdminArea.Logs
            or AdminArea.Killfeed or AdminArea.LiveFeed or AdminArea.Diagnostics
            or AdminArea.Messages => "Server",
        _ => OtherGroup,
    };

    /// <summary>The area a capability gates, or <see langword="null"/> for capabilities only reachable through a dedicated tab.</summary>
    public static AdminArea? AreaOf(AdminCapability capability) => capability switch
    {
        AdminCapability.SetPlayerStats or AdminCapability.SetNutrition
            or AdminCapability.SetStamina or AdminCapability.SetPrimeEligible
            or AdminCapability.SetLiveMutations or AdminCapability.KickPlayer
            or AdminCapability.SlayPlayer or AdminCapability.SendDirectMessage
            or AdminCapability.WarnPlayer or AdminCapability.RevokeWarning
            or AdminCapability.BanPlayer or AdminCapability.AdminTeleport => AdminArea.Players,
        AdminCapability.AdjustBalance => AdminArea.Wallet,
        AdminCapability.AddPlayerGarageDino or AdminCapability.EditGarageDino
            or AdminCapability.EditGarageDinoMutations or AdminCapability.DeletePlayerGarageDino => AdminArea.Garage,
        AdminCapability.SendMessages => AdminArea.Messages,
        AdminCapability.SetTicketStatus or AdminCapability.StaffReply
            or AdminCapability.SetTicketPriority or AdminCapability.EscalateTicket
            or AdminCapability.AddTicketAssignee or AdminCapability.RemoveTicketAssignee
            or AdminCapability.HideTicketMessage => AdminArea.Tickets,
        AdminCapability.SetWeatherCycleConfig or AdminCapability.JumpToWeather
            or AdminCapability.SetNightBrightness => AdminArea.Weather,
        AdminCapability.SetDayCycleConfig => AdminArea.DayCycle,
        AdminCapability.SetGroupLimits => AdminArea.GroupLimits,
        AdminCapability.SetPopulationConfig or AdminCapability.SetPopulationRestoreBlock
            or AdminCapability.SetPopulationBoard => AdminArea.Population,
        AdminCapability.SetMixpackConfig => AdminArea.Mixpacking,
        AdminCapability.SetMixpackRules => AdminArea.MixpackRules,
        AdminCapability.CreateAnnouncement or AdminCapability.UpdateAnnouncement
            or AdminCapability.DeleteAnnouncement => AdminArea.Announcements,
        AdminCapability.RequestServerControl => AdminArea.ServerControl,
        AdminCapability.SetAutoRestartConfig => AdminArea.AutoRestart,
        AdminCapability.SetAiWipeConfig => AdminArea.AiWipe,
        AdminCapability.PurgePopulation => AdminArea.Purge,
        AdminCapability.SetChatLogConfig or AdminCapability.AddLogsFeed
            or AdminCapability.RemoveLogsFeed => AdminArea.Logs,
        AdminCapability.SetKillfeedConfig => AdminArea.Killfeed,
        AdminCapability.SetLiveFeedEnabled => AdminArea.LiveFeed,
        _ => null,
    };

    /// <summary>Shop capabilities live under the Shop tab.</summary>
    public static readonly IReadOnlySet<AdminCapability> ShopCapabilities =
        new HashSet<AdminCapability> { AdminCapability.SetGrowthShop, AdminCapability.SetCarcassDrop };

    /// <summary>Capabilities whose policy row uses a dedicated Alvefen key.</summary>
    public static readonly IReadOnlyDictionary<AdminCapability, string> CapabilitiesWithAlvefenKey =
        new Dictionary<AdminCapability, string>
        {
            [AdminCapability.SetMemberIngameAdmin] = "alvefen:ManageNativeGameAdmins",
        };

    /// <summary>
    /// AdminTeleport gets one row per entry here instead of a row named after the capability;
    /// ModeCapabilityOf matches these values to map a row back to AdminTeleport. A new mode also
    /// needs a case in TeleportModeLabel, or its label falls back to Humanize.
    /// </summary>
    public static readonly IReadOnlyDictionary<AdminTeleportMode, string> TeleportModeKeys =
        new Dictionary<AdminTeleportMode, string>
        {
            [AdminTeleportMode.GoTo] = AdminPolicyKeys.Action("GotoPlayer"),
            [AdminTeleportMode.Bring] = AdminPolicyKeys.Action("BringPlayer"),
        };

    /// <summary>The persisted action key for <paramref name="mode"/>.</summary>
    public static string PolicyKeyOf(AdminTeleportMode mode) => TeleportModeKeys[mode];

    /// <summary>The stable key for a capability's policy row.</summary>
    public static string PolicyKeyOf(AdminCapability capability) => capability == AdminCapability.AdminTeleport
        ? TeleportModeKeys[AdminTeleportMode.GoTo]
        : CapabilitiesWithAlvefenKey.TryGetValue(capability, out var alvefenKey) ? alvefenKey
            : AdminPolicyKeys.Action(capability.ToString());

    /// <summary>Row keys for a capability. Admin Teleport has one row per persisted mode.</summary>
    public static IReadOnlyList<string> PolicyKeysOf(AdminCapability capability) => capability == AdminCapability.AdminTeleport
        ? TeleportModeKeys.Values.ToList()
        : new[] { PolicyKeyOf(capability) };

    /// <summary>
    /// Produces the action row or rows for one capability, all sharing the given group and parent
    /// key; every other capability yields a single row keyed from its enum name.
    /// </summary>
    private static IEnumerable<AdminPolicyItem> ActionItems(AdminCapability capability, string group, string? parent)
    {
        if (capability == AdminCapability.AdminTeleport)
        {
            foreach (var (mode, key) in TeleportModeKeys)
                yield return new AdminPolicyItem(key, TeleportModeLabel(mode), group, AdminPolicyItemKind.Action, parent);
            // Stops here so AdminTeleport does not also get a generic row keyed from its own name.
            yield break;
        }

        yield return new AdminPolicyItem(AdminPolicyKeys.Action(capability.ToString()), ActionLabel(capability), group, AdminPolicyItemKind.Action, parent);
    }

    /// <summary>
    /// Reverse lookup for teleport-mode rows: any key among the mode values resolves to
    /// AdminTeleport, so both the GoTo and Bring rows are checked against that single capability's
    /// requirement.
    /// </summary>
    private static AdminCapability? ModeCapabilityOf(string key) =>
        TeleportModeKeys.Values.Contains(key, StringComparer.Ordinal) ? AdminCapability.AdminTeleport : null;

    /// <summary>Full descriptor list for the role editor. Tabs come from the <paramref name="tabs"/> allowlist.</summary>
    public static IReadOnlyList<AdminPolicyItem> Build(IEnumerable<string> tabs)
    {
        // Keeps only tabs that are not owner-only and whose tab key passes
        // AdminPolicyKeys.IsValid, then removes ordinal duplicates so a repeated tab is not built
        // twice.
        var tabList = tabs
            .Where(t => !OwnerOnlyTabs.Contains(t) && AdminPolicyKeys.IsValid(AdminPolicyKeys.Tab(t)))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var rows = new List<AdminPolicyItem>();
        // Inside the tab loop the tab is always in tabList, so this always returns the tab key
        // there; it yields null only for a group that is not allowlisted.
        string? AlvefenParent(string group) => tabList.Contains(group)
            ? AdminPolicyKeys.Tab(group)
            : null;

        // For each tab, Build adds the tab row (no parent), then each matching area row parented
        // to the tab, each followed by its capabilities parented to the area key, then the
        // tab-specific Alvefen rows. For "Support" that is the tab, area Tickets, seven ticket
        // actions, and two Alvefen rows.
        foreach (var tab in tabList)
        {
            rows.Add(new AdminPolicyItem(AdminPolicyKeys.Tab(tab), TabLabel(tab), tab, AdminPolicyItemKind.Tab, null));

            // Areas are visited in enum order and matched by exact group name; tabs such as "Map",
            // "Shop" or "Team" get no area rows because GroupOf never returns those names.
            foreach (var area in Enum.GetValues<AdminArea>().Where(a => GroupOf(a) == tab))
            {
                rows.Add(new AdminPolicyItem(AdminPolicyKeys.Area(area.ToString()), AreaLabel(area), tab,
                    AdminPolicyItemKind.Area, AlvefenParent(tab)));

                // Capabilities with no area, such as the shop ones and SetMemberIngameAdmin, never
                // match here and are handled by the tab blocks below or by the Other pass.
                foreach (var capability in Enum.GetValues<AdminCapability>().Where(c => AreaOf(c) == area))
                    rows.AddRange(ActionItems(capability, tab, AdminPolicyKeys.Area(area.ToString())));
            }

            if (tab == "Support")
            {
                // Both ticket Alvefen rows use the literal "area:Tickets" as their parent, so
                // IsEffective ties them to whichever row carries exactly that key.
                rows.Add(new AdminPolicyItem("alvefen:TeamTicketManage",
                    Loc.T("Admin_Policy_TeamTicketManage"), tab, AdminPolicyItemKind.Alvefen, "area:Tickets"));
                rows.Add(new AdminPolicyItem("alvefen:DiscordTicketCreate",
                    Loc.T("Admin_Policy_DiscordTicketCreate"), tab, AdminPolicyItemKind.Alvefen, "area:Tickets"));
            }

            // The shop capabilities hang under the ShopExtrasManage row rather than an area, so an
            // unselected or unavailable extras row makes both of them ineffective through
            // IsEffective.
            if (tab == "Shop")
            {
                rows.Add(new AdminPolicyItem("alvefen:ShopExtrasManage",
                    Loc.T("Admin_Policy_ShopExtrasManage"), tab, AdminPolicyItemKind.Alvefen, AlvefenParent(tab)));
                foreach (var capability in ShopCapabilities)
                    rows.Add(new AdminPolicyItem(AdminPolicyKeys.Action(capability.ToString()),
                        ActionLabel(capability), tab, AdminPolicyItemKind.Action, "alvefen:ShopExtrasManage"));
            }

            // The limits-panel row is parented to the Population area, not the Server tab, so it
            // follows that area's state; the voice row hangs directly off the tab.
            if (tab == "Server")
            {
                rows.Add(new AdminPolicyItem("alvefen:ServerLimitsPanelManage",
                    Loc.T("Admin_Policy_ServerLimitsPanelManage"), tab, AdminPolicyItemKind.Alvefen,
                    AdminPolicyKeys.Area(nameof(AdminArea.Population))));
                rows.Add(new AdminPolicyItem("alvefen:VoiceSettingsManage",
                    Loc.T("Admin_Policy_VoiceSettingsManage"), tab, AdminPolicyItemKind.Alvefen, AlvefenParent(tab)));
            }

            // This key equals the CapabilitiesWithAlvefenKey entry for SetMemberIngameAdmin, which
            // is why the Other pass skips that capability: this row stands for it.
            if (tab == "Team")
            {
                rows.Add(new AdminPolicyItem("alvefen:ManageNativeGameAdmins",
                    Loc.T("Admin_Policy_ManageNativeGameAdmins"), tab, AdminPolicyItemKind.Alvefen, AlvefenParent(tab)));
            }
        }
        // Every area whose tab was not allowlisted is listed under Other with no parent, including
        // areas GroupOf maps to Other. If "Other" itself were in the allowlist, those areas would
        // appear under that tab instead.
        foreach (var area in Enum.GetValues<AdminArea>().Where(a => !tabList.Contains(GroupOf(a))))
        {
            rows.Add(new AdminPolicyItem(AdminPolicyKeys.Area(area.ToString()), AreaLabel(area), OtherGroup,
                AdminPolicyItemKind.Area, null));
        }

        // A capability goes to Other when it has no area or its area's tab is missing, unless it
        // is a shop capability already shown under an allowlisted Shop tab or it has a dedicated
        // Alvefen key. Its parent is its area key only when that area was itself placed under
        // Other. Example with tabs ["Players"]: AdjustBalance goes under "area:Wallet",
        // SetGrowthShop has no parent, and AdminTeleport is skipped.
        foreach (var capability in Enum.GetValues<AdminCapability>().Where(c =>
                    (AreaOf(c) is not { } area || !tabList.Contains(GroupOf(area)))
                    && !(ShopCapabilities.Contains(c) && tabList.Contains("Shop"))
                    && !CapabilitiesWithAlvefenKey.ContainsKey(c)))
            rows.AddRange(ActionItems(capability, OtherGroup,
                AreaOf(capability) is { } area && !tabList.Contains(GroupOf(area))
                    ? AdminPolicyKeys.Area(area.ToString()) : null));

        // Rows come in tab order with each area and its actions kept together, followed by the
        // Other areas and then the Other actions.
        return rows;
    }

    /// <summary>
    /// Builds an access object from a server id, the role's permission strings and the server
    /// feature strings, with all three boolean arguments fixed to false.
    /// </summary>
    public static AldaDexServerAccess RoleAccess(string aldaDexServerId, IEnumerable<string> rolePermissions, IEnumerable<string> serverFeatures)
        => AldaDexServerAccess.Create(aldaDexServerId, false, false, serverFeatures, rolePermissions, false);

    /// <summary>Whether a row can ever apply on this server for this account.</summary>
    public static AdminPolicyAvailability Availability(AdminPolicyItem item, AldaDexServerAccess role)
    {
        // Owner-only or platform-owner-only requirements report OwnerOnly before the role is
        // consulted, so such rows never show as Available whatever permissions the role holds.
        AdminPolicyAvailability Of(AdminAccessRequirement r)
        {
            if (r.OwnerOnly || r.PlatformOwnerOnly) return AdminPolicyAvailability.OwnerOnly;
            return r.Allows(role)
                ? AdminPolicyAvailability.Available
                : AdminPolicyAvailability.AldaDexDenies;
        }

        static AdminPolicyAvailability Bool(bool allowed)
            => allowed ? AdminPolicyAvailability.Available : AdminPolicyAvailability.AldaDexDenies;

        // The text after the first colon, for example "alvefen:TeamTicketManage" gives
        // "TeamTicketManage". With no colon, IndexOf returns -1, the start index is 0, and the
        // whole key is used.
        var tail = item.Key.Substring(item.Key.IndexOf(':') + 1);
        // Cases are tried in order and the first match wins; the teleport-mode case must stay
        // ahead of the generic capability parse so mode rows resolve to AdminTeleport.
        switch (item.Kind)
        {
            // An area tail that does not parse as an AdminArea skips this case and ends at the
            // final denial.
            case AdminPolicyItemKind.Area when Enum.TryParse<AdminArea>(tail, out var area):
                return Of(AdminAccessMap.For(area));
            case AdminPolicyItemKind.Action when ModeCapabilityOf(item.Key) is { } mode:
                return Of(AdminAccessMap.For(mode));
            case AdminPolicyItemKind.Action when Enum.TryParse<AdminCapability>(tail, out var capability):
                return Of(AdminAccessMap.For(capability));
            // Alvefen rows are matched by full key, and each has its own check on the role's
            // permission list.
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:TeamTicketManage":
                return Bool(AlvefenAdminCapabilities.CanManageTickets(false, role.Permissions.ToList()));
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:DiscordTicketCreate":
                return Bool(AlvefenAdminCapabilities.CanUseTickets(false, role.Permissions.ToList()));
            // The shop-extras and voice rows are always available; the rows nested under shop
            // extras still get their own capability checks.
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:ShopExtrasManage":
                return AdminPolicyAvailability.Available;
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:VoiceSettingsManage":
                return AdminPolicyAvailability.Available;
            // Needs the literal "population" entry in the role permissions, compared by whatever
            // equality Contains uses on that sequence.
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:ServerLimitsPanelManage":
                return Bool(role.Permissions.Contains("population"));
            case AdminPolicyItemKind.Alvefen when item.Key == "alvefen:ManageNativeGameAdmins":
                return Bool(AlvefenAdminCapabilities.CanManageIngameAdmins(false, role.Permissions.ToList()));
            // Players and Map share the Players area requirement, and Support uses Tickets. Server
            // and any unlisted tab, Shop included, are always available; Team uses the
            // in-game-admin check.
            case AdminPolicyItemKind.Tab:
                return tail switch
                {
                    "Players" or "Map" => Of(AdminAccessMap.For(AdminArea.Players)),
                    nameof(AdminArea.Garage) => Of(AdminAccessMap.For(AdminArea.Garage)),
                    nameof(AdminArea.Wallet) => Of(AdminAccessMap.For(AdminArea.Wallet)),
                    "Support" => Of(AdminAccessMap.For(AdminArea.Tickets)),
                    "Server" => AdminPolicyAvailability.Available,
                    "Team" => Bool(AlvefenAdminCapabilities.CanManageIngameAdmins(false, role.Permissions.ToList())),
                    _ => AdminPolicyAvailability.Available,
                };
        }

        // Reached by a row whose kind and key match no case above, for example an action tail that
        // is neither a teleport mode key nor a capability name; such rows are denied.
        return AdminPolicyAvailability.AldaDexDenies;
    }

    /// <summary>Whether a stored row actually applies: inside its own availability and, for a child row, its parent's effective state too.</summary>
    public static bool IsEffective(AdminPolicyItem item,
        IReadOnlySet<string> keys, AldaDexServerAccess role, IReadOnlyList<AdminPolicyItem> all)
    {
        // A row counts only if its key is in the stored selection and Availability says Available;
        // OwnerOnly and AldaDexDenies both make it ineffective.
        if (!keys.Contains(item.Key) || Availability(item, role) != AdminPolicyAvailability.Available) return false;
        // Checks the parent recursively, so an action is effective only if its area and tab rows
        // are too; Build's chains are at most three rows deep. The parent is found by the first
        // row with an equal key, and if no row has that key the parent check is skipped.
        if (item.Parent is { } parent && all.FirstOrDefault(i => i.Key == parent) is { } parentItem
            && !IsEffective(parentItem, keys, role, all)) return false;
        return true;
    }

    /// <summary>
    /// The list and its localized labels are rebuilt on every read. The keys must match the cases
    /// in ApplyPreset, where "none" and any unknown key select nothing.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> Presets => new[]
    {
        ("none", Loc.T("Admin_Policy_PresetNone")),
        ("support", Loc.T("Admin_Policy_PresetSupport")),
        ("moderation", Loc.T("Admin_Policy_PresetModeration")),
        ("all", Loc.T("Admin_Policy_PresetAll")),
    };

    /// <summary>
    /// Preset selections still obey AldaDex availability: a narrow role does not become
    /// a broad Overlay role merely because a preset chip was clicked.
    /// </summary>
    public static HashSet<string> ApplyPreset(string preset, IReadOnlyList<AdminPolicyItem> items, AldaDexServerAccess role)
    {
        // Fixed key set for the support preset: the Support tab, the Tickets area and three ticket
        // actions. The tab and area are included so the action rows' parents also end up selected.
        var support = new[]
        {
            AdminPolicyKeys.Tab("Support"), "area:Tickets",
            AdminPolicyKeys.Action(nameof(AdminCapability.StaffReply)),
            AdminPolicyKeys.Action(nameof(AdminCapability.SetTicketStatus)),
            AdminPolicyKeys.Action(nameof(AdminCapability.SetTicketPriority)),
        };
        // Moderation is the support set plus the Players tab and area, the Map tab and five player
        // actions.
        var moderation = support.Concat(new[]
        {
            AdminPolicyKeys.Tab("Players"), "area:Players", "tab:Map",
            AdminPolicyKeys.Action(nameof(AdminCapability.KickPlayer)),
            AdminPolicyKeys.Action(nameof(AdminCapability.WarnPlayer)),
            AdminPolicyKeys.Action(nameof(AdminCapability.RevokeWarning)),
            AdminPolicyKeys.Action(nameof(AdminCapability.BanPlayer)),
            AdminPolicyKeys.Action(nameof(AdminCapability.SendDirectMessage)),
        });
        // "all" starts from every row key passed in; any other preset string starts from an empty
        // selection.
        IEnumerable<string> selected = preset switch
        {
            "support" => support,
            "moderation" => moderation,
            "all" => items.Select(i => i.Key),
            _ => Array.Empty<string>(),
        };
        // The result keeps only selected keys whose rows are Available for this role, so a preset
        // key missing from items, or denied, is dropped. Example: moderation for a role denied
        // BanPlayer returns the other moderation keys without the ban action. Parent state is not
        // checked here.
        var granted = items.Where(i => Availability(i, role) == AdminPolicyAvailability.Available).Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        return selected.Where(granted.Contains).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// A null, empty or whitespace search matches every row. Otherwise the trimmed text is looked
    /// up in the label and group label with current-culture case folding, and in the key with
    /// ordinal case folding.
    /// </summary>
    public static bool Matches(AdminPolicyItem item, string? search)
        => string.IsNullOrWhiteSpace(search)
            || item.Label.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || item.Key.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || GroupLabel(item.Group).Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Other gets its own localized label; every other group is labelled as a tab.
    /// </summary>
    public static string GroupLabel(string group) => group == OtherGroup
        ? Loc.T("Admin_Policy_GroupOther")
        : TabLabel(group);

    /// <summary>
    /// Tab names without a dedicated label are split into words, for example "ServerLogs" becomes
    /// "Server Logs".
    /// </summary>
    public static string TabLabel(string tab) => tab switch
    {
        "Players" => AdminText.NavPlayers,
        "Map" => Loc.T("Admin_Policy_TabMap"),
        "Garage" => AdminText.NavGarage,
        "Wallet" => AdminText.NavWallet,
        "Support" => AdminText.NavSupport,
        "Server" => AdminText.NavServer,
        "Team" => AdminText.NavTeam,
        "Shop" => Loc.T("Admin_Policy_TabShop"),
        "WebAdmin" => AdminText.NavWebAdmin,
        _ => Humanize(tab),
    };

    /// <summary>
    /// Area enum values without a case here fall back to their enum name split into words, for
    /// example a value named "AiWipe" would read "Ai Wipe".
    /// </summary>
    public static string AreaLabel(AdminArea area) => area switch
    {
        AdminArea.Players => Loc.T("Admin_PolicyArea_Players"),
        AdminArea.Garage => Loc.T("Admin_PolicyArea_Garage"),
        AdminArea.Wallet => Loc.T("Admin_PolicyArea_Wallet"),
        AdminArea.Tickets => Loc.T("Admin_PolicyArea_Tickets"),
        AdminArea.Weather => Loc.T("Admin_PolicyArea_Weather"),
        AdminArea.DayCycle => Loc.T("Admin_PolicyArea_DayCycle"),
        AdminArea.GroupLimits => Loc.T("Admin_PolicyArea_GroupLimits"),
        AdminArea.Population => Loc.T("Admin_PolicyArea_Population"),
        AdminArea.Mixpacking => Loc.T("Admin_PolicyArea_Mixpacking"),
        AdminArea.MixpackRules => Loc.T("Admin_PolicyArea_MixpackRules"),
        AdminArea.Announcements => Loc.T("Admin_PolicyArea_Announcements"),
        AdminArea.AutoRestart => Loc.T("Admin_PolicyArea_AutoRestart"),
        AdminArea.AiWipe => Loc.T("Admin_PolicyArea_AiWipe"),
        AdminArea.ServerControl => Loc.T("Admin_PolicyArea_ServerControl"),
        AdminArea.Purge => Loc.T("Admin_PolicyArea_Purge"),
        AdminArea.Logs => Loc.T("Admin_PolicyArea_Logs"),
        AdminArea.Killfeed => Loc.T("Admin_PolicyArea_Killfeed"),
        AdminArea.LiveFeed => Loc.T("Admin_PolicyArea_LiveFeed"),
        AdminArea.Diagnostics => Loc.T("Admin_PolicyArea_Diagnostics"),
        AdminArea.Messages => Loc.T("Admin_PolicyArea_Messages"),
        _ => Humanize(area.ToString()),
    };

    /// <summary>
    /// Used for every capability row except the teleport-mode rows, which use TeleportModeLabel;
    /// unlisted capabilities fall back to Humanize of the enum name.
    /// </summary>
    public static string ActionLabel(AdminCapability capability) => capability switch
    {
        AdminCapability.SetPlayerStats => Loc.T("Admin_PolicyAction_SetPlayerStats"),
        AdminCapability.SetNutrition => Loc.T("Admin_PolicyAction_SetNutrition"),
        AdminCapability.SetStamina => Loc.T("Admin_PolicyAction_SetStamina"),
        AdminCapability.SetPrimeEligible => Loc.T("Admin_PolicyAction_SetPrimeEligible"),
        AdminCapability.SetLiveMutations => Loc.T("Admin_PolicyAction_SetLiveMutations"),
        AdminCapability.KickPlayer => Loc.T("Admin_PolicyAction_KickPlayer"),
        AdminCapability.SlayPlayer => Loc.T("Admin_PolicyAction_SlayPlayer"),
        AdminCapability.AdjustBalance => Loc.T("Admin_PolicyAction_AdjustBalance"),
        AdminCapability.SendDirectMessage => Loc.T("Admin_PolicyAction_SendDirectMessage"),
        AdminCapability.WarnPlayer => Loc.T("Admin_PolicyAction_WarnPlayer"),
        AdminCapability.RevokeWarning => Loc.T("Admin_PolicyAction_RevokeWarning"),
        AdminCapability.BanPlayer => Loc.T("Admin_PolicyAction_BanPlayer"),
        AdminCapability.AddPlayerGarageDino => Loc.T("Admin_PolicyAction_AddPlayerGarageDino"),
        AdminCapability.SetTicketStatus => Loc.T("Admin_PolicyAction_SetTicketStatus"),
        AdminCapability.StaffReply => Loc.T("Admin_PolicyAction_StaffReply"),
        AdminCapability.SetWeatherCycleConfig => Loc.T("Admin_PolicyAction_SetWeatherCycleConfig"),
        AdminCapability.JumpToWeather => Loc.T("Admin_PolicyAction_JumpToWeather"),
        AdminCapability.SetNightBrightness => Loc.T("Admin_PolicyAction_SetNightBrightness"),
        AdminCapability.SetGroupLimits => Loc.T("Admin_PolicyAction_SetGroupLimits"),
        AdminCapability.SetDayCycleConfig => Loc.T("Admin_PolicyAction_SetDayCycleConfig"),
        AdminCapability.SetPopulationConfig => Loc.T("Admin_PolicyAction_SetPopulationConfig"),
        AdminCapability.SetPopulationRestoreBlock => Loc.T("Admin_PolicyAction_SetPopulationRestoreBlock"),
        AdminCapability.SetPopulationBoard => Loc.T("Admin_PolicyAction_SetPopulationBoard"),
        AdminCapability.SetMixpackConfig => Loc.T("Admin_PolicyAction_SetMixpackConfig"),
        AdminCapability.SetMixpackRules => Loc.T("Admin_PolicyAction_SetMixpackRules"),
        AdminCapability.CreateAnnouncement => Loc.T("Admin_PolicyAction_CreateAnnouncement"),
        AdminCapability.UpdateAnnouncement => Loc.T("Admin_PolicyAction_UpdateAnnouncement"),
        AdminCapability.DeleteAnnouncement => Loc.T("Admin_PolicyAction_DeleteAnnouncement"),
        AdminCapability.RequestServerControl => Loc.T("Admin_PolicyAction_RequestServerControl"),
        AdminCapability.SetAutoRestartConfig => Loc.T("Admin_PolicyAction_SetAutoRestartConfig"),
        AdminCapability.SetAiWipeConfig => Loc.T("Admin_PolicyAction_SetAiWipeConfig"),
        AdminCapability.PurgePopulation => Loc.T("Admin_PolicyAction_PurgePopulation"),
        AdminCapability.SetChatLogConfig => Loc.T("Admin_PolicyAction_SetChatLogConfig"),
        AdminCapability.AddLogsFeed => Loc.T("Admin_PolicyAction_AddLogsFeed"),
        AdminCapability.RemoveLogsFeed => Loc.T("Admin_PolicyAction_RemoveLogsFeed"),
        AdminCapability.SetKillfeedConfig => Loc.T("Admin_PolicyAction_SetKillfeedConfig"),
        AdminCapability.SetLiveFeedEnabled => Loc.T("Admin_PolicyAction_SetLiveFeedEnabled"),
        AdminCapability.SetTicketPriority => Loc.T("Admin_PolicyAction_SetTicketPriority"),
        AdminCapability.EscalateTicket => Loc.T("Admin_PolicyAction_EscalateTicket"),
        AdminCapability.AddTicketAssignee => Loc.T("Admin_PolicyAction_AddTicketAssignee"),
        AdminCapability.RemoveTicketAssignee => Loc.T("Admin_PolicyAction_RemoveTicketAssignee"),
        AdminCapability.HideTicketMessage => Loc.T("Admin_PolicyAction_HideTicketMessage"),
        AdminCapability.EditGarageDino => Loc.T("Admin_PolicyAction_EditGarageDino"),
        AdminCapability.EditGarageDinoMutations => Loc.T("Admin_PolicyAction_EditGarageDinoMutations"),
        AdminCapability.DeletePlayerGarageDino => Loc.T("Admin_PolicyAction_DeletePlayerGarageDino"),
        AdminCapability.SendMessages => Loc.T("Admin_PolicyAction_SendMessages"),
        AdminCapability.SetGrowthShop => Loc.T("Admin_PolicyAction_SetGrowthShop"),
        AdminCapability.SetCarcassDrop => Loc.T("Admin_PolicyAction_SetCarcassDrop"),
        AdminCapability.SetMemberIngameAdmin => Loc.T("Admin_PolicyAction_SetMemberIngameAdmin"),
        AdminCapability.AdminTeleport => Loc.T("Admin_PolicyAction_AdminTeleport"),
        _ => Humanize(capability.ToString()),
    };

    /// <summary>
    /// Labels the per-mode rows that stand in for AdminTeleport; a mode with no case here shows its
    /// enum name split into words.
    /// </summary>
    public static string TeleportModeLabel(AdminTeleportMode mode) => mode switch
    {
        AdminTeleportMode.GoTo => Loc.T("Admin_PolicyAction_GotoPlayer"),
        AdminTeleportMode.Bring => Loc.T("Admin_PolicyAction_BringPlayer"),
        _ => Humanize(mode.ToString()),
    };

    /// <summary>PascalCase name → spaced words. Fallback for names with no dedicated label.</summary>
    public static string Humanize(string name) => Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
}
