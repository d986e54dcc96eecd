/*
 * Holds the rules for a restricted admin mode: which gate outcomes switch to it, an access value
 * with no rights, and which areas and tabs stay reachable. Callers check FallbackApplies first,
 * then pass EmptyAccess along and gate the UI with AreaAllowed and TabAllowed.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminOwnerMode
{
    public static readonly IReadOnlyList<string> ServerGroups = ["Overview", "Rules", "Voice", "Communication"];

    public static bool FallbackApplies(AdminGateOutcome outcome)
        => outcome is AdminGateOutcome.NotMember or
               AdminGateOutcome.NoCapability or
               AdminGateOutcome.Unavailable or
               AdminGateOutcome.LoginRequired or
               AdminGateOutcome.NoAldaDexServer;

    /// <summary>
    /// A null id becomes an empty string so the access always has a server id.
    /// </summary>
    public static AldaDexServerAccess EmptyAccess(string? aldaDexServerId)
        => AldaDexServerAccess.Create(
            aldaDexServerId ?? "",
            isOwner: false,
            canManageAdmins: false,
            features: [],
            permissions: [],
            platformOwner: false);

    public static bool AreaAllowed(AdminArea area) => area is
        AdminArea.Management or AdminArea.Harbor or AdminArea.World or AdminArea.Access;

    /// <summary>
    /// Matches tab names exactly and case-sensitively.
    /// </summary>
    public static bool TabAllowed(string tab) => tab is
        "Players" or "Support" or "Map" or "Garage" or "Wallet" or "Server" or "Team";
}
