namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Whether the member may use the admin mode on the current server.</summary>
public sealed record AdminGateDecision(AdminGateOutcome Outcome, AldaDexServerAccess? Access)
{
    /// <summary>Whether the admin window + its tabs/controls may be shown (per the access map).</summary>
    public bool IsAllowed => Outcome == AdminGateOutcome.Allowed && Access is not null;

    /// <summary>
    /// Whether the admin window may <i>open</i> — access-driven, or the independent
    /// <see cref="AdminGateOutcome.PlatformOwner"/> mode. The window shell is then shown;
    /// tab visibility stays on the mapped <see cref="IsAllowed"/> rule in both modes.
    /// </summary>
    public bool OpensWindow => IsAllowed || Outcome == AdminGateOutcome.PlatformOwner;

    /// <summary>The portal's denial message for this outcome; empty when allowed.</summary>
    public string Message => Outcome switch
    {
        AdminGateOutcome.NotMember => Loc.T("Admin_Gate_NotMember"),
        AdminGateOutcome.NoCapability => Loc.T("Admin_Gate_NoCapability"),
        AdminGateOutcome.LoginRequired => Loc.T("Admin_Gate_LoginRequired"),
        AdminGateOutcome.NoAldaDexServer => Loc.T("Admin_Gate_NoAldaDexServer"),
        AdminGateOutcome.Unavailable => Loc.T("Admin_Gate_Unavailable"),
        AdminGateOutcome.PlatformOwner => Loc.T("Admin_Gate_PlatformOwnerMode"),
        _ => "",
    };

    /// <summary>
    /// Applies the platform-owner mode's fallback over the AldaDex decision. Only the
    /// outcomes the owner mode accepts ever convert — any other verdict passes through
    /// untouched, no matter the flag.
    /// </summary>
    public static AdminGateDecision WithPlatformOwnerFallback(AdminGateDecision aldaDex,
        bool platformOwnerMode)
        => !aldaDex.IsAllowed && platformOwnerMode
           && AdminOwnerMode.FallbackApplies(aldaDex.Outcome)
            ? new AdminGateDecision(AdminGateOutcome.PlatformOwner, Access: null)
            : aldaDex;

    /// <summary>Maps an overlay federation state to a gate decision.</summary>
    public static AdminGateDecision From(string? aldaDexServerId,
        AldaDexAccessState state,
        AldaDexServerAccess? access)
    {
        // A blank or whitespace server id returns NoAldaDexServer before the state is read, so
        // even a Granted state grants nothing without a server.
        if (string.IsNullOrWhiteSpace(aldaDexServerId))
            return new AdminGateDecision(AdminGateOutcome.NoAldaDexServer, Access: null);

        // Granted counts only when the access record's ServerId matches this server exactly
        // (ordinal, case-sensitive) and the map allows at least one AdminArea. A Granted state
        // with null or mismatched access drops to the default arm and becomes Unavailable, not
        // NoCapability. Every non-Allowed decision carries null Access, so only the Allowed arm
        // yields IsAllowed.
        return state switch
        {
            AldaDexAccessState.Granted when access is not null
                && string.Equals(access.ServerId, aldaDexServerId, StringComparison.Ordinal) =>
                Enum.GetValues<AdminArea>().Any(area => AdminAccessMap.Allows(access, area))
                    ? new AdminGateDecision(AdminGateOutcome.Allowed, access)
                    : new AdminGateDecision(AdminGateOutcome.NoCapability, Access: null),
            AldaDexAccessState.NotMember =>
                new AdminGateDecision(AdminGateOutcome.NotMember, Access: null),
            AldaDexAccessState.SessionMissing =>
                new AdminGateDecision(AdminGateOutcome.LoginRequired, Access: null),
            _ => new AdminGateDecision(AdminGateOutcome.Unavailable, Access: null),
        };
    }
}
