using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// In-game admin write status as reported by the agent.
/// </summary>
public sealed record GameAgentIngameAdminStatusDto(
    bool Paired,
    bool Connected,
    bool Supported,
    int Desired,
    int Present,
    int Manual,
    int NoSteamLink,
    IReadOnlyList<string> NoSteamLinkNames,
    bool Applied,
    bool PendingRestart,
    string Error,
    DateTimeOffset? ReportedAt);
