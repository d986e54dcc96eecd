/*
 * Event data carrying a vertical wheel delta and its delta mode.
 */
namespace Alvefen.Overlay.Dino3D;

public sealed class Dino3DWheelEventArgs : EventArgs
{
    public Dino3DWheelEventArgs(double deltaY, int deltaMode)
    {
        DeltaY = deltaY;
        DeltaMode = deltaMode;
    }

    public double DeltaY { get; }
    public int DeltaMode { get; }
}
