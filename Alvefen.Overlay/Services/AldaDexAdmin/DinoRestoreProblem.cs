namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Why a dino restore plan could not be built; <see cref="None"/> when it could.</summary>
public enum DinoRestoreProblem
{
    None,
    GenderRequired,
    ElderRequired,
    SpeciesNotInCatalog,
    GroupOverflow,
    MutationNotInCatalog,
}
