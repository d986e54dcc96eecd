/*
 * Immutable records for customer server administration: admin lists split into owners and
 * candidates, customer members with role, activity and timestamps, add and update requests for a
 * member, and suggested members with their server names.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record CustomerServerAdminDto(
    Guid UserId,
    string DisplayName,
    string SteamId64)
{
    /// <summary>
    /// Settable only through an object initializer; it stays false unless set there.
    /// </summary>
    public bool SteamVerified { get; init; }
}

public sealed record CustomerServerAdminsDto(
    IReadOnlyList<CustomerServerAdminDto> Owners,
    IReadOnlyList<CustomerServerAdminDto> Candidates);

public sealed record CustomerMemberDto(
    Guid Id,
    Guid UserId,
    string SteamId64,
    string DisplayName,
    string DiscordName,
    CustomerRole Role,
    bool Active,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public string? DiscordDisplayName { get; init; }

    public bool DiscordVerified { get; init; }
}

public sealed record AddCustomerMemberRequestDto(
    string SteamId64,
    CustomerRole Role);

/// <summary>
/// Both fields are nullable, so a request can carry either one, both or neither.
/// </summary>
public sealed record UpdateCustomerMemberRequestDto(
    CustomerRole? Role,
    bool? Active);

public sealed record SuggestedCustomerMemberDto(
    Guid UserId,
    string SteamId64,
    string DisplayName,
    IReadOnlyList<string> ServerNames)
{
    public string? DiscordDisplayName { get; init; }
}
