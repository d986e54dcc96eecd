namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Admin teleport modes and their wire values: goto moves the admin, bring moves the player and needs
/// confirmation first.</summary>
public static class AdminTeleportModes
{
    /// <summary>
    /// These exact strings go in the request's mode field. An enum value outside GoTo and Bring
    /// gets null from WireValue rather than a guessed mode.
    /// </summary>
    public const string GoToWire = "goto";
    public const string BringWire = "bring";

    /// <summary>The value in the request body's <c>mode</c> field.</summary>
    public static string? WireValue(AdminTeleportMode mode) => mode switch
    {
        AdminTeleportMode.GoTo => GoToWire,
        AdminTeleportMode.Bring => BringWire,
        _ => null,
    };

    /// <summary>Bring ALWAYS requires confirmation; GoTo applies immediately.</summary>
    public static bool RequiresConfirmation(AdminTeleportMode mode) => mode == AdminTeleportMode.Bring;
}
