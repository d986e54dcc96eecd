/*
 * Immutable category made of three required strings: Id, Name and Color.
 */
namespace Alvefen.Contracts;

public sealed record OverlayCategoryDto(
    string Id,
    string Name,
    string Color);
