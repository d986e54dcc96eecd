/*
 * Holds the string constants that name licensable features, a list of feature keys read from
 * FeatureCatalog, and an extension that turns each LicenseFailureReason into its snake_case wire
 * code.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Alvefen feature keys (lowercase).
/// </summary>
public static class AlvefenFeatureKey
{
    public const string Dashboard = "dashboard";
    public const string Garage = "garage";
    public const string Skin = "skin";
    public const string Map = "map";
    public const string Voice = "voice";
    public const string Support = "support";
    public const string Discord = "discord";
    /// <summary>
    /// Keys come in plain, dot-separated and underscore forms, and each constant is the exact
    /// string to compare against.
    /// </summary>
    public const string DiscordEmbeds = "discord.embeds";
    public const string DiscordShop = "discord.shop";
    public const string Extras = "extras";
    public const string ExtrasGrowth = "extras.growth";
    public const string ExtrasCarcass = "extras.carcass";
    /// <summary>Premium dino growth shop.</summary>
    public const string DinoShop = "dino_shop";
    /// <summary>Quests.</summary>
    public const string Quests = "quests";
    /// <summary>Dino co-op groups.</summary>
    public const string Groups = "groups";
    /// <summary>Premium branding level: basic.</summary>
    public const string BrandingBasic = "branding.basic";
    /// <summary>Premium branding level: logo.</summary>
    public const string BrandingLogo = "branding.logo";
    /// <summary>Premium branding level: full.</summary>
    public const string BrandingFull = "branding.full";
    /// <summary>Premium branding level: white label.</summary>
    public const string BrandingWhiteLabel = "branding.white_label";

    /// <summary>
    /// Built on every read from FeatureCatalog.Features, not from the constants above, so the list
    /// holds whatever keys the catalog holds; each access runs the query again and returns a new
    /// list.
    /// </summary>
    public static IReadOnlyList<string> All =>
        FeatureCatalog.Features.Select(f => f.Key).ToList();
}

/// <summary>Maps LicenseFailureReason to its snake_case wire code.</summary>
public static class LicenseFailureReasonExtensions
{
    /// <summary>
    /// Any value not named in the switch, such as a cast integer, maps to "unknown" rather than
    /// throwing; for example, LicenseServerLimitExceeded gives "license_server_limit_exceeded".
    /// </summary>
    public static string ToWireCode(this LicenseFailureReason reason) => reason switch
    {
        LicenseFailureReason.LicenseMissing => "license_missing",
        LicenseFailureReason.LicenseNotStarted => "license_not_started",
        LicenseFailureReason.LicenseSuspended => "license_suspended",
        LicenseFailureReason.LicenseExpired => "license_expired",
        LicenseFailureReason.LicenseCancelled => "license_cancelled",
        LicenseFailureReason.LicensePending => "license_pending",
        LicenseFailureReason.LicenseServerLimitExceeded => "license_server_limit_exceeded",
        LicenseFailureReason.FeatureNotLicensed => "feature_not_licensed",
        LicenseFailureReason.FeatureNotEntitled => "feature_not_entitled",
        LicenseFailureReason.ProviderFeatureUnavailable => "provider_feature_unavailable",
        LicenseFailureReason.ProviderForbidden => "provider_forbidden",
        _ => "unknown",
    };
}
