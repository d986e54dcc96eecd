/*
 * Builds the prime-task rows and done/total counts that a view shows, choosing one source for
 * them. ResolveCore prefers live quests when any of them has a name, then player tasks when at
 * least one is done, and otherwise unchecked labels, tagging the result "live", "players" or
 * "none". Resolve then replaces placeholder labels with the fallback label at the same index.
 */
namespace Alvefen.Contracts;

/// <summary>Minimale Eingabe aus dem Spieler-Parser (getrennt von Klienten).</summary>
public sealed record PrimeTaskInput(int Index, string Name, bool? Done);

/// <summary>
/// Prime-Modell für Dashboard + Ingame-Overlay: serverseitige <see cref="OverlayPrimeDto"/>-Felder zuerst,
/// Spielerdaten (Spielstand) als Ersatz, sonst Katalog-Labels.
/// </summary>
public static class PrimeGoalsModel
{
    /// <summary>
    /// Ten catalog labels in a fixed order. When this list is passed as the fallback, Resolve
    /// matches by position, so row i gets entry i.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultLabels = new[]
    {
        "Visit a Sanctuary as a juvenile",
        "Get nested in",
        "Get perfect diet (1% of each)",
        "Visit Mass Migration zone",
        "Visit 2 Migration zones",
        "Visit 4 Patrol zones",
        "Never be Infertile",
        "Never get Muscle spasms",
        "Raise children to Subadult",
        "Be a Hypsi, Troodon, Beipi, Dryo or Deino"
    };

    /// <summary>Prime ist erst gesetzt, wenn alle Aufgaben erfüllt sind (Spiel-Regel).</summary>
    public static bool IsPrime(bool elder, int? required, double? completed) =>
        elder && required is > 0 && completed is { } c && c >= required.Value;

    /// <summary>Auflösung: Live-Daten führen, wenn vorhanden; sonst Spielerdaten, sonst Katalog-Labels.</summary>
    public static PrimeGoals Resolve(
        OverlayPrimeDto? live,
        IReadOnlyList<PrimeTaskInput> playerTasks,
        double? playerCompleted,
        double? playerTotal,
        IReadOnlyList<string> fallbackLabels)
    {
        // Placeholder rows beyond the end of fallbackLabels keep their label; with ten labels, for
        // example, a row "Task 12" stays as it is.
        var p = ResolveCore(live, playerTasks, playerCompleted, playerTotal, fallbackLabels);
        // Live-/Spieler-Zeilen ohne echten Namen → Katalog-Label (nie „Task N“).
        return p with { Rows = p.Rows.Select((r, i) => IsPlaceholder(r.Label) && i < fallbackLabels.Count ? r with { Label = fallbackLabels[i] } : r).ToList() };
    }

    private static bool IsPlaceholder(string? label) =>
        string.IsNullOrWhiteSpace(label)
        || label.StartsWith("Task ", StringComparison.OrdinalIgnoreCase)
        || label.StartsWith("Prime Aufgabe", StringComparison.OrdinalIgnoreCase);

    private static PrimeGoals ResolveCore(
        OverlayPrimeDto? live,
        IReadOnlyList<PrimeTaskInput> playerTasks,
        double? playerCompleted,
        double? playerTotal,
        IReadOnlyList<string> fallbackLabels)
    {
        // Player rows drop blank names and are sorted by Index, so gaps in Index leave no empty
        // rows.
        var rows = (playerTasks ?? Array.Empty<PrimeTaskInput>())
            .Where(t => !string.IsNullOrWhiteSpace(t.Name))
            .OrderBy(t => t.Index)
            .Select(t => new PrimeGoalRow(t.Name.Trim(), t.Done))
            .ToList();

        // Holds the named live quests themselves, not a number; a null live model or a null quest
        // list gives an empty list.
        var liveCount = live?.Quests?
            .Where(q => !string.IsNullOrWhiteSpace(q.Name))
            .ToList() ?? new List<OverlayPrimeQuestDto>();

        // Live values win field by field, so a live Done with a null live Total mixes live and
        // player counts.
        double? liveDone = live?.Done ?? playerCompleted;
        double? liveTotal = live?.Total ?? playerTotal;

        var storyBecomePrime = liveCount.Count > 0;

        // With a null Total, the count is compared with itself and the live-only branch is always
        // taken; with Total 10 and 3 named quests, the code falls through to merging.
        if (storyBecomePrime)
        {
            // Spiel ist Prime vollständig — nur das Live-Modell anzeigen, keine Spieler-Hypothese mehr mischen.
            if (liveCount.Count >= (live!.Total ?? liveCount.Count))
            {
                return new PrimeGoals(
                    liveCount.Select(q => new PrimeGoalRow(q.Name.Trim(), q.Done)).ToList(),
                    liveDone,
                    liveTotal ?? liveCount.Count,
                    "live");
            }

            // Spiel meldet Prime, Spielstand hinkt hinterher → live führt.
            var baseRows = rows.Count > 0 ? rows : fallbackLabels.Select(l => new PrimeGoalRow(l, null)).ToList();
            // Keys are trimmed, case-insensitive names; for duplicate names, the last quest's Done
            // wins.
            var byName = liveCount
                .GroupBy(q => q.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Done, StringComparer.OrdinalIgnoreCase);
            // Base rows keep their order and take the live Done where names match; unmatched rows
            // keep their own flag.
            var merged = baseRows.Select(r => byName.TryGetValue(r.Label, out var d2) ? r with { Done = d2 } : r).ToList();
            merged.AddRange(liveCount
                .Where(q => !baseRows.Any(r => string.Equals(r.Label, q.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Select(q => new PrimeGoalRow(q.Name.Trim(), q.Done)));
            return new PrimeGoals(merged, liveDone, liveTotal ?? merged.Count, "live");
        }

        // Player data is used only when it marks at least one task done; all-open or unknown flags
        // fall through to bare labels.
        if (rows.Count > 0 && rows.Any(r => r.Done is true))
        {
            return new PrimeGoals(rows, playerCompleted, playerTotal ?? rows.Count, "players");
        }

        // Labels come from the player rows when any exist, else from the fallback list, and every
        // Done flag is reset to null.
        var labelsFinal = rows.Count > 0 ? rows.Select(r => r.Label).ToList() : fallbackLabels.ToList();
        var uncheckedOut = labelsFinal.Select(l => new PrimeGoalRow(l, null)).ToList();
        // The counts still come from live, then player values, even though no row is checked.
        return new PrimeGoals(uncheckedOut, liveDone, liveTotal ?? labelsFinal.Count, "none");
    }

    /// <summary>Zu Eingabemodellen für Spieler-Parser machen (ohne Vermischung weiterer Felder).</summary>
    public static IReadOnlyList<PrimeTaskInput> TasksOf(PrimeStatusDto? prime) =>
        prime?.Quests?.Select(q => new PrimeTaskInput(q.Index, q.Name, q.Done)).ToList()
        ?? new List<PrimeTaskInput>();
}
