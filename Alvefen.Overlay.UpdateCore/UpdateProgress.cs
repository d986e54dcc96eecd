namespace Alvefen.Overlay.UpdateCore;

/// <summary>Download progress: bytes received of the manifest's size.</summary>
public readonly record struct UpdateProgress(long Received, long Total)
{
    public double Percentage => Total > 0 ? Math.Min(100, Received * 100.0 / Total) : 0;
}
