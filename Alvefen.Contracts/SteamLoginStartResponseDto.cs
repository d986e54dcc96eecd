/*
 * Holds one redirect URL string in an immutable positional record.
 */
namespace Alvefen.Contracts;

public sealed record SteamLoginStartResponseDto(
    string RedirectUrl);
