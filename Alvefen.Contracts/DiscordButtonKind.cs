namespace Alvefen.Contracts;

/// <summary>A bot button either runs a bot action (styled, no URL) or opens a link (https URL).</summary>
public enum DiscordButtonKind
{
    Action = 0,

    Link = 1,
}
