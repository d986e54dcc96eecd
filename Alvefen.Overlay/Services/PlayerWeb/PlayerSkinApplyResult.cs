/*
 * Reports how a skin apply ended, with an optional job ID and error.
 */
namespace Alvefen.Overlay.Services.PlayerWeb;

public sealed record PlayerSkinApplyResult(
    PlayerSkinApplyOutcome Outcome,
    string? JobId = null,
    string? Error = null)
{
    public bool IsSuccess => Outcome is PlayerSkinApplyOutcome.Done
        or PlayerSkinApplyOutcome.Queued;
}
