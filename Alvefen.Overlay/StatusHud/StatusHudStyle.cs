using System.Windows;
using System.Windows.Media;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// The rendered skin — the one tunable in the whole HUD tier: per-channel colors, nutrient letters
/// and glyph paths. Everything here feeds the *rendered* path only.
/// </summary>
internal static class StatusHudStyle
{
   internal const string CarbLetter = "α";
   internal const string ProteinLetter = "β";
   internal const string LipidLetter = "γ";

   // One channel = one (rim, glyph core) pair. Keeping these side by side is what guarantees the
   // color↔glyph correspondence by construction — the pairing the HUD exists to teach.
   internal static readonly Tone Stamina = new("#D2A53A", "#F8CD6A");   // amber   — exertion spent
   internal static readonly Tone Hunger = new("#CC8743", "#F2BC78");   // burnt orange — body's meat fuel
   internal static readonly Tone Thirst = new("#3E8BC9", "#68B7F8");   // blue    — water
   internal static readonly Tone Health = new("#C9525C", "#F87882");   // red     — elev health
   internal static readonly Tone Growth = new("#5BAA68", "#86D493");   // green   — plant coverage
   internal static readonly Tone Carb = new("#CC6158", "#F28C80");   // tomato  — Nutrition #CC6158
   internal static readonly Tone Protein = new("#58AD85", "#80D9AC");   // mint    — Nutrition #58AD85
   internal static readonly Tone Lipid = new("#9387C9", "#BDB0F2");   // lavender— Nutrition #9387C9

   /// <summary>The rim and glyph-core colors of one HUD channel.</summary>
   internal readonly record struct Tone(string Rim, string Icon);

   /// <summary>
   /// A node's color/glyph bundle by <see cref="StatusHudGeometry.Node.Key"/>. One switch instead of
   /// five parallel lookup tables: a new node cannot ship with its color and its icon out of step.
   /// </summary>
   internal static StatusHudBadge BadgeFor(StatusHudGeometry.Node node) => node.Key switch
   {
      "stamina" => new(node.Size, Stamina, icon: Icons.Bolt),
      "hunger" => new(node.Size, Hunger, icon: Icons.Meat),
      "thirst" => new(node.Size, Thirst, icon: Icons.Drop),
      "health" => new(node.Size, Health, icon: Icons.Heart),
      "growth" => new(node.Size, Growth, icon: Icons.Sprout),
      "carb" => new(node.Size, Carb, letter: CarbLetter),
      "protein" => new(node.Size, Protein, letter: ProteinLetter),
      _ => new(node.Size, Lipid, letter: LipidLetter),
   };

   internal static Color ColorOf(string hex, double opacity = 1)
   {
      var rgb = (Color)ColorConverter.ConvertFromString(hex);
      return Color.FromArgb((byte)System.Math.Round(255 * opacity), rgb.R, rgb.G, rgb.B);
   }

   internal static SolidColorBrush BrushOf(string hex, double opacity = 1) =>
      Frozen(new SolidColorBrush(ColorOf(hex, opacity)));

   /// <summary>
   /// A translucent black face overlay dyed with a body's hue: <paramref name="share"/> is how much of
   /// the body colour feeds in over a near-black (10,13,16) base. Factory because the Color
   /// cannot be frozen; a <c>SolidColorBrush</c> built from it can (<see cref="BrushOf"/>).
   /// </summary>
   internal static Color Tint(string hex, double share, double opacity = 1)
   {
      var source = ColorOf(hex);
      byte Mix(byte channel, byte dark) => (byte)System.Math.Round(channel * share + dark * (1 - share));
      return Color.FromArgb((byte)System.Math.Round(255 * opacity),
         Mix(source.R, 10), Mix(source.G, 13), Mix(source.B, 16));
   }

   /// <summary>Freeze and return — every shared brush/pen/geometry here is immutable.</summary>
   internal static T Frozen<T>(T freezable) where T : Freezable
   {
      freezable.Freeze();
      return freezable;
   }

   /// <summary>
   /// Glyph paths (0–24 coords): bolt, heart, droplet, beef and sprout line art.
   /// </summary>
   internal static class Icons
   {
      public const string Bolt = "M13.5,1.5 L4,13.5 H10.5 L9.5,22.5 L20,9.5 H13.2 Z";
      public const string Heart = "M12,21.2 C12,21.2 2.8,14.8 2.8,8.4 C2.8,5.3 5.2,2.9 8.2,2.9 C9.9,2.9 11.3,3.8 12,5 C12.7,3.8 14.1,2.9 15.8,2.9 C18.8,2.9 21.2,5.3 21.2,8.4 C21.2,14.8 12,21.2 12,21.2 Z";
      public const string Drop = "M12,1.8 C12,1.8 4.8,10.2 4.8,15 A7.2,7.2 0 0 0 19.2,15 C19.2,10.2 12,1.8 12,1.8 Z";
      public const string Meat = "M14.6,2.6 A6.8,6.8 0 1 1 11.2,15.4 L7.7,18.9 A2,2 0 1 1 5.2,18.7 A2,2 0 1 1 5,16.2 L8.5,12.7 A6.8,6.8 0 0 1 14.6,2.6 Z";
      public const string Sprout = "M11,11.5 H13 V22 H11 Z M12,12.5 C12,7.5 8.3,4.6 2.6,4.6 C2.6,10 6.4,12.5 12,12.5 Z M12,12.5 C12.1,8.2 15.2,4.4 21.4,4.4 C21.4,10.2 17.4,13 12,12.5 Z";
   }
}
