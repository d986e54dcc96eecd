namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Why an admin teleport button is disabled; <see cref="None"/> when it may run.</summary>
public enum AdminTeleportBlock
{
    None,
    NoPermission,
    NotDiscovered,
    TargetOffline,
    Busy,
}
