/*
 * Describes one player by SteamId64, with optional coordinates, Discord identity, last-seen time,
 * character and position records.
 */
namespace Alvefen.Contracts;

public sealed record PlayerDto(
    string SteamId64,
    string DisplayName,
    double? PositionX,
    double? PositionY,
    double? PositionZ,
    bool Online,
    string? DiscordId,
    string? DiscordUsername,
    DateTimeOffset? LastSeenAt,
    CharacterDto? Character,
    PositionDto? Position);
