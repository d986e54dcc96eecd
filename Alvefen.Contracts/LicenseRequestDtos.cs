/*
 * Immutable request records for creating a license, editing its name, plan and notes, moving its
 * expiry and grace dates, and setting its server limit.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Features maps each feature key to an on/off flag; the nullable dates, limit and texts may be
/// left out.
/// </summary>
public sealed record CreateLicenseRequestDto(
    Guid TenantId,
    string Name,
    string Plan,
    LicenseStatus Status,
    DateTimeOffset ValidFrom,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    int? ServerLimit,
    IReadOnlyDictionary<string, bool> Features,
    string? Notes,
    string? ExternalReference);

public sealed record UpdateLicenseDetailsRequestDto(
    string Name,
    string Plan,
    string? Notes,
    string? ExternalReference);

public sealed record ExtendLicenseRequestDto(
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil);

public sealed record SetLicenseServerLimitRequestDto(int? ServerLimit);
