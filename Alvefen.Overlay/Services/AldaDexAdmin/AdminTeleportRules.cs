/*
 * Decides whether an admin teleport involving a player may run, and turns the mode and the
 * resulting block into localized label, tooltip and completion text; Tooltip takes the block that
 * Block returns.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminTeleportRules
{
    public static AdminTeleportBlock Block(
        AdminCapabilityState state, bool permitted, bool targetOnline, bool busy)
    {
        // Checks run in a fixed order and only the first failure is reported, so a caller without
        // permission sees NoPermission even if the target is also offline.
        if (!permitted) return AdminTeleportBlock.NoPermission;
        if (state != AdminCapabilityState.Verified) return AdminTeleportBlock.NotDiscovered;
        if (!targetOnline) return AdminTeleportBlock.TargetOffline;
        // Busy is checked last: permitted, verified, online and busy gives Busy.
        return busy ? AdminTeleportBlock.Busy : AdminTeleportBlock.None;
    }

    /// <summary>
    /// Every mode other than Bring gets the go-to label.
    /// </summary>
    public static string Label(AdminTeleportMode mode)
        => mode != AdminTeleportMode.Bring ? Loc.T("AdminPlayer_TeleportToPlayer") : Loc.T("Admin_Teleport_Bring");

    /// <summary>
    /// The default arm covers None and any unlisted block value, showing the mode's hint.
    /// </summary>
    public static string Tooltip(AdminTeleportMode mode, AdminTeleportBlock block, string playerName)
        => block switch
        {
            AdminTeleportBlock.NoPermission => AdminText.NoPermissionForAction,
            AdminTeleportBlock.NotDiscovered => Loc.T("Admin_Teleport_NotDiscovered"),
            AdminTeleportBlock.TargetOffline => Loc.F("Admin_Teleport_TargetOffline", playerName),
            AdminTeleportBlock.Busy => Loc.T("Admin_Teleport_Busy"),
            _ => mode == AdminTeleportMode.Bring
                ? Loc.F("Admin_Teleport_BringHint", playerName)
                : Loc.F("Admin_Teleport_GoToHint", playerName),
        };

    public static string Done(AdminTeleportMode mode, string playerName)
        => mode != AdminTeleportMode.Bring
            ? Loc.F("Admin_Teleport_GoToDone", playerName)
            : Loc.F("Admin_Teleport_BringDone", playerName);
}
