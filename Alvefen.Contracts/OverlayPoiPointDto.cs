/*
 * Immutable pair of double X and Y values, held in the Points list of OverlayPoiDto.
 */
namespace Alvefen.Contracts;

public sealed record OverlayPoiPointDto(
    double X,
    double Y);
