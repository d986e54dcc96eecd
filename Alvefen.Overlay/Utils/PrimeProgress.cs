/*
 * Rounds completed and total away from zero into a "done / whole" label. A total that is zero,
 * negative or NaN becomes 10, a NaN completed becomes 0, and completed is clamped to the total
 * first, so 3.5 of 10 gives "4 / 10".
 */
using System;

namespace Alvefen.Overlay.Utils;

/// <summary>Formats the PRIME progress label without depending on the WPF shell.</summary>
public static class PrimeProgress
{
    public readonly record struct Result(int Completed, int Total, string Text);

    public static Result Format(double completed, double total)
    {
        if (total <= 0 || double.IsNaN(total))
        {
            total = 10;
        }
        if (double.IsNaN(completed))
        {
            completed = 0;
        }

        var done = (int)Math.Round(Math.Clamp(completed, 0, total), MidpointRounding.AwayFromZero);
        var whole = (int)Math.Round(total, MidpointRounding.AwayFromZero);
        return new(done, whole, $"{done} / {whole}");
    }
}
