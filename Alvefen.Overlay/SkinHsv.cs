/*
 * Converts between hue/saturation/brightness and RGB colors, with hue in degrees and saturation
 * and brightness from 0 to 1.
 */
using System.Windows.Media;

namespace Alvefen.Overlay;

/// <summary>HSB↔color conversions (hue 0–360° from red).</summary>
internal static class SkinHsv
{
    public static Color ToColor(double h, double s, double v)
    {
        // Wraps any hue into 0 to 360, so -30 becomes 330 and 720 becomes 0.
        h = (h % 360d + 360d) % 360d;
        s = Math.Clamp(s, 0d, 1d);
        v = Math.Clamp(v, 0d, 1d);
        var c = v * s;
        // Example: h=90, s=1, v=1 gives c=1, x=0.5, m=0, so RGB (128, 255, 0).
        var x = c * (1d - Math.Abs(h / 60d % 2d - 1d));
        var m = v - c;
        var (r, g, b) = h switch
        {
            < 60d => (c, x, 0d),
            < 120d => (x, c, 0d),
            < 180d => (0d, c, x),
            < 240d => (0d, x, c),
            < 300d => (x, 0d, c),
            _ => (c, 0d, x),
        };
        return Color.FromRgb((byte)Math.Round((r + m) * 255d), (byte)Math.Round((g + m) * 255d), (byte)Math.Round((b + m) * 255d));
    }

    public static (double H, double S, double V) FromRgb(int r, int g, int b)
    {
        var rf = r / 255d;
        var gf = g / 255d;
        var bf = b / 255d;
        var max = Math.Max(rf, Math.Max(gf, bf));
        var min = Math.Min(rf, Math.Min(gf, bf));
        var delta = max - min;
        var hue = delta <= 0d ? 0d : max == rf ? 60d * (((gf - bf) / delta) % 6d) : max == gf ? 60d * (((bf - rf) / delta) + 2d) : 60d * (((rf - gf) / delta) + 4d);
        // Pure black gets saturation 0 instead of dividing by zero; a negative red-sector hue is
        // moved into range.
        return (hue < 0d ? hue + 360d : hue, max <= 0d ? 0d : delta / max, max);
    }
}
