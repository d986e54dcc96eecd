/*
 * Declares an immutable record with a managed service's state, names and optional process figures.
 */
namespace Alvefen.Contracts;

public sealed record ManagedServiceStatusDto(
    ManagedServiceId ServiceId,
    string DisplayName,
    string ProcessName,
    string State,
    int? Pm2Id,
    int? Pid,
    long? UptimeMs,
    int? RestartCount,
    long? MemoryBytes,
    double? CpuPercent);
