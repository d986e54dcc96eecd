using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Holds the customer's self-service permission flags as a positional record. Every parameter after
/// CanRenameServers is optional, so a caller that passes only the first eight flags leaves those
/// later capabilities false and Entitlements null.
/// </summary>
public sealed record CustomerSelfServiceSettingsDto(
    bool SelfServiceEnabled,
    bool CanEditBranding,
    bool CanEditServerBranding,
    bool CanManageMembers,
    bool CanViewLicense,
    bool CanViewServers,
    bool CanViewProviderStatus,
    bool CanRenameServers,
    bool CanViewDiscord = false,
    bool CanManageDiscord = false,
    bool CanViewOverlayUsage = false,
    bool CanManageFeatures = false,
    bool CanManageServers = false,
    CustomerEntitlementsDto? Entitlements = null);

/// <summary>
/// Holds the customer dashboard snapshot. The optional counts are nullable ints, so null can be
/// told apart from a real zero. The optional lists default to null rather than empty, so consumers
/// must check for null before enumerating them.
/// </summary>
public sealed record CustomerDashboardDto(
    string TenantDisplayName,
    bool IsArchived,
    int ServerCount,
    int ActiveServerCount,
    CustomerLicenseSummaryDto License,
    OwnerBrandingDto? Branding,
    CustomerPermissionsDto Permissions,
    int? LinkedDiscordGuilds = null,
    int? OverlayUsersNow = null,
    IReadOnlyList<CustomerProviderHealthDto>? ProviderHealth = null,
    IReadOnlyList<CustomerActivityDto>? RecentActivity = null,
    IReadOnlyList<CustomerServerStatusDto>? Servers = null,
    string? LicensePlan = null,
    bool ShopOrdersOnly = false);
