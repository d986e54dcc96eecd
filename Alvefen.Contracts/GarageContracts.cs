namespace Alvefen.Contracts;

/// <summary>Result of a Garage policy check that maps cleanly to the game mod's object outcome states.</summary>
public sealed record GarageActionDecision(
    bool Allowed,
    string? Code,
    string? Message,
    double? Actual = null,
    double? Required = null)
{
    /// <summary>Allowed decision with no payload.</summary>
    public static readonly GarageActionDecision Ok = new(true, null, null);
}
