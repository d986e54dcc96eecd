/*
 * Holds the fixed option lists an admin editor offers and the immutable records for day-cycle and
 * population settings. The record string fields such as Mode and CapMode take their values from
 * the matching lists here.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Known enum-value sets. Used to populate dropdowns / to give an editor a sensible set of choices.</summary>
public static class AldaDexAdminKnownValues
{
    /// <summary>
    /// Each list is a plain array behind a static readonly field, so the reference cannot be
    /// reassigned.
    /// </summary>
    public static readonly IReadOnlyList<string> DayCycleModes = new[] { "minutes", "speed" };
    public static readonly IReadOnlyList<string> PopulationCapModes = new[] { "count", "percent" };
    public static readonly IReadOnlyList<string> MixpackPairModes = new[] { "block", "allow" };
    public static readonly IReadOnlyList<string> ServerControlActions = new[] { "start", "restart", "stop" };
    public static readonly IReadOnlyList<string> AiWipeTargets = new[] { "corpses", "ai" };
    /// <summary>
    /// This overlaps AiWipeTargets on "ai" and "corpses" in a different order and adds "plants".
    /// </summary>
    public static readonly IReadOnlyList<string> PurgeTargets = new[] { "ai", "corpses", "plants" };
    public static readonly IReadOnlyList<string> ChatLogModes = new[] { "spatial", "global", "admin" };
    public static readonly IReadOnlyList<string> TicketStatuses = new[] { "new", "open", "assigned", "waiting_player", "waiting_staff", "escalated", "resolved", "closed" };
    public static readonly IReadOnlyList<string> TicketPriorities = new[] { "normal", "urgent" };
    /// <summary>
    /// Each entry pairs a feed key with its display label, 21 entries in all. The last three keys
    /// are "chat_" plus each ChatLogModes value, so "spatial" gives "chat_spatial".
    /// </summary>
    public static readonly IReadOnlyList<(string Type, string Label)> LogsFeedTypes = new[]
    {
        ("login", "Logins"), ("logout", "Logouts"), ("gamble_win", "Gambling wins"), ("coins_given", "Coins given"),
        ("admin_action", "Admin actions"), ("panel_action", "Panel actions"), ("anticheat", "Anti-cheat"),
        ("garage_store", "Garage stores"), ("garage_retrieve", "Garage retrieves"), ("self_slay", "Self-slays"),
        ("dino_sold", "Dino sales"), ("teleport", "Teleports"), ("dino_bought", "Dino purchases"),
        ("skin_bought", "Skin purchases"), ("skin_sold", "Skin sales"), ("mutation_pick", "Mutation picks"),
        ("token_used", "Token activations"), ("token_spent", "Token expiries"),
        ("chat_spatial", "Chat (Spatial)"), ("chat_global", "Chat (Global)"), ("chat_admin", "Chat (Admin)"),
    };
}

/// <summary>A Discord user reference — {id, name}.</summary>
public sealed record DiscordRef(string Id, string Name);

/// <summary>Day/night cycle config: mode "minutes" (DayLengthMin+NightLengthMin) or "speed" (DaySpeed+NightSpeed).</summary>
public sealed record DayCycleConfig(bool Enabled, string Mode, int DayLengthMin, int NightLengthMin, double DaySpeed, double NightSpeed, bool Freeze, double? FixedTimeOfDay);

/// <summary>
/// Carries the typed config together with a JsonObject. Record equality compares Raw as an object
/// reference.
/// </summary>
public sealed record DayCyclePageState(DayCycleConfig Config, JsonObject Raw);

/// <summary>Per-species population cap: a count or a percent.</summary>
public sealed record PopulationSpeciesRule(bool Enabled, string CapMode, int Cap);

/// <summary>
/// Rules maps a string key to a PopulationSpeciesRule. Record equality compares the lists and the
/// dictionary by reference, not by contents.
/// </summary>
public sealed record PopulationConfig(bool Enabled, int AutoThreshold, bool KillEggs, IReadOnlyList<string> KillEggsWhitelist, IReadOnlyDictionary<string, PopulationSpeciesRule> Rules, IReadOnlyList<string> RoleIds);

/// <summary>
/// Role IDs and Steam IDs are kept as separate string lists.
/// </summary>
public sealed record PopulationRestoreBlock(bool Enabled, IReadOnlyList<string> RoleIds, IReadOnlyList<string> SteamIds);
