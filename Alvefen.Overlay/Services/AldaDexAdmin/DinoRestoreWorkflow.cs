using System.Threading;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The shared execution flow for restoring a backed-up dino. It runs the SAME way from the backup,
/// quarantine and dead-dino-vault screens. It owns the shared staged flow; callers supply the
/// already-resolved write/read operations.
/// </summary>
public static class DinoRestoreWorkflow
{
    /// <summary>Check attempts per restore (spaced <see cref="VerifyInterval"/> apart).</summary>
    public const int VerifyAttempts = 3;

    /// <summary>Wire values of the terminal outcome.</summary>
    public const string OutcomeRestored = "Restored";
    public const string OutcomePartial = "Partial";
    public const string OutcomeFailed = "Failed";

    public static readonly TimeSpan VerifyInterval = TimeSpan.FromSeconds(2);

    // The operator-facing strings of the flow above.
    public static string NotVisibleReason => Loc.T("Admin_Restore_NotVisibleReason");
    public static string GroupsUnknownReason => Loc.T("Admin_Restore_GroupsUnknownReason");
    public static string DiffersPrefix => Loc.T("Admin_Restore_DiffersPrefix") + " ";
    public static string FrailNote => Loc.T("Admin_Restore_FrailNote");
    public static string CompleteFailedText => Loc.T("Admin_Restore_CompleteFailedText");

    /// <summary>Run the staged restore: begin (claim + beginning snapshot), add, verify, complete.</summary>
    /// <param name="describeError">Maps an AdminActionResult.ErrorCode to operator-facing text.</param>
    /// <param name="allGroupsKnown">
    /// False when some garage actor had no parsed tribe slot — a found set is then not trusted as
    /// restored and the request is closed as partial.
    /// </param>
    public static async Task<DinoRestoreOutcome> RunAsync(
        DinoRestorePlan plan,
        bool allGroupsKnown,
        string idempotencyKey,
        DinoRestoreBackend backend,
        Func<string, string> describeError,
        CancellationToken ct)
    {
        // Closes the request as partial with the given reason.
        async Task<DinoRestoreOutcome> CompletePartial(string reason)
        {
            var (partialSnapshot, _) = await backend.Complete(idempotencyKey, OutcomePartial, reason, ct);
            return new DinoRestoreOutcome(DinoRestoreOutcomeKind.Partial, reason, partialSnapshot);
        }

        // Phase 1 — begin: claim AND snapshot the garage atomically, before anything is added.
        var (snapshot, refusal) = await backend.Begin(idempotencyKey, ct);
        if (snapshot == null)
        {
            return new DinoRestoreOutcome(DinoRestoreOutcomeKind.BeginRefused, refusal, null);
        }

        if (snapshot.Status != "Restoring")
        {
            // The request is not in the restoring state — re-adding could make a duplicate.
            return new DinoRestoreOutcome(DinoRestoreOutcomeKind.BeginRefused, null, snapshot);
        }

        // The raw set ids that existed BEFORE the add: verification must find a NEW actor, not be
        // satisfied by a set that already existed.
        var preIds = (await backend.ReadGarage(ct))?.Dinos.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);

        // Phase 2 — the world write.
        var add = await backend.AddGarageDino(plan, ct);
        if (!add.Success)
        {
            var reason = describeError(add.ErrorCode);
            var closed = await backend.Complete(idempotencyKey, OutcomeFailed, reason, ct);
            return new DinoRestoreOutcome(DinoRestoreOutcomeKind.WriteRejected, reason, closed.Item1);
        }

        // Phase 3 — verify by reading the garage back, a bounded number of times.
        GarageAdminDino? similar = null;
        for (var attempt = 0; attempt < VerifyAttempts; attempt++)
        {
            await backend.Delay(VerifyInterval, ct);
            var garage = await backend.ReadGarage(ct);
            if (garage != null)
            {
                var found = DinoRestoreRules.FindRestored(garage, preIds!, plan);
                if (found != null)
                {
                    if (!allGroupsKnown)
                    {
                        // The set is present, but some garage actor's slot was not parsed.
                        // Its set may not be ours — a wrong Restored here would mask a real
                        // discrepancy, so the request is closed as partial.
                        return await CompletePartial(DinoRestoreWorkflow.GroupsUnknownReason);
                    }

                    var (completed, completeError) = await backend.Complete(idempotencyKey, OutcomeRestored, null, ct);
                    return completed != null && completed.Status == OutcomeRestored
                        ? new DinoRestoreOutcome(
                            DinoRestoreOutcomeKind.Restored,
                            plan.ElderType == "frail" ? FrailNote : null,
                            completed)
                        : new DinoRestoreOutcome(
                            DinoRestoreOutcomeKind.CompleteFailed,
                            completeError ?? CompleteFailedText,
                            completed);
                }

                similar = DinoRestoreRules.FindSimilar(garage, preIds!, plan) ?? similar;
            }
        }

        // No matching NEW actor after the bounded checks, yet the write reported success.
        var note = similar != null
            ? DinoRestoreWorkflow.DiffersPrefix + string.Join("; ", DinoRestoreRules.Differences(similar, plan)) + "."
            : DinoRestoreWorkflow.NotVisibleReason;
        return await CompletePartial(note);
    }
}

/// <summary>How one restore run ended. The per-screen handling differs — that stays in the caller.</summary>
public enum DinoRestoreOutcomeKind
{
    /// <summary>Verified: the new actor is visible in the garage and the request was completed.</summary>
    Restored,

    /// <summary>
    /// Written but not verified (garage not visible / groups unknown): the request is completed
    /// as partial with the reason.
    /// </summary>
    Partial,

    /// <summary>The request could not be claimed, or is no longer in the restoring state.</summary>
    BeginRefused,

    /// <summary>The add command was rejected before anything was written.</summary>
    WriteRejected,

    /// <summary>The actor was verified, but completing the request as restored did not succeed.</summary>
    CompleteFailed,
}
