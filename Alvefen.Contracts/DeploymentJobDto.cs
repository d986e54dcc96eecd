namespace Alvefen.Contracts;

/// <summary>
/// A queued or running deployment action for one managed service on a host. <see cref="IsActive"/> is a
/// client convenience for the UI (disable actions while a job is queued/running/rolling back).
/// </summary>
public sealed record DeploymentJobDto(
    Guid                            Id,
    string                          HostId,
    ManagedServiceId                Service,
    DeploymentAction                Action,
    string                          RequestedBy,
    DateTimeOffset                  QueuedAt,
    DateTimeOffset?                 StartedAt,
    DateTimeOffset?                 CompletedAt,
    DeploymentJobStatus             Status,
    string                          CurrentStep,
    IReadOnlyList<DeploymentStepDto> Steps,
    int?                            ExitCode,
    string?                         PreviousVersion,
    string?                         TargetVersion,
    string?                         BackupId,
    bool                            RollbackPerformed,
    string?                         Message,
    string?                         Error,
    long?                           DurationMs)
{
    /// <summary>True while the job is queued, running, or rolling back (i.e. actions should be blocked).</summary>
    public bool IsActive => Status is DeploymentJobStatus.Queued or DeploymentJobStatus.Running or DeploymentJobStatus.RollingBack;
}
