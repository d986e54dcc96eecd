/*
 * Defines permission key strings of the form prefix:suffix and the records that carry staff role
 * policies and admin map data. Keys come from the constants or the builder methods, and IsValid
 * checks their shape. The staff records group per-role policy rows under one list with a mirror
 * sync time. The overlay records fix their JSON names with attributes.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

public static class AdminPolicyKeys
{
    // Tabs / workspaces
    public const string TabMap = "tab:Map";
    public const string TabTeam = "tab:Team";

    // AldaDex areas
    public const string AreaPlayers = "area:Players";
    public const string AreaGarage = "area:Garage";
    public const string AreaWallet = "area:Wallet";
    public const string AreaTickets = "area:Tickets";

    // Fine-grained elevated actions
    public const string TeamTicketManage = "alvefen:TeamTicketManage";
    public const string ManageNativeGameAdmins = "alvefen:ManageNativeGameAdmins";
    public const string DiscordTicketCreate = "alvefen:DiscordTicketCreate";
    public const string SendPlayerMessages = "action:SendMessages";

    public const string TabShop = "tab:Shop";
    public const string ShopExtrasManage = "alvefen:ShopExtrasManage";
    public const string RestoreDeadDino = "action:AddPlayerGarageDino";
    public const string ServerLimitsPanelManage = "alvefen:ServerLimitsPanelManage";
    public const string VoiceSettingsManage = "alvefen:VoiceSettingsManage";
    public const string AnnounceServer = "alvefen:AnnounceServer";

    /// <summary>
    /// The builders only concatenate and check nothing, so Tab("") yields "tab:", which IsValid
    /// rejects.
    /// </summary>
    public static string Tab(string tab) => "tab:" + tab;
    public static string Area(string area) => "area:" + area;
    public static string Action(string capability) => "action:" + capability;
    public static string Alvefen(string action) => "alvefen:" + action;

    /// <summary>
    /// A key is valid when its length is 5 to 80, it starts with one of the four prefixes, and the
    /// text after the first colon is non-empty and made only of ASCII letters or digits. For
    /// example, "tab:Map" passes, "area:" fails for having an empty suffix, and "action:Send
    /// Messages" fails on the space.
    /// </summary>
    public static bool IsValid(string? key) => key is { Length: > 4 and <= 80 } &&
        (key.StartsWith("tab:", StringComparison.Ordinal) || key.StartsWith("area:", StringComparison.Ordinal) || key.StartsWith("action:", StringComparison.Ordinal) || key.StartsWith("alvefen:", StringComparison.Ordinal)) &&
        key[(key.IndexOf(':') + 1)..].All(char.IsAsciiLetterOrDigit) && key[(key.IndexOf(':') + 1)..].Length > 0;
}

public sealed record StaffRolePolicyDto(
    string RoleId,
    string Name,
    IReadOnlyList<string> AldaDexPermissions,
    int MemberCount,
    bool Removed,
    bool PolicyExists,
    bool PolicyEnabled,
    IReadOnlyList<string> AllowedKeys,
    DateTimeOffset? PolicyUpdatedAt);

public sealed record StaffRolePoliciesDto(
    IReadOnlyList<StaffRolePolicyDto> Roles,
    DateTimeOffset? MirrorSyncedAt);

/// <summary>
/// JsonPropertyName pins each wire name, so renaming a C# property leaves the JSON unchanged,
/// whatever the serializer's naming policy.
/// </summary>
public sealed record OverlayAdminMapDto(
    [property: JsonPropertyName("players")] IReadOnlyList<OverlayAdminMapPlayerDto> Players,
    [property: JsonPropertyName("retentionMinutes")] int RetentionMinutes,
    [property: JsonPropertyName("sampleSeconds")] int SampleSeconds,
    [property: JsonPropertyName("generatedAt")] DateTimeOffset GeneratedAt);

public sealed record OverlayAdminTrailPointDto(
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("z")] double Z);

/// <summary>
/// Points is the list of timestamped x, y, z samples for one SteamId. CollectingSince is nullable,
/// so a trail can be sent without a start time.
/// </summary>
public sealed record OverlayAdminTrailDto(
    [property: JsonPropertyName("steamId")] string SteamId,
    [property: JsonPropertyName("minutes")] int Minutes,
    [property: JsonPropertyName("points")] IReadOnlyList<OverlayAdminTrailPointDto> Points,
    [property: JsonPropertyName("collectingSince")] DateTimeOffset? CollectingSince);
