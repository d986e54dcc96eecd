namespace Alvefen.Contracts;

/// <summary>What a deployment job does; on the runner wire see <see cref="DeploymentRunnerActions"/>.</summary>
public enum DeploymentAction
{
    Deploy = 0,

    DryRun = 1,

    Rollback = 2,
}

/// <summary>Lifecycle of a deployment job.</summary>
public enum DeploymentJobStatus
{
    Queued = 0,

    Running = 1,

    Succeeded = 2,

    Failed = 3,

    RollingBack = 4,

    RolledBack = 5,
}

/// <summary>Lifecycle of one step of a deployment job.</summary>
public enum DeploymentStepState
{
    Pending = 0,

    Running = 1,

    Succeeded = 2,

    Failed = 3,
}

/// <summary>Answer to a deployment start request; only <see cref="Queued"/> accepts it.</summary>
public enum DeploymentStartOutcome
{
    Queued = 0,

    AlreadyRunning = 1,

    RateLimited = 2,

    RunnerUnavailable = 3,

    Disabled = 4,

    InvalidRequest = 5,
}
