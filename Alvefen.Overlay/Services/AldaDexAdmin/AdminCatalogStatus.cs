namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>State of the admin catalogues (<see cref="AdminCatalogCache"/>).</summary>
public enum AdminCatalogStatus
{
    Unknown,
    Loading,
    Ready,
    Failed,
}
