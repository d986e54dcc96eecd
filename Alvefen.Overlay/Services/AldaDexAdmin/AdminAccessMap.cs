/*
 * Turns each admin page (AdminArea) and each admin mutation (AdminCapability) into an
 * AdminAccessRequirement, held in two static read-only dictionaries built once when the class is
 * first used. Areas holds the whole-page rules. Capabilities is filled by BuildCapabilities, and
 * many of its entries reuse an area's rule as is. For(area) and For(capability) look up a rule and
 * fall back to an AdminAccessRequirement.Owner entry when the key is absent, and the two Allows
 * overloads just pass the access through that rule's own Allows. IsMapped tells an explicit entry
 * apart from that fallback, RequiresTicketCanManage singles out the ticket status and priority
 * capabilities, and PermissionLabel maps known permission keys to Loc.T labels, returning any
 * other key unchanged.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The *conservative* capability map: what we will gate *now*, per
/// <c>API_HANDOFF_AND_NAV_GATES.md</c>, the AldaDex client bundles
/// (<c>NAV_GATE</c> / <c>CATALOG</c> / <c>CLIENT_CODE</c> per literal) and the harness's
/// role-to-permission table (<c>Harness/ADMIN_HARNESS.md § 3</c>).
///
/// Everything here derives from those sources — nothing is invented. Where a capability's
/// exact conditional could not be established offline, the entry is owner-only.
/// </summary>
public static class AdminAccessMap
{
    /// <summary>The «whole page» rule per surface (NAV_GATE).</summary>
    private static readonly IReadOnlyDictionary<AdminArea, AdminAccessRequirement> Areas =
        new Dictionary<AdminArea, AdminAccessRequirement>
        {
            [AdminArea.Players] = AdminAccessRequirement.Page(null, "players",
                "NAV_GATE server root 'Players' · perm players"),
            [AdminArea.Garage] = AdminAccessRequirement.Page("garage", "garage",
                "NAV_GATE /garage · feature garage · perm garage"),
            [AdminArea.Wallet] = AdminAccessRequirement.Page(null, "players",
                "NAV_GATE /transactions (player economy history) · perm players"),
            [AdminArea.Tickets] = new AdminAccessRequirement(
                Feature: "tickets",
                AnyPermission: new[] { "tickets", "tickets_sensitive", "tickets_manage" },
                Evidence: "NAV_GATE /tickets · feature tickets · anyPerm"),
            [AdminArea.Weather] = AdminAccessRequirement.Page("weather_cycle", "weather_cycle", "NAV_GATE /weather"),
            [AdminArea.DayCycle] = AdminAccessRequirement.Page("day_cycle", "day_cycle", "NAV_GATE /day-cycle"),
            [AdminArea.GroupLimits] = AdminAccessRequirement.Page("group_limits", "population",
                "NAV_GATE /group-limits · perm population"),
            [AdminArea.Population] = AdminAccessRequirement.Page("population_lock", "population",
                "NAV_GATE /population"),
            [AdminArea.Mixpacking] = AdminAccessRequirement.Page("mixpacking", "mixpacking",
                "NAV_GATE /mixpacking"),
            // "mixpack_rules" is a pure feature toggle (no featurePermissions entry) → the
            // features mask is its gate; its mutations are settings-gated (CATALOG
            // mixpack_rules 'View mixpack rules' sits in the settings permission group).
            [AdminArea.MixpackRules] = AdminAccessRequirement.Page("mixpack_rules", "settings",
                "NAV_GATE /mixpack-rules · perm settings"),
            [AdminArea.Announcements] = AdminAccessRequirement.Page("announcements", "announcements",
                "NAV_GATE /announcements"),
            [AdminArea.AutoRestart] = AdminAccessRequirement.Page("auto_restart", "settings",
                "NAV_GATE /auto-restart · perm settings"),
            [AdminArea.AiWipe] = AdminAccessRequirement.Page("ai_wipe", "ai_wipe", "NAV_GATE /ai-wipe"),
            // The players page vs CATALOG «settings admin tools» disagree — the capability
            // alone is the handoff's rule, so the conservative answer is owner-role-only.
            [AdminArea.ServerControl] = AdminAccessRequirement.Owner(
                "UNKNOWN (players page vs CATALOG settings) — owner only"),
            [AdminArea.Purge] = AdminAccessRequirement.Page("netcode_profiles", "netcode",
                "NAV_GATE /netcode (purgePopulation lives there)"),
            // Diagnostics are server-owner-only by our internal rule, not AldaDex's.
            [AdminArea.Diagnostics] = AdminAccessRequirement.Owner(
                "no AldaDex rule — server owner only"),
            [AdminArea.Logs] = AdminAccessRequirement.Page(null, "logs", "NAV_GATE /logs"),
            [AdminArea.Killfeed] = AdminAccessRequirement.Page("killfeed", "killfeed", "NAV_GATE /killfeed"),
            [AdminArea.LiveFeed] = AdminAccessRequirement.Page("live_feed", "live_feed", "NAV_GATE /live-feed"),
            // The Messages hub is gated on player_dm.
            [AdminArea.Messages] = AdminAccessRequirement.Page(null, "player_dm",
                "NAV_GATE /messages + CATALOG player_dm 'Send one-way messages to players in the overlay'"),
        };

    /// <summary>The per-capability map.</summary>
    private static readonly IReadOnlyDictionary<AdminCapability, AdminAccessRequirement> Capabilities
        = BuildCapabilities();

    /// <summary>
    /// Builds the per-capability table from the page rules. It runs from the Capabilities field
    /// initializer, and static field initializers run in the order they are written, so Areas must
    /// stay declared above Capabilities. If the order were reversed, every Areas[...] read here
    /// would hit a null dictionary and the type initializer would fail. Any capability left out of
    /// the result is not an error here; For(capability) then hands back the owner-only fallback and
    /// IsMapped reports false.
    /// </summary>
    private static Dictionary<AdminCapability, AdminAccessRequirement> BuildCapabilities()
    {
        // Rule for ticket management actions: the "tickets" feature plus the single permission
        // "tickets_manage". Unlike the Tickets page rule, the other ticket permissions do not
        // count here. The assignee add and remove actions and escalation use it, each with its own
        // evidence text.
        AdminAccessRequirement TicketsManage(string evidence) =>
            new(Feature: "tickets", Permission: "tickets_manage",
                Evidence: evidence);

        // Rule for player-row actions: permission "players", plus any extra features the caller
        // names. An empty params list becomes a null RequiredFeatures, not an empty array. For
        // example, Players("…") gives RequiredFeatures null, while Players("…", "nutrition_edit")
        // gives a one-element array holding "nutrition_edit".
        AdminAccessRequirement Players(string evidence, params string[] extraFeatures) =>
            new(Permission: "players",
                Evidence: evidence,
                RequiredFeatures: extraFeatures.Length == 0 ? null : extraFeatures);

        // Indexer-style initializers assign rather than add, so a repeated key would quietly keep
        // the last value instead of throwing. Entries written as Areas[...] reuse the page's
        // requirement object, so the capability and its page share one rule. Each of those reads
        // uses the plain indexer, so an area missing from Areas would throw during type
        // initialization. With the table as shown, SetWeatherCycleConfig, JumpToWeather and
        // SetNightBrightness all get the weather rule: feature "weather_cycle" and permission
        // "weather_cycle".
        return new Dictionary<AdminCapability, AdminAccessRequirement>
        {
            // — row actions —
            [AdminCapability.SetPlayerStats] = Players("CATALOG players 'edit players'"),
            [AdminCapability.SetPrimeEligible] = Players("CATALOG players 'edit players'"),
            [AdminCapability.KickPlayer] = Players("CATALOG players 'Kick…'"),
            [AdminCapability.SlayPlayer] = Players("CATALOG players '…slay…'"),
            [AdminCapability.WarnPlayer] = Players("CATALOG players '…warn…'"),
            [AdminCapability.RevokeWarning] = Players("CATALOG players '…warn…' (WarnsPanel on the player page)"),
            [AdminCapability.SetLiveMutations] = Players(
                "CATALOG players + feature live_mutations (conservative)", "live_mutations"),
            [AdminCapability.SetNutrition] = Players(
                "CATALOG players + feature nutrition_edit (conservative)", "nutrition_edit"),
            [AdminCapability.SetStamina] = Players(
                "CATALOG players + feature stamina_edit (conservative)", "stamina_edit"),
            [AdminCapability.BanPlayer] = AdminAccessRequirement.Page(null, "bans",
                "NAV_GATE /bans + CATALOG 'Ban and unban players'"),
            [AdminCapability.SendDirectMessage] = AdminAccessRequirement.Page(null, "player_dm",
                "NAV_GATE /messages + CATALOG 'Send one-way messages'"),

            // — teleport —
            [AdminCapability.AdminTeleport] = Players(
                "NAV_GATE player page 'Go to' / 'Bring' (2026-10-21 live) · "
                + "perm players; AldaDex checks server-side"),

            // — economy —
            // No permission key exists in the bundle → owner only.
            [AdminCapability.AdjustBalance] = AdminAccessRequirement.Owner(
                "UNKNOWN (no key) — owner only"),
            [AdminCapability.AddPlayerGarageDino] = Areas[AdminArea.Garage],

            // — the portal Managing-Settings columns (API_HANDOFF §9 / CATALOG) —
            [AdminCapability.SetWeatherCycleConfig] = Areas[AdminArea.Weather],
            [AdminCapability.JumpToWeather] = Areas[AdminArea.Weather],
            [AdminCapability.SetNightBrightness] = Areas[AdminArea.Weather],
            [AdminCapability.SetDayCycleConfig] = Areas[AdminArea.DayCycle],
            [AdminCapability.SetGroupLimits] = Areas[AdminArea.GroupLimits],
            [AdminCapability.SetPopulationConfig] = Areas[AdminArea.Population],
            [AdminCapability.SetPopulationRestoreBlock] = Areas[AdminArea.Population],
            [AdminCapability.SetPopulationBoard] = Areas[AdminArea.Population],
            [AdminCapability.SetMixpackConfig] = Areas[AdminArea.Mixpacking],
            [AdminCapability.SetMixpackRules] = Areas[AdminArea.MixpackRules],
            [AdminCapability.CreateAnnouncement] = Areas[AdminArea.Announcements],
            [AdminCapability.UpdateAnnouncement] = Areas[AdminArea.Announcements],
            [AdminCapability.DeleteAnnouncement] = Areas[AdminArea.Announcements],
            [AdminCapability.RequestServerControl] = Areas[AdminArea.ServerControl],
            [AdminCapability.SetAutoRestartConfig] = Areas[AdminArea.AutoRestart],
            [AdminCapability.SetAiWipeConfig] = Areas[AdminArea.AiWipe],
            [AdminCapability.PurgePopulation] = Areas[AdminArea.Purge],
            [AdminCapability.SetChatLogConfig] = Areas[AdminArea.Logs],
            [AdminCapability.AddLogsFeed] = Areas[AdminArea.Logs],
            [AdminCapability.RemoveLogsFeed] = Areas[AdminArea.Logs],
            [AdminCapability.SetKillfeedConfig] = Areas[AdminArea.Killfeed],
            [AdminCapability.SetLiveFeedEnabled] = Areas[AdminArea.LiveFeed],
            [AdminCapability.EditGarageDino] = Areas[AdminArea.Garage],
            [AdminCapability.EditGarageDinoMutations] = Areas[AdminArea.Garage],
            [AdminCapability.DeletePlayerGarageDino] = Areas[AdminArea.Garage],
            [AdminCapability.SendMessages] = Areas[AdminArea.Messages],

            // — ledger / other domains —
            [AdminCapability.SetCarcassDrop] = AdminAccessRequirement.Page("carcass_drop", "settings",
                "NAV_GATE /carcass · feature carcass_drop · perm settings"),
            // Bundle 2026-09-30 has no /growth-shop route entry and no nav permission list.
            // Conservative: owner until an authoritative entry appears.
            [AdminCapability.SetGrowthShop] = AdminAccessRequirement.Owner(
                "UNKNOWN (/growth-shop not in the 2026-09-30 nav evidence) — owner only"),

            // — roster —
            [AdminCapability.SetMemberIngameAdmin] = new AdminAccessRequirement(
                Evidence: "PAGE_CODE /admins MembersManager 2026-10-07: showIngameAdmin = "
                          + "isOwner && ingameAdminFeature · CATALOG ingame_admin 'Only the "
                          + "server owner can grant this' — owner only; feature = page prop "
                          + "ingameAdminFeature",
                OwnerOnly: true),

            // — tickets —
            [AdminCapability.StaffReply] = new AdminAccessRequirement(Feature: "tickets",
                Permission: "tickets", Evidence: "CATALOG tickets 'View and reply to standard support tickets'"),
            [AdminCapability.SetTicketStatus] = AreaTickets(),
            [AdminCapability.SetTicketPriority] = AreaTickets(),
            [AdminCapability.AddTicketAssignee] = TicketsManage("CATALOG tickets_manage 'Assign staff'"),
            [AdminCapability.RemoveTicketAssignee] = TicketsManage("CATALOG tickets_manage 'Assign staff'"),
            [AdminCapability.EscalateTicket] = TicketsManage("CATALOG tickets_manage 'escalate'"),
            // hideMessage is owner-session only (CLIENT_CODE TicketDetail.isOwner), not an
            // «any of» permission — so only the «all of» half (the feature) is mapped.
            [AdminCapability.HideTicketMessage] = new AdminAccessRequirement(Feature: "tickets",
                OwnerOnly: true,
                Evidence: "CLIENT_CODE TicketDetail.isOwner — owner only"),
        };

        // A local function may be declared after the return statement because its scope covers the
        // whole method; it reads Areas only when the initializer above calls it. It returns the
        // Tickets page rule: feature "tickets" and any one of "tickets", "tickets_sensitive" or
        // "tickets_manage". Status and priority changes therefore pass with a plain "tickets"
        // permission, and those same two capabilities are the ones RequiresTicketCanManage
        // reports.
        AdminAccessRequirement AreaTickets() => Areas[AdminArea.Tickets];
    }

    /// <summary>The «whole page» rule for a surface.</summary>
    public static AdminAccessRequirement For(AdminArea area) =>
        Areas.TryGetValue(area, out var requirement)
            ? requirement
            : AdminAccessRequirement.Owner("unmapped — denied for everyone but the owner");

    /// <summary>The rule for one mutation.</summary>
    /// <remarks>A capability missing from the map is a coding error, but the *failure mode*
    /// must be the safe one: an unmapped capability is treated as owner-only, never as
    /// "visible to everyone".</remarks>
    public static AdminAccessRequirement For(AdminCapability capability) =>
        Capabilities.TryGetValue(capability, out var requirement)
            ? requirement
            : AdminAccessRequirement.Owner("unmapped — denied for everyone but the owner");

    /// <summary>Whether <paramref name="capability"/> has an explicit map entry.</summary>
    public static bool IsMapped(AdminCapability capability) => Capabilities.ContainsKey(capability);

    /// <summary>Convenience: the page rule allows this member.</summary>
    public static bool Allows(AldaDexServerAccess access, AdminArea area) => For(area).Allows(access);

    /// <summary>Convenience: the mutation rule allows this member.</summary>
    public static bool Allows(AldaDexServerAccess access, AdminCapability capability)
        => For(capability).Allows(access);

    /// <summary>
    /// Whether <paramref name="capability"/> can only be *enabled* while the member's
    /// ticket access is known.
    /// </summary>
    public static bool RequiresTicketCanManage(AdminCapability capability) =>
        capability is AdminCapability.SetTicketStatus or AdminCapability.SetTicketPriority;

    /// <summary>The portal's display label for an AldaDex permission key.</summary>
    /// <returns>The catalog's own label; the raw key when the key is not in the portal's table.</returns>
    public static string PermissionLabel(string key) => key switch
    {
        "players" => Loc.T("Admin_Permission_Players"),
        "powers" => Loc.T("Admin_Permission_Powers"),
        "admin_mode" => Loc.T("Admin_Permission_AdminMode"),
        "livechatstats" => Loc.T("Admin_Permission_Livechatstats"),
        "tickets" => Loc.T("Admin_Permission_Tickets"),
        "tickets_sensitive" => Loc.T("Admin_Permission_TicketsSensitive"),
        "tickets_punishments" => Loc.T("Admin_Permission_TicketsPunishments"),
        "tickets_manage" => Loc.T("Admin_Permission_TicketsManage"),
        "applications" => Loc.T("Admin_Permission_Applications"),
        "bans" => Loc.T("Admin_Permission_Bans"),
        "player_dm" => Loc.T("Admin_Permission_PlayerDm"),
        "logs" => Loc.T("Admin_Permission_Logs"),
        "garage" => Loc.T("Admin_Permission_Garage"),
        "killfeed" => Loc.T("Admin_Permission_Killfeed"),
        "casino" => Loc.T("Admin_Permission_Casino"),
        "pvp" => Loc.T("Admin_Permission_Pvp"),
        "teleport" => Loc.T("Admin_Permission_Teleport"),
        "population" => Loc.T("Admin_Permission_Population"),
        "bounties" => Loc.T("Admin_Permission_Bounties"),
        "outcast" => Loc.T("Admin_Permission_Outcast"),
        "mixpacking" => Loc.T("Admin_Permission_Mixpacking"),
        "cross_species_chat" => Loc.T("Admin_Permission_CrossSpeciesChat"),
        "chat_disguise" => Loc.T("Admin_Permission_ChatDisguise"),
        "chat_dev_name" => Loc.T("Admin_Permission_ChatDevName"),
        "anti_cheat" => Loc.T("Admin_Permission_AntiCheat"),
        "whitelist" => Loc.T("Admin_Permission_Whitelist"),
        "afk" => Loc.T("Admin_Permission_Afk"),
        "reserved_slots" => Loc.T("Admin_Permission_ReservedSlots"),
        "voice" => Loc.T("Admin_Permission_Voice"),
        "diet_editor" => Loc.T("Admin_Permission_DietEditor"),
        "baryonyx_unlock" => Loc.T("Admin_Permission_BaryonyxUnlock"),
        "oviraptor_unlock" => Loc.T("Admin_Permission_OviraptorUnlock"),
        "custom_ai" => Loc.T("Admin_Permission_CustomAi"),
        "events" => Loc.T("Admin_Permission_Events"),
        "commands" => Loc.T("Admin_Permission_Commands"),
        "quests" => Loc.T("Admin_Permission_Quests"),
        "public_events" => Loc.T("Admin_Permission_PublicEvents"),
        "live_map" => Loc.T("Admin_Permission_LiveMap"),
        "ai_zones" => Loc.T("Admin_Permission_AiZones"),
        "bodydrops" => Loc.T("Admin_Permission_Bodydrops"),
        "dondi_fixes" => Loc.T("Admin_Permission_DondiFixes"),
        "day_cycle" => Loc.T("Admin_Permission_DayCycle"),
        "weather_cycle" => Loc.T("Admin_Permission_WeatherCycle"),
        "ai_wipe" => Loc.T("Admin_Permission_AiWipe"),
        "shop" => Loc.T("Admin_Permission_Shop"),
        "skinshop" => Loc.T("Admin_Permission_Skinshop"),
        "pet" => Loc.T("Admin_Permission_Pet"),
        "trading" => Loc.T("Admin_Permission_Trading"),
        "giveaways" => Loc.T("Admin_Permission_Giveaways"),
        "embeds" => Loc.T("Admin_Permission_Embeds"),
        "announcements" => Loc.T("Admin_Permission_Announcements"),
        "mod_panel" => Loc.T("Admin_Permission_ModPanel"),
        "streaming" => Loc.T("Admin_Permission_Streaming"),
        "admin_transparency" => Loc.T("Admin_Permission_AdminTransparency"),
        "anti_crash" => Loc.T("Admin_Permission_AntiCrash"),
        "live_feed" => Loc.T("Admin_Permission_LiveFeed"),
        "skin_live" => Loc.T("Admin_Permission_SkinLive"),
        "custom_domain" => Loc.T("Admin_Permission_CustomDomain"),
        "settings" => Loc.T("Admin_Permission_Settings"),
        "admins" => Loc.T("Admin_Permission_Admins"),
        "api" => Loc.T("Admin_Permission_Api"),
        "ai_core" => Loc.T("Admin_Permission_AiCore"),
        "plants" => Loc.T("Admin_Permission_Plants"),
        "mutation_effects" => Loc.T("Admin_Permission_MutationEffects"),
        "tree_knockdown" => Loc.T("Admin_Permission_TreeKnockdown"),
        "netcode" => Loc.T("Admin_Permission_Netcode"),
        "config_files" => Loc.T("Admin_Permission_ConfigFiles"),
        "evidence" => Loc.T("Admin_Permission_Evidence"),
        "nodes" => Loc.T("Admin_Permission_Nodes"),
        "ingame_admin" => Loc.T("Admin_Permission_IngameAdmin"),
        "battlepass" => Loc.T("Admin_Permission_Battlepass"),
        "currency" => Loc.T("Admin_Permission_Currency"),
        _ => key,
    };
}
