using System;

namespace Alvefen.Contracts;

/// <summary>
/// One row of the owner's My-Tenants invite management list for the
/// invite-tokens. All fields other than `DiscordId`/`Role`/
/// `TenantId`/`Id`/`CreatedAt`/`Status` are nullable so a missing
/// audit row or a missing optional column renders a plain placeholder, never
/// throws.
///
/// `Status` is "Active" (`ClaimedAt` == null AND `RevokedAt` == null) |
/// "Claimed" (`ClaimedAt` != null) | "Revoked" (`RevokedAt` != null).
/// </summary>
public sealed record OwnerDiscordInviteDto(
    Guid Id,
    Guid TenantId,
    string? TenantName,
    string DiscordId,
    CustomerRole Role,
    string? Note,
    string Status,
    DateTimeOffset CreatedAt,
    string? CreatedBy,
    DateTimeOffset? ClaimedAt,
    Guid? ClaimedByUserId,
    DateTimeOffset? RevokedAt);

/// <summary>
/// Request body for create-or-invite-member. `DiscordId` must satisfy
/// `DiscordSnowflake.IsValid` server-side (046 §3 — 17–20 ASCII digits, no
/// leading '0'), validated in integration-service rather than here.
/// </summary>
public sealed record CreateDiscordInviteRequestDto(
    string DiscordId,
    CustomerRole Role,
    string? Note);

/// <summary>
/// Result of create-or-invite-member. `Outcome` is
/// `"activated_existing_member"` (the Discord id matched an already-enrolled
/// member) or `"invite_created"`. `Member` is non-null only for
/// `"activated_existing_member"`; `Invite` is non-null only for
/// `"invite_created"`.
/// </summary>
public sealed record CreateDiscordInviteResultDto(
    string Outcome,
    CustomerMemberDto? Member,
    OwnerDiscordInviteDto? Invite);
