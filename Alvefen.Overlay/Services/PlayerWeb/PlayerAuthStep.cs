namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>One sign-in page that the auth window walks through, in this order.</summary>
public enum PlayerAuthStep
{
    Alvefen,
    Website,
    Overlay,
}
