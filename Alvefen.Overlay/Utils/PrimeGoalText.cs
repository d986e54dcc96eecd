/*
 * Recognises English goal labels and maps each one to a localisation key plus its arguments. Match
 * first collapses whitespace and strips trailing dots, then tries a fixed series of anchored,
 * case-insensitive patterns in order, and the first success builds a PrimeGoalTemplateMatch. Count
 * goals return their base key together with a plural count, while Keys lists the _One and _Other
 * variants. Display routes each match through Loc and falls back to the raw label when nothing
 * matches.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Utils;

public static class PrimeGoalText
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex Sanctuary = new(@"^visit an? sanctuary as an? juvenile$", Options);
    private static readonly Regex Nested = new(@"^get nested in$", Options);
    /// <summary>
    /// Accepts a dot or a comma as the decimal mark and optional spaces around the brackets and the
    /// percent sign; e.g. "Get a perfect diet (75,5% of each)" captures "75,5".
    /// </summary>
    private static readonly Regex Diet = new(@"^get (?:a )?perfect diet ?\( ?(\d+(?:[.,]\d+)?) ?% of each ?\)$", Options);
    private static readonly Regex MassMigration = new(@"^visit (?:the |a )?mass migration zone$", Options);
    private static readonly Regex MigrationZones = new(@"^visit (\d+) migration zones?$", Options);
    private static readonly Regex PatrolZones = new(@"^visit (\d+) patrol zones?$", Options);
    private static readonly Regex Infertile = new(@"^never be infertile$", Options);
    private static readonly Regex Spasms = new(@"^never get muscle spasms?$", Options);
    /// <summary>
    /// Captures one or two words so that the spaced spelling "Sub Adult" can still reach the Stages
    /// lookup.
    /// </summary>
    private static readonly Regex RaiseChildren = new(@"^raise children to (\S+(?: \S+)?)$", Options);
    private static readonly Regex BeOneOf = new(@"^be an? (.+)$", Options);
    /// <summary>
    /// Each species must be one or two words that start with a letter and contain only letters,
    /// apostrophes or hyphens.
    /// </summary>
    private static readonly Regex SpeciesToken = new(@"^\p{L}[\p{L}'\-]*(?: \p{L}[\p{L}'\-]*)?$", Options);
    /// <summary>
    /// A stage not listed here makes the RaiseChildren branch fail, and because such labels cannot
    /// match "be a", Match returns null for them.
    /// </summary>
    private static readonly Dictionary<string, string> Stages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Subadult"] = "Prime_Stage_Subadult",
        ["Sub-Adult"] = "Prime_Stage_Subadult",
        ["Sub Adult"] = "Prime_Stage_Subadult"
    };

    public static readonly IReadOnlyList<string> Keys =
    [
        "Prime_Goal_SanctuaryJuvenile",
        "Prime_Goal_GetNestedIn",
        "Prime_Goal_PerfectDiet",
        "Prime_Goal_MassMigration",
        "Prime_Goal_MigrationZones_One",
        "Prime_Goal_MigrationZones_Other",
        "Prime_Goal_PatrolZones_One",
        "Prime_Goal_PatrolZones_Other",
        "Prime_Goal_NeverInfertile",
        "Prime_Goal_NeverMuscleSpasms",
        "Prime_Goal_RaiseChildren",
        "Prime_Stage_Subadult",
        "Prime_Goal_BeOneOf",
        "Prime_Goal_Or"
    ];

    public static PrimeGoalTemplateMatch? Match(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        // Repeated trailing dots and spaces are all removed, e.g. "  Never be   infertile. "
        // becomes "Never be infertile".
        var candidate = Spaces.Replace(label.Trim(), " ").TrimEnd('.', ' ');
        if (Sanctuary.IsMatch(candidate))
        {
            return new("Prime_Goal_SanctuaryJuvenile", [], null);
        }
        if (Nested.IsMatch(candidate))
        {
            return new("Prime_Goal_GetNestedIn", [], null);
        }
        var diet = Diet.Match(candidate);
        // The comma is swapped for a dot so that the invariant parse succeeds: "75,5" becomes
        // 75.5.
        if (diet.Success && double.TryParse(diet.Groups[1].Value.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
        {
            return new("Prime_Goal_PerfectDiet", [percent], null);
        }
        if (MassMigration.IsMatch(candidate))
        {
            return new("Prime_Goal_MassMigration", [], null);
        }
        var migration = MigrationZones.Match(candidate);
        // A count too large for long fails TryParse and falls through, so Match ends with null;
        // the count is used both as the format argument and as the plural selector.
        if (migration.Success && long.TryParse(migration.Groups[1].Value, out var migrationCount))
        {
            return new("Prime_Goal_MigrationZones", [migrationCount], migrationCount);
        }
        var patrol = PatrolZones.Match(candidate);
        if (patrol.Success && long.TryParse(patrol.Groups[1].Value, out var patrolCount))
        {
            return new("Prime_Goal_PatrolZones", [patrolCount], patrolCount);
        }
        if (Infertile.IsMatch(candidate))
        {
            return new("Prime_Goal_NeverInfertile", [], null);
        }
        if (Spasms.IsMatch(candidate))
        {
            return new("Prime_Goal_NeverMuscleSpasms", [], null);
        }
        var children = RaiseChildren.Match(candidate);
        if (children.Success && Stages.TryGetValue(children.Groups[1].Value, out var stageKey))
        {
            return new("Prime_Goal_RaiseChildren", [stageKey], null);
        }
        // Checked last because "be a" is the broadest pattern; a list that SpeciesList rejects
        // gives null.
        var beOneOf = BeOneOf.Match(candidate);
        if (beOneOf.Success)
        {
            var species = SpeciesList(beOneOf.Groups[1].Value);
            if (species is not null)
            {
                return new("Prime_Goal_BeOneOf", species, null);
            }
        }

        return null;
    }

    public static string Display(string label)
    {
        var match = Match(label);
        if (match is null)
        {
            // A null label displays as an empty string.
            return label ?? "";
        }

        // The diet percent shows one decimal only when it has a fraction: 75.5 gives one place and
        // 75 gives none.
        return match.Key switch
        {
            "Prime_Goal_PerfectDiet" => Loc.F(match.Key, Loc.Percent((double)match.Args[0],
                HasFraction((double)match.Args[0]) ? 1 : 0)),
            "Prime_Goal_RaiseChildren" => Loc.F(match.Key, Loc.T((string)match.Args[0])),
            "Prime_Goal_BeOneOf" => Loc.F(match.Key, JoinSpecies(match.Args.Cast<string>().ToList())),
            _ when match.PluralCount is { } count => Loc.Plural(match.Key, count),
            _ => Loc.T(match.Key)
        };
    }

    private static object[]? SpeciesList(string list)
    {
        // Splits on commas, which may be followed by "or", or on a spaced "or"; "Wolf, Fox or
        // Bear" yields Wolf, Fox and Bear.
        var species = Regex.Split(list, @"\s*,\s*(?:or\s+)?|\s+or\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Select(part => part.Trim()).ToList();
        // Needs at least two capitalised names; the short-circuit means an empty part, e.g. from a
        // trailing comma, fails the token test before part[0] is read.
        if (species.Count < 2 || species.Any(part => !SpeciesToken.IsMatch(part) || !char.IsUpper(part[0])))
        {
            return null;
        }

        return species.Cast<object>().ToArray();
    }

    /// <summary>
    /// ["Wolf","Fox","Bear"] becomes "Wolf, Fox", the localised "or", then "Bear".
    /// </summary>
    private static string JoinSpecies(IReadOnlyList<string> species) => species.Count == 1
        ? species[0]
        : string.Join(", ", species.Take(species.Count - 1)) + " " + Loc.T("Prime_Goal_Or") + " " + species[^1];

    /// <summary>
    /// The 0.0001 tolerance makes values such as 75.00001 display as whole numbers.
    /// </summary>
    private static bool HasFraction(double value) => Math.Abs(value - Math.Round(value)) > 0.0001;
}
