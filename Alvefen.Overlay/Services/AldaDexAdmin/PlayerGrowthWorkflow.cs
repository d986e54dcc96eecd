/*
 * Drives a growth change on a player's character and then a follow-up vitals edit, using
 * caller-supplied delegates to send edits, read the character back and wait. RunAsync sends the
 * growth, then polls through ClassifyPoll until a read passes every check, and hands off to
 * StabilizeAsync. AlignAsync skips the growth edit and enters StabilizeAsync from a single read.
 * StabilizeAsync sends the PlanVitalsFollowUp edit, retries it once if rejected, and verifies with
 * up to three reads. Every path ends in a GrowthOutcome, and progress goes to the optional log
 * callback.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin
{
    /// <summary>
    /// Result of one run. ErrorCode is filled only for a rejected growth or follow-up edit, and
    /// Reason is set on each PartialSuccess. Shrink stays false on NothingChanged and
    /// GrowthRejected because those outcomes never pass it.
    /// </summary>
    public sealed record GrowthOutcome(
        GrowthOutcomeKind Kind,
        string? ErrorCode = null,
        CharacterDto? After = null,
        GrowthPartialReason? Reason = null,
        bool Shrink = false);

    public static class PlayerGrowthWorkflow
    {
        /// <summary>
        /// Keeps '.' as the decimal separator in labels and log text, whatever the current culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Checks run in a fixed order and the first failure decides: a null read is ReadFailed
        /// before any comparison, species comes before growth, and growth before maxima. Only a
        /// read passing all four checks is Accepted.
        /// </summary>
        public static GrowthPollDecision ClassifyPoll(CharacterDto before, CharacterDto? read, double targetPercent)
        {
            if (read is null) return GrowthPollDecision.ReadFailed;
            if (!PlayerCharacterRules.SameDino(before, read)) return GrowthPollDecision.OtherSpecies;
            if (!PlayerCharacterRules.GrowthReflected(read, targetPercent)) return GrowthPollDecision.StaleGrowth;
            if (!PlayerCharacterRules.NewMaximaArrived(before.Vitals, read.Vitals)) return GrowthPollDecision.SameMaxima;
            return GrowthPollDecision.Accepted;
        }

        public static async Task<GrowthOutcome> RunAsync(
            CharacterDto before,
            double targetPercent,
            Func<PlayerStatsEdit, Task<AdminActionResult>> setStats,
            Func<CancellationToken, Task<CharacterDto?>> readFresh,
            Func<TimeSpan, CancellationToken, Task> delay,
            CancellationToken ct,
            Action<string>? log = null)
        {
            // An unchanged growth returns at once without calling setStats or readFresh.
            if (!PlayerCharacterRules.GrowthChanged(before.Growth, targetPercent))
                return new GrowthOutcome(GrowthOutcomeKind.NothingChanged);

            var shrink = PlayerCharacterRules.IsShrink(before.Growth, targetPercent);
            var label = $"grow {before.Species} {PlayerCharacterRules.GrowthPrefill(before.Growth)} -> " +
                $"{targetPercent.ToString("0.#", Invariant)} %";

            // The growth goes out alone; vitals follow only once the new maxima show up in a read.
            var growthResult = await setStats(PlayerStatsEdit.GrowthOnly(targetPercent));
            if (!growthResult.Success)
            {
                log?.Invoke($"{label}: growth rejected ({Short(growthResult.ErrorCode)})");
                return new GrowthOutcome(GrowthOutcomeKind.GrowthRejected, growthResult.ErrorCode);
            }

            log?.Invoke($"{label}: growth accepted, polling up to {15} x " +
                $"{PlayerCharacterRules.PollInterval.TotalSeconds:0} s" +
                $" (before: {Describe(before)})");

            CharacterDto? after = null;
            // Each attempt waits PollInterval before reading, so no read comes straight after the
            // edit. ReadFailed, StaleGrowth and SameMaxima keep polling; only OtherSpecies ends
            // the loop early with a result.
            for (var attempt = 1; attempt <= 15; attempt++)
            {
                await delay(PlayerCharacterRules.PollInterval, ct);
                var fresh = await readFresh(ct);
                var decision = ClassifyPoll(before, fresh, targetPercent);
                log?.Invoke($"{label}: poll {attempt}/{15} " +
                    $"{Describe(fresh)} -> {DecisionText(decision)}");

                if (decision == GrowthPollDecision.OtherSpecies)
                    return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess, After: fresh,
                        Reason: GrowthPartialReason.DinoChanged, Shrink: shrink);
                if (decision == GrowthPollDecision.Accepted)
                {
                    after = fresh;
                    break;
                }
            }

            // Fifteen polls without an Accepted read: the growth was accepted, but no vitals edit
            // is sent and After stays null.
            if (after is null)
            {
                log?.Invoke($"{label}: new maxima not visible after {15} " +
                    "polls - no vitals sent");
                return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess,
                    Reason: GrowthPartialReason.MaximaPending, Shrink: shrink);
            }

            return await StabilizeAsync(before, after, targetPercent, shrink, label, setStats, readFresh, delay, ct, log);
        }

        private static async Task<GrowthOutcome> StabilizeAsync(
            CharacterDto before,
            CharacterDto after,
            double targetPercent,
            bool shrink,
            string label,
            Func<PlayerStatsEdit, Task<AdminActionResult>> setStats,
            Func<CancellationToken, Task<CharacterDto?>> readFresh,
            Func<TimeSpan, CancellationToken, Task> delay,
            CancellationToken ct,
            Action<string>? log)
        {
            // A null plan means no follow-up can be built from the two vitals snapshots, so
            // nothing further is sent.
            var plan = PlayerCharacterRules.PlanVitalsFollowUp(before.Vitals, after.Vitals);
            if (plan is null)
            {
                log?.Invoke(label + ": no plan (fill ratio before the change unknown) - nothing sent");
                return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess, After: after,
                    Reason: GrowthPartialReason.NoPlan, Shrink: shrink);
            }

            // A rejected follow-up is retried exactly once after FollowUpRetryDelay; if that also
            // fails, the outcome carries the second error code.
            var stabilized = await setStats(plan);
            if (!stabilized.Success)
            {
                log?.Invoke($"{label}: follow-up {DescribePlan(plan)} rejected " +
                    $"({Short(stabilized.ErrorCode)}), one retry in {PlayerCharacterRules.FollowUpRetryDelay.TotalSeconds:0} s");
                await delay(PlayerCharacterRules.FollowUpRetryDelay, ct);
                stabilized = await setStats(plan);
                if (!stabilized.Success)
                {
                    log?.Invoke(label + ": follow-up retry rejected (" + Short(stabilized.ErrorCode) + ") - giving up");
                    return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess, stabilized.ErrorCode, after,
                        Reason: GrowthPartialReason.FollowUpRejected, Shrink: shrink);
                }
            }

            log?.Invoke(label + ": follow-up " + DescribePlan(plan) + " accepted, verifying");
            // Up to three verification reads, each after PollInterval. A failed read, lost growth
            // or unstable vitals lets the loop try again; another species ends it at once.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                await delay(PlayerCharacterRules.PollInterval, ct);
                var fresh = await readFresh(ct);
                // The chain reports the first failing check, in the same order as ClassifyPoll,
                // with VitalsStable taking the place of the maxima comparison.
                var trouble = fresh is null ? "read failed"
                    : !PlayerCharacterRules.SameDino(before, fresh) ? "other species"
                    : !PlayerCharacterRules.GrowthReflected(fresh, targetPercent) ? "growth no longer reflected"
                    : !PlayerCharacterRules.VitalsStable(fresh.Vitals) ? "vitals outside the new maxima"
                    : null;
                log?.Invoke($"{label}: verify {attempt}/{3} " +
                    $"{Describe(fresh)} -> {trouble ?? "stable"}");

                if (trouble is null)
                    return new GrowthOutcome(GrowthOutcomeKind.Success, After: fresh, Shrink: shrink);
                if (trouble == "other species")
                    return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess, After: fresh,
                        Reason: GrowthPartialReason.DinoChanged, Shrink: shrink);
            }

            // All three verify reads failed. After is the earlier accepted read, not the last one
            // taken.
            return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess, After: after,
                Reason: GrowthPartialReason.VerifyFailed, Shrink: shrink);
        }

        /// <summary>
        /// Runs only the stabilizing half: no growth edit is sent, and a single read must already
        /// show the target.
        /// </summary>
        public static async Task<GrowthOutcome> AlignAsync(
            CharacterDto before,
            double targetPercent,
            Func<PlayerStatsEdit, Task<AdminActionResult>> setStats,
            Func<CancellationToken, Task<CharacterDto?>> readFresh,
            Func<TimeSpan, CancellationToken, Task> delay,
            CancellationToken ct,
            Action<string>? log = null)
        {
            var shrink = PlayerCharacterRules.IsShrink(before.Growth, targetPercent);
            var label = $"align {before.Species} {targetPercent.ToString("0.#", Invariant)} %";

            var read = await readFresh(ct);
            var decision = ClassifyPoll(before, read, targetPercent);
            // SameMaxima counts as ready here, as does Accepted, provided MaximaKnown holds for
            // the read's vitals. The null check also justifies the read! further down.
            var alreadyThere = (decision == GrowthPollDecision.Accepted || decision == GrowthPollDecision.SameMaxima)
                && read is not null && PlayerCharacterRules.MaximaKnown(read.Vitals);
            log?.Invoke($"{label}: {Describe(read)} -> {(alreadyThere ? "ready" : DecisionText(decision))}");

            // Any other decision, including ReadFailed and StaleGrowth, maps to StillAdult; only
            // OtherSpecies maps to DinoChanged.
            if (!alreadyThere)
                return new GrowthOutcome(GrowthOutcomeKind.PartialSuccess,
                    Reason: decision == GrowthPollDecision.OtherSpecies
                        ? GrowthPartialReason.DinoChanged : GrowthPartialReason.StillAdult,
                    Shrink: shrink);

            return await StabilizeAsync(before, read!, targetPercent, shrink, label, setStats, readFresh, delay, ct, log);
        }

        /// <summary>
        /// The discard arm covers SameMaxima and any other enum value.
        /// </summary>
        private static string DecisionText(GrowthPollDecision decision) => decision switch
        {
            GrowthPollDecision.Accepted => "accepted",
            GrowthPollDecision.StaleGrowth => "not accepted: stale growth",
            GrowthPollDecision.OtherSpecies => "not accepted: other species",
            GrowthPollDecision.ReadFailed => "not accepted: read failed",
            _ => "not accepted: same maxima",
        };

        private static string Describe(CharacterDto? character)
        {
            if (character is null) return "(no character)";
            var v = character.Vitals;
            // Growth is printed times 100 with one decimal, so 0.456 appears as 45.6%; vitals are
            // rounded to whole numbers.
            return string.Create(Invariant, $"{character.Species} growth={character.Growth * 100:0.0}% " +
                $"health={v.Health:0}/{v.MaxHealth:0} hunger={v.Hunger:0}/{v.MaxHunger:0} thirst={v.Thirst:0}/{v.MaxThirst:0}");
        }

        /// <summary>
        /// Fields the plan leaves null print as '-', and set values keep up to two decimals, e.g.
        /// {health=250, hunger=-, thirst=87.5}.
        /// </summary>
        private static string DescribePlan(PlayerStatsEdit plan) =>
            string.Create(Invariant, $"{{health={plan.Health?.ToString("0.##", Invariant) ?? "-"}, " +
                $"hunger={plan.Hunger?.ToString("0.##", Invariant) ?? "-"}, " +
                $"thirst={plan.Thirst?.ToString("0.##", Invariant) ?? "-"}}}");

        /// <summary>
        /// Codes longer than 120 characters are cut to their first 120 plus ' ...'; a null code
        /// prints '(no code)'.
        /// </summary>
        private static string Short(string? code) =>
            code is { Length: > 120 } ? code[..120] + " ..." : code ?? "(no code)";
    }
}
