namespace Alvefen.Contracts;

/// <summary>Transport and liveness state derived for one overlay player.</summary>
public static class OverlayPresenceState
{
    /// <summary>
    /// Two lowercase states are defined; any other string is not one of them.
    /// </summary>
    public const string Active = "active";

    public const string Recent = "recent";
}
