/*
 * Sets a character's prime eligibility through a caller-supplied delegate, then confirms it by
 * reading the character back until the flag matches or five polls pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin
{
    public sealed record PrimeOutcome(
        PrimeOutcomeKind Kind,
        string? ErrorCode = null,
        CharacterDto? After = null);

    public static class PrimeEligibleWorkflow
    {
        public static async Task<PrimeOutcome> RunAsync(
            bool target,
            Func<bool, Task<AdminActionResult>> setEligible,
            Func<CancellationToken, Task<CharacterDto?>> readFresh,
            Func<TimeSpan, CancellationToken, Task> delay,
            CancellationToken ct)
        {
            var result = await setEligible(target);
            if (!result.Success) return new PrimeOutcome(PrimeOutcomeKind.Rejected, result.ErrorCode, null);

            // Each of the five attempts waits PollInterval first; null reads and mismatches just
            // continue.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                await delay(PlayerCharacterRules.PollInterval, ct);
                var fresh = await readFresh(ct);
                if (fresh is not null && fresh.Prime.Eligible == target)
                    return new PrimeOutcome(PrimeOutcomeKind.Confirmed, After: fresh);
            }

            // The edit was accepted, but no read within five polls showed the target, so no
            // character is returned.
            return new PrimeOutcome(PrimeOutcomeKind.NotYetVisible);
        }
    }
}
