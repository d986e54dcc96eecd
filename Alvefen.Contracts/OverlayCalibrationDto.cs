/*
 * Holds up to two calibration points, A and B, and either one may be null.
 */
namespace Alvefen.Contracts;

public sealed record OverlayCalibrationDto(
    OverlayCalPointDto? A,
    OverlayCalPointDto? B);
