using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>RCON state buckets reported by the agent.</summary>
public static class GameAgentRconStates
{
    public const string Ok = "ok";
    public const string AuthFailed = "auth_failed";
    public const string Unreachable = "unreachable";
    public const string NoConfig = "no_config";
    public const string Starting = "starting";

    /// <summary>
    /// Ordinal, case-sensitive set, so "OK" is not a member. A new state has to be listed here as
    /// well as declared.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>([Ok, AuthFailed, Unreachable, NoConfig, Starting], StringComparer.Ordinal);
}

/// <summary>
/// Pairing request sent by an agent.
/// </summary>
public sealed record GameAgentPairRequestDto(
    string Code,
    string MachineName,
    string AgentVersion);
