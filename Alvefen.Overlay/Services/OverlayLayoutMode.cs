namespace Alvefen.Overlay.Services;

/// <summary>The overlay's two layouts; see <see cref="OverlayLayout"/>.</summary>
public enum OverlayLayoutMode
{
    Compact,
    Expanded,
}
