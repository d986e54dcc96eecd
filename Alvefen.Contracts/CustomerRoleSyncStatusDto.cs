/*
 * Immutable records report customer role sync state: a per-bot snapshot of guild, role, permission
 * checks, last run and counts, nested inside an owner-level view.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record CustomerRoleSyncStatusDto(
    bool Enabled,
    string? GuildId,
    string? GuildName,
    string? RoleId,
    string? RoleName,
    bool CanManageRoles,
    bool RoleBelowBot,
    bool MembersIntentActive,
    DateTimeOffset? LastRunAt,
    string? LastOutcome,
    string? LastMessage,
    int Customers,
    int Granted,
    int Added,
    int Removed,
    int Failed,
    IReadOnlyList<string> Problems);

/// <summary>
/// Bot is nullable, so this view can be built without any per-bot snapshot.
/// </summary>
public sealed record OwnerCustomerRoleStatusDto(
    bool BotConfigured,
    bool BotReachable,
    string? PlatformGuildId,
    int ExpectedCustomers,
    CustomerRoleSyncStatusDto? Bot);
