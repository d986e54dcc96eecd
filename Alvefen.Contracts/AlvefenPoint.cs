namespace Alvefen.Contracts;

/// <summary>A position in the game world.</summary>
public sealed record AlvefenPoint(double X, double Y, double Z);
