namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>The in-game admin state of one staff row.</summary>
public enum IngameAdminRowStatus
{
    Unknown,
    Active,
    Inactive,
    ViaPerms,
    Updating,
    Error,
}
