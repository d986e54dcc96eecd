namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// The eight vital gauges the HUD shows, each 0–100. <c>null</c> means the game is silent on that
/// gauge: sensors off, or the host predates the HUD tier. The single place survival numbers cross
/// into the customer layer — assemblies, renderer and script only ever see this shape.
/// </summary>
public sealed record StatusHudValues(
   double? Health, double? Hunger, double? Thirst, double? Stamina, double? Growth,
   StatusHudNutrients Nutrients,
   bool VitalsStale = false, bool NutrientsStale = false, string? VitalsSource = null)
{
   /// <summary>Every gauge silent — what <c>update/error</c> renders (dim rings, crossed numbers).</summary>
   public static readonly StatusHudValues Empty = new(null, null, null, null, null, null!,
      VitalsStale: false, NutrientsStale: false);
}

/// <summary>The three macro-nutrient gauges, each 0–100.</summary>
public sealed record StatusHudNutrients(double Carb, double Protein, double Lipid);
