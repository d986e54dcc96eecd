/*
 * Immutable request payload pairing a SteamId64 string with a display name.
 */
namespace Alvefen.Contracts;

public sealed record IngameAdminManualAddRequestDto(
    string SteamId64,
    string DisplayName
);
