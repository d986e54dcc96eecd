using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay.Services;

/// <summary>
/// One of an adult DINO's four mutation buckets.
/// <see cref="Slots"/> carries the four named edit positions — 1 = row 0 =
/// Mutation 41, 2 = Mutation 42, 3 = Mutation 43, 4 = Mutation 44. A slot
/// null there was the game's "None". Slots are kept positional, so a
/// displayed slot number always IS that mutation's number.
/// </summary>
public sealed record LiveMutationGroup(string Label,
    IReadOnlyList<string> Names, IReadOnlyList<string?>? Slots = null);

/// <summary>
/// The mutation body for a snapshot, as raw parts — the view supplies the
/// element factories, so the truth lives here and stays testable without
/// constructing the view.
///
/// Two truths this exists to keep: the groups and a live total that follows
/// the mutations the player actually has, and "this table hasn't been read" —
/// never a silent zero, which the player cannot tell from "you have none".
/// </summary>
public sealed record LiveMutationPresentation(
    IReadOnlyList<LiveMutationGroup> Groups, int? Count, string? Message = null)
{
    /// <summary>Named mutation slots per group.</summary>
    public const int SlotsPerGroup = 4;

    /// <summary>The "unavailable" line.</summary>
    public static string Unavailable => Loc.T("Ov_Mut_Unavailable");

    /// <summary>Maps the snapshot's normalized mutation tables onto four groups
    /// (active, parent, elder A, elder B — in that order), keeping only groups
    /// that hold a mutation, with the total across all of them; or an
    /// unavailable presentation when the table is missing.</summary>
    public static LiveMutationPresentation From(
        CurrentPlayerSnapshot snapshot)
    {
        // Read against the player actually controlled. No controlled DINO means
        // stale mutations from the previous body must not remain on screen.
        var m = snapshot.HasActiveDino ? snapshot.Mutations.Value : null;
        // No controlled DINO or no table both land here: no groups and a null Count, so Render
        // shows the message line instead of "no mutations".
        if (m is null)
            return new(Array.Empty<LiveMutationGroup>(), null,
                CurrentPlayerState.MissingText(snapshot, snapshot.Mutations.Status, Unavailable));
        // The named slots are zipped from the same normalized tables.
        var groups = new[]
        {
            Group(Loc.T("Ov_Mut_GroupActive"), m.Active),
            Group(Loc.T("Ov_Mut_GroupParent"), m.Parent),
            Group("ELDER A", m.ElderA),
            Group("ELDER B", m.ElderB),
        };
        // The total is taken over all four groups before the empty ones are dropped. A dropped
        // group holds no names, so the sum is the same. Only names count, never "None" slots.
        return new(groups.Where(g => g.Names.Count > 0).ToArray(),
            groups.Sum(g => g.Names.Count));
    }

    /// <summary>One group: the four named slots and the names they hold. The
    /// slots stay FIXED — nulls (the game's "None") are kept in place so slot
    /// number == mutation number; only the name list shrinks.</summary>
    internal static LiveMutationGroup Group(string label, IReadOnlyList<string?>? values)
    {
        // The named slots ride along for display: 1 = row 0 = 41 … 4 = 44.
        var slots = Slots(values);
        // Names drops the nulls while Slots keeps them in place. ["A", "None", "C"] gives Slots
        // [A, null, C, null] and Names [A, C].
        return new(label,
            slots.Where(v => v is not null).Select(v => v!).ToArray(), slots);
    }

    /// <summary>The group's NAMED slots, positional and padded to four: 1 = row 0
    /// = Mutation 41 … 4 = row 3 = 44. Empty slots are the game's "None"
    /// (null/blank → null) — one in the middle must NOT shift the rest down,
    /// or a displayed slot number stops being a mutation number.</summary>
    public static IReadOnlyList<string?> Slots(IReadOnlyList<string?>? values)
    {
        // Blank, or "None" after trimming in any case, becomes null. Any other value is kept as
        // given, untrimmed.
        var named = (values ?? Array.Empty<string?>())
            .Select(v => string.IsNullOrWhiteSpace(v)
                      || string.Equals(v.Trim(), "None",
                           StringComparison.OrdinalIgnoreCase)
                ? null : v)
            .ToList();
        while (named.Count < SlotsPerGroup) named.Add(null);
        // This only pads and never truncates, so a table longer than four keeps every entry.
        return named;
    }

    /// <summary>filled/total per group for the overlay log: the one line that
    /// tells "we never got there" from "the game really had none". The game's
    /// "None" counts as empty here, so a log full of empty slots is NOT
    /// "no read" — "missing" is.</summary>
    public static string SlotSummary(OverlayMutationsDto? m) =>
        m is null ? "none"
        : $"active={Tag(m.Active)} parent={Tag(m.Parent)} " +
          $"elderA={Tag(m.ElderA)} elderB={Tag(m.ElderB)}";

    /// <summary>
    /// The numerator counts named slots. The denominator is the raw table length, not the padded
    /// four, so ["A", "None"] logs "1/2" and an empty table logs "0/0".
    /// </summary>
    internal static string Tag(IReadOnlyList<string?>? v) =>
        v is null ? "missing"
        : $"{Slots(v).Count(x => x is not null)}/{v.Count}";

    /// <summary>Renders Groups into the panel with the supplied heading / row /
    /// message factories. Each row's text shows the DISPLAY name with the
    /// canonical name as its tooltip when they differ.</summary>
    public void Render(Panel panel,
        Func<string, UIElement> heading,
        Func<string, UIElement> row,
        Func<string, UIElement> message)
    {
        // Clearing first lets a re-render replace the previous snapshot's rows instead of
        // appending to them.
        panel.Children.Clear();
        // This is checked before the zero case, so an unread table can never show as "no
        // mutations".
        if (Count is not int count)
        {
            panel.Children.Add(message(Message ?? Unavailable)); // can't read ≠ zero
            return;
        }
        // Here the table was read and really holds nothing.
        if (count == 0)
        {
            panel.Children.Add(message(Loc.T("Side_NoMutations")));
            return;
        }
        foreach (var g in Groups)
        {
            panel.Children.Add(heading(g.Label));
            // Named slots are numbered by position, so an empty slot leaves a
            // gap in the numbering instead of shifting the rest down.
            if (g.Slots is { } slots)
            {
                // Slots [A, null, C, null] renders as "1 · A" and "3 · C".
                for (var i = 0; i < slots.Count; i++)
                    if (slots[i] is { } canonical)
                        panel.Children.Add(WithOriginalName(
                            row($"{i + 1} · {MutationNameText.Display(canonical)}"), canonical));
            }
            else
            {
                // A group built without Slots has no positions, so its names are listed unnumbered
                // in table order.
                foreach (var canonical in g.Names)
                    panel.Children.Add(WithOriginalName(
                        row(MutationNameText.Display(canonical)), canonical));
            }
        }
    }

    /// <summary>Tooltip carrying the canonical name, when the displayed text
    /// differs from it. ToolTip is not content, so row TEXT is unchanged.</summary>
    internal static UIElement WithOriginalName(UIElement element, string canonical)
    {
        var display = MutationNameText.Display(canonical);
        // Only a FrameworkElement carries a ToolTip, so any other element is returned unchanged.
        // The comparison is ordinal, so a change in case alone still adds the tooltip.
        if (element is FrameworkElement fe && !string.Equals(display, canonical, StringComparison.Ordinal))
            fe.ToolTip = display + "\n" + canonical;
        return element;
    }
}
