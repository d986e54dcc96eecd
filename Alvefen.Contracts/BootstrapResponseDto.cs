/*
 * Bundles user, tenant, server, branding, feature, entitlement, permission and license state into
 * one immutable response.
 */
namespace Alvefen.Contracts;

/// <summary>
/// EntitlementRevision is optional and is null when omitted.
/// </summary>
public sealed record BootstrapResponseDto(
    BootstrapUserDto User,
    BootstrapTenantDto Tenant,
    BootstrapServerDto Server,
    BootstrapBrandingDto Branding,
    FeaturesDto Features,
    EntitlementsDto Entitlements,
    PermissionSetDto Permissions,
    EffectiveLicenseStateDto LicenseState,
    IReadOnlyList<EffectiveFeatureStateDto> EffectiveFeatures,
    string? EntitlementRevision = null);
