namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Admin teleport direction: GoTo moves the admin to the player, Bring moves the player to the admin.</summary>
public enum AdminTeleportMode
{
    GoTo,
    Bring,
}
