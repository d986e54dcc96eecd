/*
 * Holds the bootstrap payload for the signed-in server and exposes the most recently constructed
 * instance through a static Current. Load copies each bootstrap section into privately set
 * properties and pushes licence and feature data into the feature registry. Clear undoes both, so
 * a context must be constructed and then loaded before its sections are read.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services.Features;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Loaded server context. Holds bootstrap data and offers typed feature access.
/// </summary>
public class ServerContext
{
    /// <summary>
    /// Null until the first instance is constructed; each later construction replaces it.
    /// </summary>
    public static ServerContext Current { get; private set; } = null!;

    public ServerContext()
    {
        // Registering here means the last-built context wins, even one that was never loaded.
        Current = this;
    }

    public BootstrapUserDto? User { get; private set; }
    public BootstrapTenantDto? Tenant { get; private set; }
    public BootstrapServerDto? Server { get; private set; }
    public BootstrapBrandingDto? Branding { get; private set; }
    public FeaturesDto? Features { get; private set; }
    public EntitlementsDto? Entitlements { get; private set; }
    public PermissionSetDto? Permissions { get; private set; }
    public EffectiveLicenseStateDto? LicenseState { get; private set; }
    public IReadOnlyList<EffectiveFeatureStateDto>? EffectiveFeatures { get; private set; }
    /// <summary>
    /// Only User and Server decide this; the other sections may still be null after Load.
    /// </summary>
    public bool IsLoaded => User is not null && Server is not null;

    public void Load(BootstrapResponseDto bootstrap)
    {
        User = bootstrap.User;
        Tenant = bootstrap.Tenant;
        Server = bootstrap.Server;
        Branding = bootstrap.Branding;
        Features = bootstrap.Features;
        Entitlements = bootstrap.Entitlements;
        Permissions = bootstrap.Permissions;
        LicenseState = bootstrap.LicenseState;
        EffectiveFeatures = bootstrap.EffectiveFeatures;
        // The registry is refreshed after the properties are set, stamped with the current UTC
        // time, so both describe the same bootstrap.
        OverlayFeatureRegistry.Current.Apply(
            bootstrap.LicenseState,
            bootstrap.EffectiveFeatures,
            bootstrap.EntitlementRevision,
            DateTimeOffset.UtcNow);
    }

    public void Clear()
    {
        User = null;
        Tenant = null;
        Server = null;
        Branding = null;
        Features = null;
        Entitlements = null;
        Permissions = null;
        LicenseState = null;
        EffectiveFeatures = null;
        // Clearing the registry as well keeps feature gates from outliving the cleared context.
        OverlayFeatureRegistry.Current.Clear();
    }
}
