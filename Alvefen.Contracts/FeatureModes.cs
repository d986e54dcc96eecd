namespace Alvefen.Contracts;

/// <summary>Section of the feature catalog a feature belongs to.</summary>
public enum FeatureCategory
{
    Overlay = 0,

    Discord = 1,

    Branding = 2,
}

/// <summary>How a feature is in effect for one server; None means off.</summary>
public enum EffectiveFeatureMode
{
    None = 0,

    Live = 1,
}

/// <summary>A per-install override of a feature: follow the plan, or force it on or off.</summary>
public enum FeatureOverrideMode
{
    Inherit = 0,

    ForcedOn = 1,

    ForcedOff = 2,
}
