/*
 * Record for one staff member on a page, with a derived in-game admin flag.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AldaDexStaffPageMember(
    string Id,
    string Name,
    string DiscordId,
    string RoleId,
    string RoleName,
    IReadOnlyList<string> Permissions,
    bool? IngameAdmin = null,
    bool? IngameAdminViaPerms = null)
{
    /// <summary>
    /// ViaPerms true always gives true; otherwise IngameAdmin is returned, so (false, null) gives
    /// false and (null, false) gives null.
    /// </summary>
    public bool? EffectiveIngameAdmin =>
        IngameAdminViaPerms == true
            ? true
            : IngameAdmin;
}
