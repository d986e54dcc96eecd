using System.Text.Json;

namespace Alvefen.Contracts;

/// <summary>Managed service ids in the closed global-runtime set.</summary>
public enum ManagedServiceId
{
    /// <summary>
    /// Numbers are explicit; never renumber an existing service id.
    /// </summary>
    PlatformApi = 0,

    OwnerAdmin = 1,

    DiscordBot = 2,

    CustomerPanel = 3,

    Website = 4,

    Caddy = 5,

    PlayerPanel = 6,

    AlvefenHq = 7,
}
