using System.Windows;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// The hexagon HUD's layout, derived from the hexagon sizes instead of measured.
///
/// Every hexagon's center is a function of the hexagon sizes below, starting from the
/// primary stamina hexagon at the origin. Hexagons have a vertex at the top: width s,
/// height s·2/√3. Neighbours flank a side at a distance of
/// (inradius a + inradius b + <see cref="Gap"/>); the chain levels add a sideways step of
/// (r_parent − r_child)/√3 so neighbouring children stay clear of each other.
/// </summary>
public static class StatusHudGeometry
{
    /// <summary>
    /// Must stay above Nodes: static initializers run in textual order, and BuildNodes already
    /// needs this through NestedPair.
    /// </summary>
    private static readonly double Sqrt3 = System.Math.Sqrt(3);

    /// <summary>Flat gap between neighbouring hexagons.</summary>
    public const double Gap = 3;

    /// <summary>
    /// Margin kept around the hexagon field on every side.
    /// </summary>
    public const double EffectMargin = 6;

    /// <summary>
    /// Nutrient is not listed, so it takes the default of 53.
    /// </summary>
    public static double Width(HexSize size) => size switch
    {
        HexSize.Primary => 116,
        HexSize.Secondary => 78,
        HexSize.Tertiary => 62,
        HexSize.Side => 57,
        _ => 53,
    };

    /// <summary>
    /// For example, 116 gives about 133.95.
    /// </summary>
    public static double Height(HexSize size) => Width(size) * 2 / Sqrt3;

    /// <summary>Inradius: half the width — a side midpoint sits this far from the center.</summary>
    public static double Inradius(HexSize size) => Width(size) / 2;

    /// <summary>
    /// Screen y points down, so growing angles turn clockwise.
    /// </summary>
    private static Vector Unit(double degrees) =>
        new(System.Math.Cos(degrees * System.Math.PI / 180), System.Math.Sin(degrees * System.Math.PI / 180));

    /// <summary>Outward normal of a hexagon side; the side's value is its angle in degrees.</summary>
    public static Vector Normal(HexSide side) => Unit((int)side);

    /// <summary>Center of <paramref name="size"/> sitting on a side of its parent.</summary>
    public static Point OnSide(Point parent, HexSize parentSize, HexSize size, HexSide side) =>
        parent + Normal(side) * (Inradius(parentSize) + Inradius(size) + Gap);

    /// <summary>
    /// The two centers of one chain level, on the parent's <paramref name="first"/> side and
    /// the side 60° on from it:
    /// <code>
    /// first  = parent + e(side)·(r_a + r_b + gap) + e(side + 90°)·(r_a − r_b)/√3
    /// second = parent + e(side + 60°)·(r_a + r_b + gap) + e(side − 30°)·(r_a − r_b)/√3
    /// </code>
    /// </summary>
    public static (Point First, Point Second) NestedPair(
        Point parent, HexSize parentSize, HexSize size, HexSide first)
    {
        // For hunger on stamina, outward = 58 + 39 + 3 = 100 and lateral = 19/√3 ≈ 10.97.
        var outward = Inradius(parentSize) + Inradius(size) + Gap;
        var lateral = (Inradius(parentSize) - Inradius(size)) / Sqrt3;
        var firstSide = (int)first;
        return (
            parent + Unit(firstSide) * outward + Unit(firstSide + 90) * lateral,
            parent + Unit(firstSide + 60) * outward + Unit(firstSide + 60 - 90) * lateral);
    }

    /// <summary>Largest separation between two hexagons along the three side axes; positive
    /// when they are apart, zero or less when they touch.</summary>
    public static double Clearance(Point a, HexSize sizeA, Point b, HexSize sizeB)
    {
        // Separating axes along the side normals. Abs covers the opposite side, so three normals
        // reach all six. Hunger and stamina project 100 apart on the up-right normal, giving 100 −
        // 97 = 3, the gap.
        var between = b - a;
        var reach = Inradius(sizeA) + Inradius(sizeB);
        return new[] { HexSide.Right, HexSide.DownRight, HexSide.DownLeft }
            .Max(side => System.Math.Abs(Vector.Multiply(between, Normal(side))) - reach);
    }

    /// <summary>
    /// Pairs of hexagons that sit side by side in the layout.
    /// </summary>
    public static IReadOnlyList<(string A, string B)> Contacts { get; } = new[]
    {
        ("stamina", "hunger"), ("stamina", "thirst"), ("hunger", "thirst"),
        ("stamina", "growth"), ("stamina", "health"),
        ("hunger", "carb"), ("hunger", "lipid"), ("carb", "lipid"),
        ("carb", "protein"), ("protein", "lipid"),
        ("stamina", "blood"), ("stamina", "oxygen"), ("blood", "oxygen"),
    };

    public sealed record Node(string Key, HexSize Size, Point Center);

    /// <summary>
    /// Nodes, OutlineBounds, CanvasSize and Origin must keep this order, because each initializer
    /// reads the ones above it.
    /// </summary>
    public static IReadOnlyList<Node> Nodes { get; } = BuildNodes();

    /// <summary>Reserved HUD positions for game-announced hexagons (blood and oxygen on
    /// the left, beside the primary stamina hexagon).</summary>
    public static IReadOnlyList<Node> GameSlots { get; } = BuildGameSlots();

    /// <summary>
    /// Searches the layout nodes, then the game slots; an unknown key throws.
    /// </summary>
    public static Node Get(string key) => Nodes.Concat(GameSlots).First(n => n.Key == key);

    private static Node[] BuildNodes()
    {
        var root = new Point(0, 0); // stamina, primary
        var (hunger, thirst) = NestedPair(root, HexSize.Primary, HexSize.Secondary, HexSide.UpRight);
        var growth = OnSide(root, HexSize.Primary, HexSize.Tertiary, HexSide.DownRight);
        var health = OnSide(root, HexSize.Primary, HexSize.Tertiary, HexSide.DownLeft);

        // The nutrients take the default width of 53.
        var (carb, lipid) = NestedPair(hunger, HexSize.Secondary, HexSize.Nutrient, HexSide.UpRight);
        // Protein sits on lipid's up-right side, one centre-to-centre step (2r + gap) away.
        var protein = lipid + Normal(HexSide.UpRight) * (2 * Inradius(HexSize.Nutrient) + Gap);

        return new[]
        {
            new Node("stamina", HexSize.Primary, root),
            new Node("hunger", HexSize.Secondary, hunger),
            new Node("thirst", HexSize.Secondary, thirst),
            new Node("growth", HexSize.Tertiary, growth),
            new Node("health", HexSize.Tertiary, health),
            new Node("carb", HexSize.Nutrient, carb),
            new Node("protein", HexSize.Nutrient, protein),
            new Node("lipid", HexSize.Nutrient, lipid),
        };
    }

    /// <summary>The bounds of the laid-out hexagons, relative to the stamina hexagon's
    /// center.</summary>
    public static Rect OutlineBounds { get; }
        = Nodes.Select(n => new Rect(
                n.Center.X - Width(n.Size) / 2, n.Center.Y - Height(n.Size) / 2, Width(n.Size), Height(n.Size)))
            .Aggregate(Rect.Union);

    /// <summary>The canvas for the hexagon field: the bounds plus a margin of 6 on every
    /// side, rounded up.</summary>
    public static Size CanvasSize { get; }
        = new(System.Math.Ceiling(OutlineBounds.Width + 12), System.Math.Ceiling(OutlineBounds.Height + 12));

    /// <summary>
    /// Maps layout points to the canvas as Origin + center. The 6 equals EffectMargin, as does half
    /// of the 12 in CanvasSize.
    /// </summary>
    public static Point Origin { get; } = new(6 - OutlineBounds.X, 6 - OutlineBounds.Y);

    private static Node[] BuildGameSlots()
    {
        var root = new Point(0, 0);
        // These take the stamina hexagon's left side and the side 60° on from it; they are not
        // counted in OutlineBounds.
        var (blood, oxygen) = NestedPair(root, HexSize.Primary, HexSize.Side, HexSide.Left);
        return new[]
        {
            new Node("blood", HexSize.Side, blood),
            new Node("oxygen", HexSize.Side, oxygen),
        };
    }
}
