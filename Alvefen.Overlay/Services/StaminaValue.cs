/*
 * Stamina amounts whose Percent is derived through VitalPercent.
 */
namespace Alvefen.Overlay.Services;

public sealed record StaminaValue(double Current, double? Max)
{
    public double? Percent => VitalPercent.Clamp(VitalPercent.OfRatio(Current, Max, "stamina"));
}
