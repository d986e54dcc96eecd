/*
 * Records describing infrastructure hosts: a short per-host summary and a detailed view with
 * runtime details, a disk list and health. Metric fields are nullable, with a separate nullable
 * MetricsError string alongside them.
 */
namespace Alvefen.Contracts;

public sealed record InfrastructureHostSummaryDto(
    string HostId,
    string DisplayName,
    string Environment,
    bool IsLocal);

public sealed record InfrastructureDiskDto(string Name, long TotalBytes, long FreeBytes);

public sealed record InfrastructureHostDto(
    string HostId,
    string DisplayName,
    string Environment,
    string Hostname,
    string OperatingSystem,
    string RuntimeVersion,
    string? AlvefenVersion,
    DateTimeOffset? LastDeployAt,
    DateTimeOffset ServerTime,
    string ServerTimeZone,
    long? UptimeSeconds,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    IReadOnlyList<InfrastructureDiskDto> Disks,
    InfrastructureHealth Health,
    string? MetricsError);
