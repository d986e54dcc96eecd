namespace Alvefen.Overlay.Services;

/// <summary>Whether the player has an active dino: unknown until any fresh player data arrives.</summary>
public enum DinoPresence
{
    Unknown,
    Active,
    NoActiveDino,
}
