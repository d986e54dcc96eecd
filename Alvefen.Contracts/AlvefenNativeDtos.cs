/*
 * Immutable records carrying a three-coordinate position and a yaw-only rotation.
 */
namespace Alvefen.Contracts;

public sealed record AlvefenNativePositionDto(double X, double Y, double Z);

public sealed record AlvefenNativeRotationDto(double Yaw);
