namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>An editable player vital.</summary>
public enum VitalField
{
    Health,
    Hunger,
    Thirst,
}

/// <summary>Why a vital value breaks the rules: health at or below 0, hunger/thirst below 0, or above the maximum.</summary>
public enum VitalProblem
{
    AtOrBelowZero,
    Negative,
    AboveMax,
}
