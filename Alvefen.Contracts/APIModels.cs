/*
 * Defines the records exchanged for staff role policies and for a mirrored staff list, plus static
 * helpers for permission checks, community links and bot content status. Each permission check
 * returns true for an owner and otherwise looks up a capability key in the given permissions. A
 * community link is either reduced to one canonical Discord invite URL or rejected as null. Status
 * codes map to German display labels. Apart from constants, a read-only key list and a generated
 * regex, nothing holds shared state.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record StaffRolePolicyUpdateDto(
    bool Enabled,
    IReadOnlyList<string> AllowedKeys,
    string? DisplayRoleName
);

/// <summary>
/// The two nullable in-game admin flags default to null, so a sender can leave them out.
/// </summary>
public sealed record AldaDexStaffMemberMirrorDto(
    string MemberId,
    string Name,
    string DiscordId,
    string? RoleId,
    string? RoleName,
    IReadOnlyList<string> Permissions,
    bool? IngameAdmin = null,
    bool? IngameAdminViaPerms = null
);

public sealed record AldaDexStaffRoleMirrorDto(
    string Id,
    string Name,
    IReadOnlyList<string> Permissions
);

public sealed record AldaDexStaffMirrorUpdateDto(
    string? AldaDexServerId,
    IReadOnlyList<AldaDexStaffMemberMirrorDto> Members,
    IReadOnlyList<AldaDexStaffRoleMirrorDto> Roles
);

public sealed record AldaDexStaffMirrorStatusDto(
    DateTimeOffset SyncedAt,
    int Members,
    int Linked
);

/// <summary>Stable website ↔ in-game permission vocabulary (website + AldaDex registry must stay aligned).</summary>
public static partial class AlvefenAdminCapabilities
{
    public const string Players = "players";
    public const string Garage = "garage";
    public const string TicketsManage = "tickets_manage";
    public const string Population = "population";
    public const string Admins = "admins";
    public const string PlayerDm = "player_dm";
    public const string Bans = "bans";
    public const string Announcements = "announcements";
    public const string Teleport = "teleport";
    public const string Settings = "settings";
    public const string Outcast = "outcast";

    /// <summary>
    /// The owner flag short-circuits every check, so an owner passes even with an empty permission
    /// collection.
    /// </summary>
    public static bool CanViewPlayers(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Players);

    public static bool CanViewGarage(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Garage);

    public static bool CanManageTickets(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(TicketsManage);

    /// <summary>Any ticket permission (see <see cref="TicketsAny"/>) lets the holder use tickets.</summary>
    public static bool CanUseTickets(bool owner, IReadOnlyCollection<string> perms) =>
        owner || TicketsAny.Any(perms.Contains);

    /// <summary>
    /// Checks the same key as CanViewPlayers, so granting "players" allows both viewing and
    /// moderating.
    /// </summary>
    public static bool CanModeratePlayers(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Players);

    public static bool CanBanPlayers(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Bans);

    public static bool CanAnnounce(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Announcements);

    public static bool CanTeleportPlayers(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Teleport);

    public static bool CanChangeSettings(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Settings);

    public static bool CanManageOutcast(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Outcast);

    public static bool CanManageIngameAdmins(bool owner, IReadOnlyCollection<string> perms) =>
        owner || perms.Contains(Admins);

    /// <summary>Any permission key with a live route/UI hook today.</summary>
    public static bool AnySupported(bool owner, IReadOnlyCollection<string> perms) =>
        owner
        || CanViewPlayers(owner, perms)
        || CanViewGarage(owner, perms)
        || CanUseTickets(owner, perms)
        || perms.Contains(Population)
        || perms.Contains(Admins);

    /// <summary>
    /// Holding only "tickets_sensitive" passes CanUseTickets but fails CanManageTickets, which
    /// needs "tickets_manage" itself.
    /// </summary>
    public static readonly IReadOnlyList<string> TicketsAny = ["tickets", "tickets_sensitive", "tickets_manage"];
}

public static partial class CommunityLink
{
    /// <summary>
    /// Applies to the trimmed input before it is parsed as a URI.
    /// </summary>
    public const int MaxLength = 200;

    public static string? Normalize(string? value)
    {
        // A null input becomes null here and is then rejected by the empty check below.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxLength)
            return null;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return null;

        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length > 0)
            return null;

        if (uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return null;

        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.TrimEnd('/');

        // The when clause covers both discord.com hosts, and "/invite/abc" yields "abc". A nested
        // path such as "/a/b" on discord.gg yields "a/b", which the regex then rejects.
        string? code = host switch
        {
            "discord.gg" => path.TrimStart('/'),
            "discord.com" or "www.discord.com" when path.StartsWith("/invite/", StringComparison.OrdinalIgnoreCase)
                => path["/invite/".Length..],
            _ => null
        };

        if (code is null || !InviteCode().IsMatch(code))
            return null;

        return "https://discord.gg/" + code;
    }

    /// <summary>
    /// Blank or whitespace-only input counts as valid, meaning no link is set.
    /// </summary>
    public static bool IsValidOrBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) || Normalize(value) is not null;

    /// <summary>
    /// Allows 2 to 32 ASCII letters, digits or hyphens and nothing else.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]{2,32}$")]
    private static partial Regex InviteCode();
}

public static class BotContentStatus
{
    public const string Active = "active";
    public const string Draft = "draft";
    public const string Unpublished = "unpublished";
    public const string Error = "error";
    public const string ChannelMissing = "channel-missing";
    public const string Disabled = "disabled";

    /// <summary>
    /// An unknown code is returned unchanged as its own label.
    /// </summary>
    public static string Label(string status) => status switch
    {
        Active => "Aktiv",
        Draft => "Entwurf",
        Unpublished => "Nicht veröffentlicht",
        Error => "Fehler",
        ChannelMissing => "Channel fehlt",
        Disabled => "Deaktiviert",
        _ => status
    };
}
