/*
 * Holds the fixed set of actions that the interaction wheels can offer, each identified by a
 * string id. The actions fall into three lists: player actions, general admin actions and admin
 * actions aimed at a selected player. Each list has a matching default slot list of eight ids for
 * a fresh wheel. Find looks an id up across all three lists.
 */
namespace Alvefen.Overlay.Preferences;

/// <summary>
///     An action the interaction wheel can hold: its id, the i18n key of its label,
///     its Segoe MDL2 glyph and whether it is destructive (only the two admin player
///     actions, Kick and Slay).
/// </summary>
public sealed record WheelAction(string Id, string LabelKey, string Glyph, bool Destructive = false);

public static class ActionWheelCatalog
{
    /// <summary>
    /// The player ids carry no prefix, the admin ids start with admin. and the player-targeted
    /// admin ids with admin.player., so no id appears in more than one list. Find compares ids
    /// ordinally, so they are case-sensitive.
    /// </summary>
    public const string Dashboard = "dashboard";
    public const string Storage = "storage";
    public const string Shop = "shop";
    public const string Map = "map";
    public const string Quests = "quests";
    public const string Groups = "groups";
    public const string Voice = "voice";
    public const string SkinEditor = "skin-editor";
    public const string MiniMap = "minimap";
    public const string Support = "support";
    public const string Settings = "settings";

    // Admin actions: a general-context set (AdminGeneral) and a set applying to the
    // selected player (AdminPlayer).
    public const string AdminPlayers = "admin.players";
    public const string AdminMap = "admin.map";
    public const string AdminServer = "admin.server";
    public const string AdminAnnouncements = "admin.announcements";
    public const string AdminActivity = "admin.activity";
    public const string AdminTickets = "admin.tickets";
    public const string AdminTeam = "admin.team";
    public const string AdminWebAdmin = "admin.webadmin";
    public const string PlayerDetails = "admin.player.details";
    public const string PlayerCharacter = "admin.player.character";
    public const string PlayerSupply = "admin.player.supply";
    public const string PlayerMessages = "admin.player.messages";
    public const string PlayerModeration = "admin.player.moderation";
    public const string PlayerGarage = "admin.player.garage";
    public const string PlayerWallet = "admin.player.wallet";
    public const string PlayerMap = "admin.player.map";
    public const string PlayerKick = "admin.player.kick";
    public const string PlayerSlay = "admin.player.slay";

    /// <summary>
    /// This is the full set a player can pick from. Only eight fit the default wheel, so Groups,
    /// Support and Settings are left out of DefaultPlayerSlots.
    /// </summary>
    public static readonly IReadOnlyList<WheelAction> Player =
    [
        new(Dashboard, "Wheel_Action_Dashboard", "\uE80F"),
        new(Storage, "Wheel_Action_Storage", "\uE7B8"),
        new(Shop, "Wheel_Action_Shop", "\uE719"),
        new(Map, "Wheel_Action_Map", "\uE707"),
        new(Quests, "Wheel_Action_Quests", "\uE9D5"),
        new(Groups, "Wheel_Action_Groups", "\uE716"),
        new(Voice, "Wheel_Action_Voice", "\uE720"),
        new(SkinEditor, "Wheel_Action_SkinEditor", "\uE790"),
        new(MiniMap, "Wheel_Action_MiniMap", "\uE909"),
        new(Support, "Wheel_Action_Support", "\uE95B"),
        new(Settings, "Wheel_Action_Settings", "\uE713")
    ];

    /// <summary>The first 8 slots of a fresh player's wheel.</summary>
    public static readonly IReadOnlyList<string> DefaultPlayerSlots =
    [
        Dashboard, Storage, Shop, Map, Quests, Voice, SkinEditor, MiniMap
    ];

    /// <summary>
    /// All eight general admin actions, with none marked Destructive.
    /// </summary>
    public static readonly IReadOnlyList<WheelAction> AdminGeneral =
    [
        new(AdminPlayers, "Wheel_Admin_Players", "\uE716"),
        new(AdminMap, "Wheel_Admin_Map", "\uE707"),
        new(AdminServer, "Wheel_Admin_Server", "\uE968"),
        new(AdminAnnouncements, "Wheel_Admin_Announcements", "\uE789"),
        new(AdminActivity, "Wheel_Admin_Activity", "\uE9D9"),
        new(AdminTickets, "Wheel_Admin_Tickets", "\uE95B"),
        new(AdminTeam, "Wheel_Admin_Team", "\uE902"),
        new(AdminWebAdmin, "Wheel_Admin_WebAdmin", "\uE774")
    ];

    /// <summary>
    /// Ten actions that apply to the selected player. Only the last two pass true for Destructive.
    /// </summary>
    public static readonly IReadOnlyList<WheelAction> AdminPlayer =
    [
        new(PlayerDetails, "Wheel_Admin_PlayerDetails", "\uE77B"),
        new(PlayerCharacter, "Wheel_Admin_PlayerCharacter", "\uE95E"),
        new(PlayerSupply, "Wheel_Admin_PlayerSupply", "\uEB51"),
        new(PlayerMessages, "Wheel_Admin_PlayerMessages", "\uE8BD"),
        new(PlayerModeration, "Wheel_Admin_PlayerModeration", "\uE7BA"),
        new(PlayerGarage, "Wheel_Admin_PlayerGarage", "\uE7B8"),
        new(PlayerWallet, "Wheel_Admin_PlayerWallet", "\uE8C7"),
        new(PlayerMap, "Wheel_Admin_PlayerMap", "\uE707"),
        new(PlayerKick, "Wheel_Admin_PlayerKick", "\uE7E8", true),
        new(PlayerSlay, "Wheel_Admin_PlayerSlay", "\uE74D", true)
    ];

    /// <summary>
    /// These are the same eight ids as AdminGeneral, in the same order, so a fresh general admin
    /// wheel shows the whole set.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultAdminGeneralSlots =
    [
        AdminPlayers, AdminMap, AdminServer, AdminAnnouncements, AdminActivity, AdminTickets, AdminTeam,
        AdminWebAdmin
    ];

    /// <summary>
    /// Eight of the ten AdminPlayer ids. Moderation and Wallet are left out, and Map comes before
    /// Garage, unlike the catalog order.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultAdminPlayerSlots =
    [
        PlayerDetails, PlayerCharacter, PlayerSupply, PlayerMessages, PlayerMap, PlayerGarage, PlayerKick,
        PlayerSlay
    ];

    /// <summary>
    /// Searches Player, then AdminGeneral, then AdminPlayer, and returns the first action whose id
    /// matches exactly, or null if none does. For example, "map" finds the Map action but "Map"
    /// finds nothing. Each call walks the concatenated lists again from the start.
    /// </summary>
    public static WheelAction? Find(string id) =>
        Player.Concat(AdminGeneral)
            .Concat(AdminPlayer)
            .FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal));
}
