/*
 * Immutable records hold chat-log, log-feed and killfeed settings. The page-state record bundles
 * the chat-log settings and feeds with DiscordRef lists of channels and threads.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record ChatLogConfig(
    bool Enabled,
    IReadOnlyList<string> Modes);

/// <summary>
/// Each feed pairs one channel id with a list of type strings and an embed flag.
/// </summary>
public sealed record LogsFeed(
    string Id,
    string ChannelId,
    IReadOnlyList<string> Types,
    bool UseEmbed);

public sealed record LogsConfigPageState(
    ChatLogConfig ChatLog,
    IReadOnlyList<LogsFeed> Feeds,
    IReadOnlyList<DiscordRef> Channels,
    IReadOnlyList<DiscordRef> Threads);

public sealed record KillfeedConfig(
    bool Enabled,
    bool WebEnabled,
    bool AllowNoRole,
    bool HideIdentities,
    IReadOnlyList<string> RoleIds,
    double MinGrowth,
    string ChannelId,
    bool UseEmbed,
    IReadOnlyList<string> ExcludedSteamIds);
