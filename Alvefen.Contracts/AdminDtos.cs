/*
 * Positional records define admin-side data shapes: player listings with optional overlay
 * presence, player positions, server status, and the request and response bodies for admin
 * actions. Being records, they compare by value.
 */
namespace Alvefen.Contracts;

public sealed record OverlayAdminPlayerDto(
    string SteamId,
    string Name,
    bool Online,
    CharacterDto Character,
    OverlayPresenceDto? Overlay = null);

/// <summary>
/// State and FetchedAt default to null, so a list can be built from Players alone.
/// </summary>
public sealed record OverlayAdminPlayersDto(
    IReadOnlyList<OverlayAdminPlayerDto> Players,
    string? State = null,
    DateTimeOffset? FetchedAt = null);

public sealed record OverlayAdminPlayerPositionDto(
    string SteamId,
    bool Online,
    PositionDto Position);

public sealed record OverlayAdminServerDto(
    bool Online,
    int? PlayerCount,
    int? MaxPlayers,
    string? MapName);

public sealed record AdminActionResponseDto(
    bool Ok,
    string? Error);

public sealed record AdjustBalanceRequestDto(
    int AmountDelta,
    string Reason);

public sealed record SendPlayerMessageRequestDto(
    string Message);

public sealed record WarnPlayerRequestDto(
    string Message);
