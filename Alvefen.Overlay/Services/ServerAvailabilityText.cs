/*
 * Turns a server's availability state into localized launcher text: a short badge and a longer
 * reason line. Badge and FallbackReason are parallel switches over the same states with separate
 * key sets. ReasonOrFallback prefers the server's own reason text and only hands off to
 * FallbackReason when that text is blank.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Launcher copy for the server availability contract. Remote reason text still wins when present;
/// empty fallbacks are localized rather than leaking server enum names.
/// </summary>
public static class ServerAvailabilityText
{
    /// <summary>
    /// Any state not listed here, such as an unmapped numeric enum value, falls to the Unknown
    /// badge key.
    /// </summary>
    public static string Badge(ServerAvailabilityState state) => state switch
    {
        ServerAvailabilityState.Available => Loc.T("Ov_ServerState_Badge_Available"),
        ServerAvailabilityState.Inactive => Loc.T("Ov_ServerState_Badge_Inactive"),
        ServerAvailabilityState.TenantArchived => Loc.T("Ov_ServerState_Badge_Archived"),
        ServerAvailabilityState.LicenseSuspended => Loc.T("Ov_ServerState_Badge_LicenseSuspended"),
        ServerAvailabilityState.LicenseExpired => Loc.T("Ov_ServerState_Badge_LicenseExpired"),
        ServerAvailabilityState.LicenseGrace => Loc.T("Ov_ServerState_Badge_LicenseGrace"),
        ServerAvailabilityState.MembershipInactive => Loc.T("Ov_ServerState_Badge_MembershipInactive"),
        ServerAvailabilityState.ProviderUnavailable => Loc.T("Ov_ServerState_Badge_ProviderUnavailable"),
        _ => Loc.T("Ov_ServerState_Badge_Unknown"),
    };

    public static string ReasonOrFallback(ServerSummaryDto server)
    {
        // Whitespace-only reasons count as missing, so a reason of "  " with state LicenseExpired
        // yields the localized Ov_ServerState_LicenseExpired text; a non-blank reason is returned
        // as sent, without trimming.
        return string.IsNullOrWhiteSpace(server.AvailabilityReason)
            ? FallbackReason(server.AvailabilityState)
            : server.AvailabilityReason!;
    }

    /// <summary>
    /// Keep these cases in step with Badge so each state with a badge also has a reason line;
    /// unlisted states map to the Unknown key.
    /// </summary>
    public static string FallbackReason(ServerAvailabilityState state) => state switch
    {
        ServerAvailabilityState.Available => Loc.T("Ov_ServerState_Available"),
        ServerAvailabilityState.Inactive => Loc.T("Ov_ServerState_Inactive"),
        ServerAvailabilityState.TenantArchived => Loc.T("Ov_ServerState_Archived"),
        ServerAvailabilityState.LicenseSuspended => Loc.T("Ov_ServerState_LicenseSuspended"),
        ServerAvailabilityState.LicenseExpired => Loc.T("Ov_ServerState_LicenseExpired"),
        ServerAvailabilityState.LicenseGrace => Loc.T("Ov_ServerState_LicenseGrace"),
        ServerAvailabilityState.MembershipInactive => Loc.T("Ov_ServerState_MembershipInactive"),
        ServerAvailabilityState.ProviderUnavailable => Loc.T("Ov_ServerState_ProviderUnavailable"),
        _ => Loc.T("Ov_ServerState_Unknown"),
    };
}
