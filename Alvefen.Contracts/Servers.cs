namespace Alvefen.Contracts;

/// <summary>Why a server is or is not available.</summary>
public enum ServerAvailabilityState
{
    Available = 0,

    Inactive = 1,

    TenantArchived = 2,

    LicenseSuspended = 3,

    LicenseExpired = 4,

    LicenseGrace = 5,

    MembershipInactive = 6,

    ProviderUnavailable = 7,

    /// <summary>
    /// Unknown is 8, not 0, so a default ServerAvailabilityState reads as Available.
    /// </summary>
    Unknown = 8,
}

/// <summary>Role of a member on one server.</summary>
public enum ServerRole
{
    Player = 0,

    Moderator = 1,

    Admin = 2,

    Owner = 3,
}

/// <summary>Per-species availability setting.</summary>
public enum SpeciesAvailability
{
    Inherit = 0,

    Enabled = 1,

    Disabled = 2,
}
