using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>A user membership on a server as seen by the owner portal.</summary>
public sealed record OwnerMembershipDto(
    Guid Id,
    string SteamId64,
    Guid ServerId,
    string ServerName,
    string TenantName,
    ServerRole Role,
    bool Active,
    string Source,
    DateTimeOffset? FirstDiscoveredAt,
    DateTimeOffset? LastVerifiedAt,
    bool ManuallyDeactivated);

/// <summary>User detail projection — basic fields plus all memberships.</summary>
public sealed record OwnerUserDetailDto(
    Guid Id,
    string SteamId64,
    string DisplayName,
    bool DiscordLinked,
    DateTimeOffset CreatedAt,
    IReadOnlyList<OwnerMembershipDto> Memberships,
    string? DiscordId = null,
    string? DiscordUsername = null,
    string? DiscordDisplayName = null,
    string? DiscordAvatarUrl = null);

/// <summary>Request body for adding a membership (owner portal).</summary>
public sealed record CreateMembershipRequestDto(
    string SteamId64,
    Guid ServerId,
    ServerRole Role);

/// <summary>Request body for updating a membership (owner portal).</summary>
public sealed record UpdateMembershipRequestDto(
    ServerRole? Role,
    bool? Active);
