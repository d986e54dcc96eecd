using System.Text.Json;

namespace Alvefen.Contracts;

/// <summary>Outcome code of one infrastructure action attempt.</summary>
public enum InfrastructureActionOutcome
{
    Restarted = 0,

    Scheduled = 1,

    CooldownActive = 2,

    AlreadyInProgress = 3,

    ConfigurationInvalid = 4,

    NotSupported = 5,

    SupervisorUnavailable = 6,

    Failed = 7,

    Validated = 8,

    Reloaded = 9,

    AlreadyMatchesTarget = 10,

    Executed = 11,

    Converged = 12,

    Executing = 13
}

/// <summary>Connection-derived health of a managed service.</summary>
public enum InfrastructureHealth
{
    Unknown = 0,

    Healthy = 1,

    Degraded = 2,

    Unhealthy = 3,

    Stopped = 4
}

/// <summary>Selector for an infrastructure log tail output stream.</summary>
public enum InfrastructureLogStream
{
    Output = 0,

    Error = 1
}
