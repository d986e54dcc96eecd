/*
 * Immutable record holding two flags, one for Steam and one for Discord.
 */
namespace Alvefen.Contracts;

public sealed record AuthProvidersDto(
    bool Steam,
    bool Discord);
