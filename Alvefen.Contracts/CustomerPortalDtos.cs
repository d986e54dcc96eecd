/*
 * Defines immutable records for the customer portal: one carries the caller's permission flags,
 * role and optional entitlements, and one names the tenant to switch to.
 */
using System;

namespace Alvefen.Contracts
{
    /// <summary>
    /// Only the first nine values are required; each flag after MyRole defaults to false and
    /// Entitlements to null, so a caller that omits them leaves those flags off.
    /// </summary>
    public sealed record CustomerPermissionsDto(
        bool SelfServiceEnabled,
        bool CanEditBranding,
        bool CanEditServerBranding,
        bool CanManageMembers,
        bool CanViewLicense,
        bool CanViewServers,
        bool CanViewProviderStatus,
        bool CanRenameServers,
        CustomerRole? MyRole,
        bool CanUseBrandingBasic = false,
        bool CanUseBrandingLogo = false,
        bool CanUseBrandingFull = false,
        bool CanUseWhiteLabel = false,
        bool CanViewDiscord = false,
        bool CanManageDiscord = false,
        bool CanViewOverlayUsage = false,
        bool CanManageFeatures = false,
        bool CanManageServers = false,
        CustomerEntitlementsDto? Entitlements = null);

    /// <summary>Customer switches the active tenant.</summary>
    public sealed record SelectCustomerTenantRequestDto(Guid TenantId);
}
