/*
 * Goal rows plus optional progress totals, with derived checks that compare the two.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Contracts;

public sealed record PrimeGoalRow(string Label, bool? Done);

public sealed record PrimeGoals(
    IReadOnlyList<PrimeGoalRow> Rows,
    double? Completed,
    double? Total,
    string Source)
{
    public bool HasPerGoalState => Source != "none";
    public int DoneFlags => Rows.Count(r => r.Done == true);
    /// <summary>
    /// E.g. Completed 3 with two done rows flags a mismatch, unless Source is "none".
    /// </summary>
    public bool CountMismatch =>
        HasPerGoalState && Completed is double c && System.Math.Abs(c - DoneFlags) > 0.001;
}
