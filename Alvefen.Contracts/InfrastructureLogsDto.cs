namespace Alvefen.Contracts;

/// <summary>Recent log lines for one managed service (bounded; the agent clamps line count).</summary>
/// <param name="ServiceId">Managed service identity.</param>
/// <param name="Stream">Which log source.</param>
/// <param name="RequestedLines">Line count the agent was asked for (server clamps to its cap).</param>
/// <param name="Lines">Recent log lines, oldest first.</param>
/// <param name="Truncated">True when the stream exceeded the returned window.</param>
/// <param name="Note">
/// "" normally; otherwise why the stream is empty / partial (e.g. "not tracked", "observer,
/// not tracked (no admin rights)", "readonly, access denied" for the ARK RCON log).
/// </param>
public sealed record InfrastructureLogsDto(
    ManagedServiceId ServiceId,
    InfrastructureLogStream Stream,
    int RequestedLines,
    System.Collections.Generic.IReadOnlyList<string> Lines,
    bool Truncated,
    string Note);

/// <summary>Result of an operator service-lifecycle mutation (restart / force-recreate).</summary>
/// <param name="Outcome">Outcome of the action.</param>
/// <param name="Message">Operator-facing one-liner (rich HTML for lifecycle outcomes — escape on send).</param>
/// <param name="Detail">Technical detail / raw agent error; <c>""</c> when none.</param>
/// <param name="RetryAt">
/// When <c>Outcome</c> is <c>Deferred</c> / <c>Rescheduled</c>, the UTC instant the deferred
/// transition is now scheduled for; otherwise <c>null</c>.
/// </param>
public sealed record InfrastructureActionResultDto(
    InfrastructureActionOutcome Outcome,
    string Message,
    string Detail,
    System.DateTimeOffset? RetryAt)
{
    /// <summary>Convenience: the action reached its target (executed now or already converged).</summary>
    public bool Accepted =>
        Outcome is InfrastructureActionOutcome.AlreadyMatchesTarget or InfrastructureActionOutcome.Executed
            or InfrastructureActionOutcome.Converged or InfrastructureActionOutcome.Executing;
}

/// <summary>One recent operator infrastructure-admin event (bounded, in-memory, local to this server process).</summary>
/// <param name="Timestamp">Event time (UTC).</param>
/// <param name="Action">Action token (e.g. <c>service.restart</c>, <c>deployment.check-latest</c>).</param>
/// <param name="Actor">Operator SteamID64 (resolved when available) or a display token.</param>
/// <param name="Service">Scope / resource (a service or dependency key, e.g. <c>cluster-master</c>, <c>catalog</c>).</param>
/// <param name="Result">Outcome token; see <c>IngameAdminOutcomes</c>.</param>
/// <param name="Summary">One-line detail.</param>
public sealed record InfrastructureEventDto(
    System.DateTimeOffset Timestamp,
    string Action,
    string Actor,
    string Service,
    string Result,
    string Summary);

/// <summary>
/// Stable infrastructure-admin event <c>Result</c> tokens.
/// </summary>
public static class IngameAdminOutcomes
{
    /// <summary>An elevation was granted.</summary>
    public const string Granted = "Granted";
    /// <summary>An elevation was revoked / expired / the operator logged out.</summary>
    public const string Revoked = "Revoked";
    /// <summary>
    /// An infrastructure detail was blocked because the viewer lacks the required privilege level;
    /// the player response is the generic not-visible message regardless.
    /// </summary>
    public const string NotVisible = "NotVisible";
    /// <summary>Wrong or missing code, or the short-lived session was reset — the invalid-code displayed status.</summary>
    public const string Rejected = "Rejected";
    /// <summary>An action failed through the agent or unexpected server path.</summary>
    public const string Failed = "Failed";

    /// <summary>Every known result token.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> All =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            Granted,
            Revoked,
            NotVisible,
            Rejected,
            Failed,
        };
}
