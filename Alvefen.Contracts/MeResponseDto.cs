/*
 * Holds a user's identity, Steam ID and Discord link state.
 */
namespace Alvefen.Contracts;

public sealed record MeResponseDto(
    Guid UserId,
    string SteamId64,
    string DisplayName,
    bool DiscordLinked,
    string? DiscordDisplayName = null);
