/*
 * Defines a mini map marker whose equality compares the optional outline point by point rather
 * than by list reference.
 */
namespace Alvefen.Overlay;

/// <summary>One marker on the mini map.</summary>
public sealed record MiniMapPoi(double PercentX, double PercentY, string? Color, string? Name, IReadOnlyList<(double X, double Y)>? Outline = null, bool Closed = false)
{
    public bool Equals(MiniMapPoi? other)
    {
        return other is not null && PercentX == other.PercentX && PercentY == other.PercentY && Color == other.Color && Name == other.Name && Closed == other.Closed
            && (ReferenceEquals(Outline, other.Outline) || (Outline != null && other.Outline != null && Outline.SequenceEqual(other.Outline)));
    }

    public override int GetHashCode()
    {
        // Only the outline's count is hashed, -1 when absent, so equal markers always hash alike.
        return HashCode.Combine(PercentX, PercentY, Color, Name, Closed, Outline?.Count ?? -1);
    }
}
