/*
 * Immutable records carrying garage error details, stored skin presets, and the request for
 * creating a preset; they hold data only.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Every field except Kind defaults to null, so an instance can carry any subset of the details.
/// </summary>
public sealed record GarageErrorDetailsDto(
    string Kind,
    string? Action = null,
    string? CooldownType = null,
    string? Metric = null,
    string? Comparison = null,
    double? Required = null,
    double? Actual = null,
    int? Used = null,
    int? Max = null,
    string? ServerReason = null,
    double? CurrentGrowthPct = null,
    double? CurrentHealthPct = null,
    int? WaitedSeconds = null,
    int? ParkDelaySeconds = null,
    int? MinDistanceM = null,
    int? Cost = null);

/// <summary>
/// Record equality compares Colors by reference, not by its entries.
/// </summary>
public sealed record SkinPresetDto(
    Guid Id,
    string Name,
    string Species,
    IReadOnlyDictionary<string, string> Colors,
    bool ApplySupported,
    DateTimeOffset UpdatedAt,
    int? Variation = null,
    int? Pattern = null,
    int? Theme = null);

/// <summary>
/// Has the same fields as SkinPresetDto minus Id, ApplySupported and UpdatedAt.
/// </summary>
public sealed record CreateSkinPresetRequestDto(
    string Name,
    string Species,
    IReadOnlyDictionary<string, string> Colors,
    int? Variation = null,
    int? Pattern = null,
    int? Theme = null);
