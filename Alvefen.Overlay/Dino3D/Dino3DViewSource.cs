namespace Alvefen.Overlay.Dino3D;

/// <summary>Which view a 3D dino preview belongs to.</summary>
public enum Dino3DViewSource
{
    Dashboard,
    Storage,
    ShopPreview,
}
