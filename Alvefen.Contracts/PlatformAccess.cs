namespace Alvefen.Contracts;

/// <summary>Global platform roles, independent from tenant membership roles.</summary>
public static class PlatformRoles
{
    public const string PlatformOwner = "PlatformOwner";

    public const string PlatformAdmin = "PlatformAdmin";
}

/// <summary>How a membership came into being.</summary>
public static class MembershipSource
{
    public const string Manual = "Manual";

    public const string AutoDiscovery = "AutoDiscovery";
}

/// <summary>Request header that identifies the calling client.</summary>
public static class AlvefenClientHeaders
{
    /// <summary>
    /// Header name. PlayerPanel is a value sent in this header, not a header of its own.
    /// </summary>
    public const string Client = "X-Alvefen-Client";

    public const string PlayerPanel = "player-panel";
}
