namespace Alvefen.Contracts;

/// <summary>
/// Transport shape of the outcome of a deployment start request, with an optional message, detail,
/// the related job and a retry time.
/// </summary>
public sealed record DeploymentStartResultDto(
    DeploymentStartOutcome Outcome,
    string?                Message,
    string?                Detail,
    DeploymentJobDto?      Job,
    DateTimeOffset?        RetryAfter)
{
    /// <summary>True only when the request was accepted and a job was queued.</summary>
    public bool Accepted => Outcome == DeploymentStartOutcome.Queued;
}
