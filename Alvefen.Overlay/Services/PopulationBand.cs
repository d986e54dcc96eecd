namespace Alvefen.Overlay.Services;

/// <summary>Occupancy band of one species on the population board.</summary>
public enum PopulationBand
{
    Unknown,
    Open,
    AlmostFull,
    Full,
    Locked,
    Unlimited,
}
