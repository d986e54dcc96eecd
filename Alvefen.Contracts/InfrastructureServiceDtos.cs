namespace Alvefen.Contracts;

/// <summary>
/// Lifecycle + health + detail row for one managed service on /admin/infrastructure.
/// API-owned metadata (display name, process-name prefix, supervisor) is presented
/// alongside live process-centric telemetry; fields that may be missing
/// (uptime, version) are nullable, and a separate note travels with each row.
/// Restart eligibility is carried on the row so the UI does not have to
/// re-derive it.
/// </summary>
public sealed record InfrastructureServiceDto(
    ManagedServiceId ServiceId,
    string DisplayName,
    string ProcessName,
    string Supervisor,
    string ProcessState,
    InfrastructureHealth Health,
    string HealthSummary,
    int? Pid,
    DateTimeOffset? StartedAt,
    long? UptimeMs,
    int? RestartCount,
    double? CpuPercent,
    long? MemoryBytes,
    IReadOnlyList<int> Ports,
    int? ResponseTimeMs,
    string? Version,
    DateTimeOffset? DeployedAt,
    IReadOnlyList<InfrastructureCheckDto> Checks,
    bool CanRestart,
    string? RestartUnavailableReason,
    DateTimeOffset? RestartAvailableAt,
    bool RestartInterruptsAdminSession,
    string Note)
{
    /// <summary>
    /// Whether the operator may deploy this service.
    /// </summary>
    public bool CanDeploy { get; init; }

    /// <summary>Operator-visible reason when <see cref="CanDeploy"/> is false.</summary>
    public string? DeployUnavailableReason { get; init; }

    /// <summary>Optional cool-down timestamp when a deploy is throttled by policy.</summary>
    public DateTimeOffset? DeployAvailableAt { get; init; }

    /// <summary>
    /// Whether the service maintains a known-good binary/config snapshot the
    /// operator can roll back to.
    /// </summary>
    public bool CanRollback { get; init; }

    /// <summary>
    /// True when the API registry marks this service as observation-only for
    /// non-outage lifecycle actions.
    /// </summary>
    public bool MonitorOnly { get; init; }

    /// <summary>Short operator reason when <see cref="MonitorOnly"/> is true.</summary>
    public string? MonitorOnlyReason { get; init; }
}

/// <summary>
/// Lightweight sub-result that the API surfaces per service so the table can
/// show why the rolled-up health is degraded.
/// </summary>
public sealed record InfrastructureCheckDto(
    string Key,
    string Label,
    InfrastructureHealth Result,
    string? Detail);
