/*
 * Immutable positional records carrying admin account, Discord link, session and invite data, with
 * no logic beyond what records generate.
 */
namespace Alvefen.Contracts;

/// <summary>
/// DiscordUserId and RoleIds default to null, so callers may leave them out, while Roles must be
/// passed.
/// </summary>
public sealed record AdminSummaryDto(
    Guid Id, string Username, string DisplayName, string Email,
    bool IsActive, bool IsPlatformOwner,
    DateTimeOffset? LastLoginAt, string[] Roles,
    string? DiscordUserId = null,
    Guid[]? RoleIds = null);

public sealed record AdminDiscordCodeRequestDto(string Code);

public sealed record AdminDiscordLinkStartDto(string Url);

public sealed record AdminSessionDto(
    Guid Id, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt,
    DateTimeOffset ExpiresAt, string? CreatedIp, bool Current);

/// <summary>
/// Nothing here ties State to AcceptedAt, RevokedAt or ExpiresAt.
/// </summary>
public sealed record AdminInviteDto(
    Guid Id,
    string? DiscordUserId,
    string? DisplayName,
    string[] Roles,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? RevokedAt,
    string State);
