using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Reads vitals as 0..1 FRACTIONS. No scale is guessed from the number; a value that isn't
/// a number, or lies outside the range, is LOST rather than substituted.
/// </summary>
public static class GarageVitals
{
    /// <summary>
    /// How far outside 0..1 a reading may lie and still be accepted (then clamped).
    /// 0.005 is half a percentage point.
    /// </summary>
    public const double Tolerance = 0.005;

    /// <summary>
    /// The first of the named fields found in a row, as a 0..1 fraction.
    /// </summary>
    public static double? Fraction(JsonNode? item, params string[] paths) => Fraction(JsonFx.FirstNode(item, paths));

    /// <summary>
    /// A single node read as a fraction, e.g. 1.004 becomes 1, while 1.006 and 50 give null because
    /// 50 is never read as a percentage.
    /// </summary>
    public static double? Fraction(JsonNode? node)
    {
        // Only JSON numbers count, so a numeric string such as "0.5" is lost.
        if (node is not JsonValue value
            || value.GetValueKind() != JsonValueKind.Number
            || !value.TryGetValue<double>(out var raw))
            return null;
        // The cast makes this call the range-checking overload rather than this one again through
        // JsonNode's implicit conversion from double.
        return Fraction((double?)raw);
    }

    /// <summary>
    /// A number already meant as a fraction: accepted within <see cref="Tolerance"/> of 0..1
    /// and clamped into it, otherwise null. No scale guessing.
    /// </summary>
    public static double? Fraction(double? fraction) =>
        fraction is { } value && double.IsFinite(value) && value >= -Tolerance && value <= 1 + Tolerance
            ? Math.Clamp(value, 0, 1)
            : null;
}
