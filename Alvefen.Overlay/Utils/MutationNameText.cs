/*
 * Maps the fixed list of mutation names to localization keys and display text. Lookups ignore
 * case, spaces and punctuation because both the table and the query are reduced to letters only
 * before matching. Names that are not in the list pass through unchanged.
 */
using Alvefen.Overlay.Services;
using System.Collections.Generic;
using System.Linq;

using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Utils
{
    public static class MutationNameText
    {
        public static readonly IReadOnlyList<string> KnownNames = new[] { "Accelerated Prey Drive", "Advanced Gestation", "Augmented Tapetum", "Cannibalistic", "Cellular Regeneration", "Congenital Hypoalgesia", "Efficient Digestion", "Featherweight", "Gastronomic Regeneration", "Hematophagy", "Hemomania", "Hypermetabolic Inanition", "Multichambered Lungs", "Nocturnal", "Osteosclerosis", "Photosynthetic Regeneration", "Reabsorption", "Reinforced Tendons", "Reniculate Kidneys", "Traumatic Thrombosis", "Truculency", "Wader", "Xerocole Adaptation" };

        private static readonly Regex NonLetters = new Regex("[^A-Za-z]+", RegexOptions.Compiled);

        /// <summary>
        /// Built once at type initialization; compacted names must be distinct or ToDictionary
        /// throws. "Accelerated Prey Drive" is stored under "AcceleratedPreyDrive" with value
        /// "Mut_Name_AcceleratedPreyDrive".
        /// </summary>
        private static readonly Dictionary<string, string> ByCompactName = KnownNames.ToDictionary(Compact, (string n) => "Mut_Name_" + Id(n), System.StringComparer.OrdinalIgnoreCase);

        public static string? KeyFor(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Input such as "accelerated-prey drive" compacts to a matching key; blank or unknown
            // input gives null.
            return ByCompactName.TryGetValue(Compact(name), out var k) ? k : null;
        }

        public static string Display(string name)
        {
            var k = KeyFor(name);
            // A null name gives an empty string.
            return k == null ? name ?? "" : Loc.T(k);
        }

        public static string Id(string name)
        {
            // Splits on runs of non-letters, drops empty parts and upper-cases only each part's
            // first letter, so "Reniculate kidneys" becomes "ReniculateKidneys".
            return string.Concat(NonLetters.Split(name).Where((string p) => p.Length > 0).Select((string p) => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        private static string Compact(string name)
        {
            return NonLetters.Replace(name, "");
        }
    }
}
