using System;

namespace Alvefen.Overlay.Support;

/// <summary>Geometry helpers for the operator-support slide-down panel.
/// Pure logic with no WPF dependency, so it is unit-testable.</summary>
public readonly record struct SupportPanelArea(double Left, double Top, double Width, double Height);

public static class SupportPanelLayout
{
    /// <summary>Vertical distance of the panel below the Alvefen title strip.</summary>
    public const double Top = 56;

    /// <summary>Inset from the panel's left and right screen edges.</summary>
    public const double Gap = 8;

    /// <summary>Maximum panel width.</summary>
    public const double MaxWidth = 620;

    /// <summary>How far, in pixels, the panel slides down while opening.</summary>
    public const double SlideDistance = 14;

    /// <summary>
    /// Non-finite or non-positive sizes collapse to 0, so no rectangle here ever gets NaN, infinite
    /// or negative extents.
    /// </summary>
    private static double F(double v) => double.IsFinite(v) && v > 0 ? v : 0;

    /// <summary>The area below the title strip.</summary>
    public static SupportPanelArea Layer(double centerWidth, double centerHeight) =>
        new(0, Top, F(centerWidth), Math.Max(0, F(centerHeight) - Top));

    /// <summary>The opaque panel card, centred horizontally directly below the title strip.</summary>
    public static SupportPanelArea Panel(double centerWidth, double centerHeight)
    {
        var stage = Layer(centerWidth, centerHeight);
        // For a stage 1000 wide, width is min(620, 1000 - 16) = 620 and Left is (1000 - 620) / 2 =
        // 190. For a stage under 16 wide, width clamps to 0.
        var width = Math.Max(0, Math.Min(MaxWidth, stage.Width - 2 * Gap));
        var height = Math.Max(0, stage.Height - Gap);
        // Centring uses the full stage width, so the Gap inset only limits the width. The card
        // always starts at Top, like the layer.
        return new((stage.Width - width) / 2, Top, width, height);
    }

    /// <summary>True when the requirements gate would let the panel be visible
    /// at all.</summary>
    public static bool CanOpen(bool featureOn, bool gateActive, bool licenseLocked, bool windowShown) =>
        featureOn && gateActive && !licenseLocked && windowShown;
}
