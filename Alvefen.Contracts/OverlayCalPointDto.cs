/*
 * Pairs a U,V position with a world X,Y position, all four stored as immutable doubles.
 */
namespace Alvefen.Contracts;

public sealed record OverlayCalPointDto(
    double U,
    double V,
    double WorldX,
    double WorldY);
