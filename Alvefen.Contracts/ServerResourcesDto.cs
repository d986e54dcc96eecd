/*
 * Holds server CPU percent and memory in megabytes, each nullable.
 */
namespace Alvefen.Contracts;

public sealed record ServerResourcesDto(
    double? CpuPercent,
    int? MemoryUsedMb,
    int? MemoryTotalMb);
