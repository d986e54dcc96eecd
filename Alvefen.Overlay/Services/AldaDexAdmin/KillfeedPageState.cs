/*
 * Immutable snapshot pairing a killfeed configuration with lists of role, channel and thread
 * references.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record KillfeedPageState(
    KillfeedConfig Config,
    IReadOnlyList<DiscordRef> Roles,
    IReadOnlyList<DiscordRef> Channels,
    IReadOnlyList<DiscordRef> Threads);
