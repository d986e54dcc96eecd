/*
 * Immutable records carrying a Discord guild snapshot; the guild record nests read-only lists of
 * channel and role records, so one value holds the whole snapshot.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record DiscordSnapshotChannel(
    string Id,
    string Name,
    string Type,
    string ParentId,
    int Position,
    bool BotCanView,
    bool BotCanSend,
    bool BotCanEmbed,
    bool BotCanManageMessages);

public sealed record DiscordSnapshotRole(
    string Id,
    string Name,
    int Color,
    int Position,
    bool Managed,
    bool IsBotRole,
    bool Mentionable);

public sealed record DiscordGuildSnapshotDto(
    string GuildId,
    string Name,
    string IconUrl,
    bool BotInGuild,
    bool BuiltInProfile,
    DiscordBotGuildPermissions Permissions,
    IReadOnlyList<DiscordSnapshotChannel> Channels,
    IReadOnlyList<DiscordSnapshotRole> Roles);

/// <summary>
/// One keyed check result, with Ok as its pass flag and Label and Hint as its text.
/// </summary>
public sealed record CustomerBotPermissionCheckDto(
    string Key,
    string Label,
    bool Ok,
    string Hint);
