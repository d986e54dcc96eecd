/*
 * Describes what a 3D viewer should show, with derived helpers for dino presence and a display
 * gender label.
 */
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Dino3D;

public sealed record Dino3DViewState(
    string? Species,
    string? Gender,
    SkinPalette Palette,
    Dino3DViewSource Source,
    bool IsEditable,
    int? Pattern = null)
{
    public bool HasDino => !string.IsNullOrWhiteSpace(Species);

    /// <summary>
    /// Gives null for a null or empty gender and localized labels for male or female in any letter
    /// case; any other value is returned unchanged.
    /// </summary>
    public string? GenderLabel =>
        string.IsNullOrEmpty(Gender) ? null :
        Gender.Equals("male", StringComparison.OrdinalIgnoreCase) ? Loc.T("Gender_Male") :
        Gender.Equals("female", StringComparison.OrdinalIgnoreCase) ? Loc.T("Gender_Female") :
        Gender;

    public static Dino3DViewState Empty(Dino3DViewSource source) => new(
        null,
        null,
        SkinPalette.Default,
        source,
        false);
}
