using System;
using System.Collections.Generic;
using System.Linq;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Reine Regeln fuer "Dino zurueckholen": Plan aus dem Todes-Schnappschuss bauen, den
/// wiederhergestellten Dino unter den neuen Dinos finden und Abweichungen benennen.
/// Reine Logik ohne WebView-Laufzeit, damit sie testbar bleibt.
/// </summary>
public static class DinoRestoreRules
{
    /// <summary>Erlaubte Abweichung des Wachstums in Prozentpunkten.</summary>
    public const double GrowthTolerancePoints = 1.0;

    /// <summary>
    /// The order Active, Parent, ElderA, ElderB is fixed. BuildPlan indexes the result as 0..3, and
    /// Differences pairs the same index with GroupNames and the dino's fields. A null group means
    /// unknown, not empty.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>?> Groups(DinoDeathSnapshotDto s)
        => new[] { s.Active, s.Parent, s.ElderA, s.ElderB };

    /// <summary>Anzeigenamen der vier Mutationsgruppen.</summary>
    public static IReadOnlyList<string> GroupNames
        => new[]
        {
            Loc.T("Admin_Restore_GroupActive"),
            Loc.T("Admin_Restore_GroupParent"),
            Loc.T("Admin_Restore_GroupElderA"),
            Loc.T("Admin_Restore_GroupElderB"),
        };

    /// <summary>Alle vier Gruppen sind unbekannt.</summary>
    public static bool MutationsUnknown(DinoDeathSnapshotDto s) => Groups(s).All(g => g is null);

    /// <summary>
    /// This is not the inverse of MutationsUnknown: with some groups known and some null, both are
    /// false.
    /// </summary>
    public static bool AllGroupsKnown(DinoDeathSnapshotDto s) => Groups(s).All(g => g is not null);

    /// <summary>Anzahl der echten Mutationen ueber alle vier Gruppen.</summary>
    public static int MutationCount(DinoDeathSnapshotDto s)
        => Groups(s).Sum(g => AldaDexMutationCatalog.RealMutations(g).Count);

    /// <summary>Echte Mutationen in Elder-A oder Elder-B.</summary>
    public static bool HasElderSlots(DinoDeathSnapshotDto s)
        => (AldaDexMutationCatalog.RealMutations(s.ElderA).Count
            + AldaDexMutationCatalog.RealMutations(s.ElderB).Count) > 0;

    /// <summary>
    /// IsPrimeElder is nullable, and null counts as not prime.
    /// </summary>
    public static bool IsElder(DinoDeathSnapshotDto s) => s.IsPrimeElder == true || HasElderSlots(s);

    /// <summary>
    /// Der Elder-Default: "prime" fuer einen Erzelder, "none" ohne Elder-Slots, sonst offen.
    /// </summary>
    public static string? DefaultElderType(DinoDeathSnapshotDto s)
        => s.IsPrimeElder == true ? "prime" : HasElderSlots(s) ? null : "none";

    /// <summary>Das Geschlecht im Klartext (Male/Female), sonst offen.</summary>
    public static string? DefaultGender(DinoDeathSnapshotDto s)
        => s.Gender is "Male" or "Female" ? s.Gender : null;

    /// <summary>Wachstum als Prozent 1-100, auf eine Stelle gerundet (0.9 wird 90 %).</summary>
    public static double GrowthPercent(DinoDeathSnapshotDto s)
        => Math.Clamp(Math.Round(s.Growth * 100.0, 1, MidpointRounding.AwayFromZero), 1.0, 100.0);

    /// <summary>
    /// Die Art im Katalog: zuerst exakt, sonst ueber den Anzeigenamen ohne Gross-/Kleinschreibung.
    /// </summary>
    public static string? CatalogSpecies(IReadOnlyCollection<string> catalog, string species)
        => catalog.FirstOrDefault(c => string.Equals(c, species, StringComparison.Ordinal))
           ?? catalog.FirstOrDefault(c => string.Equals(
               AldaDexSpecies.Display(c), AldaDexSpecies.Display(species), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Der Plan zur Wiederherstellung: null mit Grund, bevor ein Knopf etwas sendet
    /// (Geschlecht, Elder-Typ, Art im Katalog, jede Mutation im Katalog, Gruppengroesse).
    /// </summary>
    public static (DinoRestorePlan? Plan, DinoRestoreProblem Reason, string? Value) BuildPlan(
        DinoDeathSnapshotDto s, string? gender, string? elderType,
        IReadOnlyCollection<string> speciesCatalog, IReadOnlyCollection<string> mutationCatalog)
    {
        // Gender is checked first, so only the first missing choice is reported; null fails too.
        if (gender is not ("Male" or "Female"))
        {
            return (null, DinoRestoreProblem.GenderRequired, null);
        }

        // Null, the open default from DefaultElderType, fails here, so the user must pick an elder
        // type before anything is sent.
        if (elderType is not ("none" or "frail" or "prime"))
        {
            return (null, DinoRestoreProblem.ElderRequired, null);
        }

        // The plan carries the catalog's spelling of the species, not the snapshot's.
        string? species = CatalogSpecies(speciesCatalog, s.Species);
        if (species is null)
        {
            return (null, DinoRestoreProblem.SpeciesNotInCatalog, s.Species);
        }

        var groups = new List<IReadOnlyList<string>>(4);
        foreach (IReadOnlyList<string>? group in Groups(s))
        {
            if (group is null)
            {
                // An unknown group becomes an empty one instead of blocking the plan, so the
                // restored dino gets no mutations there.
                groups.Add(AldaDexMutationCatalog.EmptyGroup());
                continue;
            }

            // Null means the group does not fit the editor's slots. This is checked before the
            // catalog, so an oversized group reports GroupOverflow even if it also holds foreign
            // values.
            IReadOnlyList<string>? slots = AldaDexMutationCatalog.ToEditorSlots(group);
            if (slots is null)
            {
                return (null, DinoRestoreProblem.GroupOverflow, null);
            }

            // The first value outside the catalog is returned as Value so the message can name it.
            string? foreign = slots.FirstOrDefault(m => !AldaDexMutationCatalog.IsAllowedSlotValue(mutationCatalog, m));
            if (foreign is not null)
            {
                return (null, DinoRestoreProblem.MutationNotInCatalog, foreign);
            }

            groups.Add(slots);
        }

        // Every loop pass either adds a group or returns, so groups holds exactly four here. The
        // null-forgiving operators rest on the gender and elder checks above.
        return (new DinoRestorePlan(species, GrowthPercent(s), gender!, new MutationGroups(
            groups[0], groups[1], groups[2], groups[3]), elderType!), DinoRestoreProblem.None, null);
    }

    /// <summary>
    /// Die Zieldurchsuchung: dieselbe Art, dasselbe Wachstum innerhalb der Toleranz und
    /// angewandte Mutationsgruppen samt Elder-Typ.
    /// </summary>
    public static bool Matches(GarageAdminDino dino, DinoRestorePlan plan)
        => string.Equals(AldaDexSpecies.Display(dino.Species), AldaDexSpecies.Display(plan.Species), StringComparison.OrdinalIgnoreCase)
           && dino.Growth is { } g && Math.Abs(g * 100.0 - plan.GrowthPercent) <= 1.0
           && AdminEditRules.GarageMutationsApplied(dino, plan.Groups, plan.ElderType);

    /// <summary>Unterschiede eines Kandidaten zum Plan.</summary>
    public static IReadOnlyList<string> Differences(GarageAdminDino dino, DinoRestorePlan plan)
    {
        var diff = new List<string>();
        if (!string.Equals(AldaDexSpecies.Display(dino.Species), AldaDexSpecies.Display(plan.Species), StringComparison.OrdinalIgnoreCase))
        {
            diff.Add(Loc.F("Admin_Restore_DiffSpecies", AldaDexSpecies.Display(dino.Species), AldaDexSpecies.Display(plan.Species)));
        }

        if (dino.Growth is { } growth)
        {
            // This is the same tolerance as Matches, and exactly 1.0 still counts as equal.
            // Example: growth 0.905 gives 90.5, plan 91.5, gap 1.0, so no difference.
            if (Math.Abs(growth * 100.0 - plan.GrowthPercent) > 1.0)
            {
                diff.Add(Loc.F("Admin_Restore_DiffGrowth", Percent(growth * 100.0), Percent(plan.GrowthPercent)));
            }
        }
        else
        {
            // An unreadable growth counts as one difference, so FindSimilar ranks such dinos below
            // readable ones.
            diff.Add(Loc.T("Admin_Restore_DiffGrowthUnreadable"));
        }

        var current = new[] { dino.Active, dino.Parent, dino.ElderA, dino.ElderB };
        var wanted = plan.Groups.All.ToArray();
        // One index walks current, wanted and GroupNames together, so all three must keep the
        // Groups order.
        for (int i = 0; i < GroupNames.Count; i++)
        {
            // Normalise to editor slots so the comparison matches the plan, which was built the
            // same way. If the group does not fit, fall back to the raw values.
            IReadOnlyList<string>? values = AldaDexMutationCatalog.ToEditorSlots(current[i]) ?? current[i];
            if (!values.SequenceEqual(wanted[i]))
            {
                diff.Add(Loc.F("Admin_Restore_DiffGroup", GroupNames[i]));
            }
        }

        // Only the prime flag is compared here. "frail" and "none" both expect a non-prime dino.
        bool primeWanted = plan.ElderType == "prime";
        if (primeWanted && !dino.IsPrimeElder)
        {
            diff.Add(Loc.T("Admin_Restore_DiffPrimeMissing"));
        }
        else if (!primeWanted && dino.IsPrimeElder)
        {
            diff.Add(Loc.T("Admin_Restore_DiffPrimeUnexpected"));
        }

        return diff;
    }

    /// <summary>
    /// Rounds to one place and drops a trailing zero: 90.0 gives "90", 90.45 gives "90.5". English
    /// puts no space before the sign.
    /// </summary>
    private static string Percent(double value)
    {
        string text = Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.#", Loc.Culture);
        return text + (Loc.Language == "en" ? "%" : " %");
    }

    /// <summary>Dinos, die nicht im Schnappschuss davor waren; ohne Schnappschuss alle.</summary>
    public static IEnumerable<GarageAdminDino> NewDinos(GarageAdminState after, IReadOnlySet<string>? idsBefore)
        => after.Dinos.Where(d => idsBefore is null || !idsBefore.Contains(d.Id));

    /// <summary>Der erste neue Dino, der alle Regeln erfuellt, sonst null.</summary>
    public static GarageAdminDino? FindRestored(GarageAdminState after, IReadOnlySet<string>? idsBefore, DinoRestorePlan plan)
        => NewDinos(after, idsBefore).FirstOrDefault(d => Matches(d, plan));

    /// <summary>Der naechstliegende neue Dino derselben Art, falls niemand passt.</summary>
    public static GarageAdminDino? FindSimilar(GarageAdminState after, IReadOnlySet<string>? idsBefore, DinoRestorePlan plan)
        => NewDinos(after, idsBefore)
            .Where(d => string.Equals(AldaDexSpecies.Display(d.Species), AldaDexSpecies.Display(plan.Species), StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => Differences(d, plan).Count)
            .FirstOrDefault();

    /// <summary>Die Vorschau vor dem Senden: der tote Dino als eine Zeile.</summary>
    public static string Summary(DinoDeathSnapshotDto s)
    {
        // Growth uses the same format as Percent, and the death time is shown in local time.
        var parts = new List<string>
        {
            AldaDexSpecies.Display(s.Species),
            $"{GrowthPercent(s).ToString("0.#", Loc.Culture)}{(Loc.Language == "en" ? "%" : " %")}",
            Loc.F("Admin_Restore_SummaryDied", s.DeathAt.ToLocalTime().ToString("g", Loc.Culture)),
            MutationsUnknown(s) ? Loc.T("Admin_Restore_SummaryMutationsUnknown") : Loc.Plural("Admin_Restore_SummaryMutations", MutationCount(s)),
        };
        if (IsElder(s))
        {
            parts.Add("Elder");
        }

        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Ergebnis der Wiederherstellung: Art, optionale Meldung und optionaler Schnappschuss.
/// </summary>
public sealed record DinoRestoreOutcome(DinoRestoreOutcomeKind Kind, string? Message = null, Alvefen.Contracts.DinoDeathSnapshotDto? Snapshot = null);

/// <summary>
/// Die schmale Kante, gegen die der Knopf spricht.
/// </summary>
/// <param name="Begin">Die Wiederherstellung beginnen; liefert Schnappschuss und Wurzel.</param>
/// <param name="AddGarageDino">Den geplanten Dino hinzufuegen.</param>
/// <param name="ReadGarage">Den aktuellen Zustand fuer die Zielsuche lesen.</param>
/// <param name="Complete">Die Wiederherstellung abschliessen; liefert Schnappschuss und Wurzel.</param>
/// <param name="Delay">Wartezeit im Abbruchrahmen dieser Anfrage.</param>
public sealed record DinoRestoreBackend(
    Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<(DinoDeathSnapshotDto Snapshot, string Root)>> Begin,
    Func<DinoRestorePlan, System.Threading.CancellationToken, System.Threading.Tasks.Task<AdminActionResult>> AddGarageDino,
    Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<GarageAdminState>> ReadGarage,
    Func<string, string, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<(DinoDeathSnapshotDto Snapshot, string Root)>> Complete,
    Func<TimeSpan, System.Threading.CancellationToken, System.Threading.Tasks.Task> Delay);
