/*
 * Carries one boolean connection flag in an immutable record compared by value.
 */
namespace Alvefen.Contracts;

public sealed record AldaDexOverlayStatusDto(bool Connected);
