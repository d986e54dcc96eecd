/*
 * One player's admin map entry: identity, online state, species, optional growth, position and
 * overlay presence.
 */
namespace Alvefen.Contracts;

public sealed record OverlayAdminMapPlayerDto(
    string SteamId,
    string Name,
    bool Online,
    string Species,
    double? Growth,
    PositionDto Position,
    OverlayPresenceDto? Overlay = null);
