namespace Alvefen.Contracts;

/// <summary>Coarse lifecycle state of a product license for one tenant.</summary>
public enum LicenseStatus
{
    Pending = 0,

    Trial = 1,

    Active = 2,

    Suspended = 3,

    Expired = 4,

    Cancelled = 5,
}

/// <summary>Stable canonical limit keys. New policies should add constants here rather than raw strings.</summary>
public static class LimitKey
{
    /// <summary>
    /// Keys use the dotted "&lt;area&gt;.max" form, for example "servers.max".
    /// </summary>
    public const string Servers = "servers.max";

    public const string DiscordEmbeds = "discord.embeds.max";
}

/// <summary>Canonical machine-readable reason for a fail-closed product access decision.</summary>
public enum LicenseFailureReason
{
    /// <summary>
    /// Numbering does not follow LicenseStatus: Pending is 0 there but LicensePending is 5 here, so
    /// never cast one enum to the other.
    /// </summary>
    LicenseMissing = 0,

    LicenseNotStarted = 1,

    LicenseSuspended = 2,

    LicenseExpired = 3,

    LicenseCancelled = 4,

    LicensePending = 5,

    LicenseServerLimitExceeded = 6,

    FeatureNotLicensed = 7,

    FeatureNotEntitled = 8,

    ProviderFeatureUnavailable = 9,

    ProviderForbidden = 10,
}
