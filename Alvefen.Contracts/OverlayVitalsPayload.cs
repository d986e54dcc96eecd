/*
 * Names the overlay client's headers and checks one feature in the Features header.
 */
namespace Alvefen.Contracts;

public static class OverlayClientHeaders
{
    public const string Version = "X-Alvefen-Overlay-Version";
    public const string Instance = "X-Alvefen-Overlay-Instance";
    public const string Features = "X-Alvefen-Overlay-Features";
    /// <summary>
    /// This is a feature token to look for inside the Features value, not a header name.
    /// </summary>
    public const string NutritionOnlyVitals = "nutrition-v2";

    /// <summary>
    /// Null or empty gives false; otherwise "a, Nutrition-V2" matches "nutrition-v2".
    /// </summary>
    public static bool Has(string? featuresHeader, string feature) =>
        !string.IsNullOrEmpty(featuresHeader) &&
        featuresHeader.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(feature, StringComparer.OrdinalIgnoreCase);
}
