namespace Alvefen.Contracts;

/// <summary>Reachability state of a game server provider.</summary>
public enum ProviderHealthStatus
{
    Unknown = 0,

    Online = 1,

    Degraded = 2,

    Offline = 3,

    Unauthorized = 4,

    Forbidden = 5,
}

/// <summary>Supported game server providers.</summary>
public enum ProviderKind
{
    /// <summary>
    /// AldaDex is the only kind and has value 0, so a default ProviderKind is AldaDex.
    /// </summary>
    AldaDex = 0,
}
