using System;
using System.Globalization;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

// Garage dino editor: the boxes show the stored values in their display scale (growth as
// percent), and a save sends only the fields the admin actually changed (sparse edit).
public partial class AdminPanelWindow
{
    /// <summary>The stored value in its display scale, one decimal, empty when the game did not report it.</summary>
    internal static string ScaledValueText(double? value, double scale) =>
        value is { } v ? (v * scale).ToString("0.#", Loc.Culture) : "";

    /// <summary>An empty box is "no change"; otherwise the box must hold a number
    /// (a trailing percent sign, as <see cref="PercentText"/> writes it, is allowed).</summary>
    internal static bool TryParseOptionalNumber(string? text, out double? value)
    {
        value = null;
        var s = (text ?? "").Trim().TrimEnd('%').Trim();
        if (s.Length == 0)
            return true;
        if (!TryParseLocaleTolerantDouble(s, out var parsed) || !double.IsFinite(parsed))
            return false;
        value = parsed;
        return true;
    }

    /// <summary>The entered value when it differs from the stored one as the box showed it, else null.</summary>
    internal static double? ChangedScaledValue(double? entered, double? current, double scale)
    {
        if (entered is not { } e)
            return null;
        if (current is { } c && Math.Round(c * scale, 1) == Math.Round(e, 1))
            return null;
        return e;
    }
}
