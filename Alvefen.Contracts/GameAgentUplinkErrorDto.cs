namespace Alvefen.Contracts;

/// <summary>
/// Panel → agent. Reply to a malformed frame. The agent logs and ignores; admin retries.
/// </summary>
public sealed record GameAgentUplinkErrorDto(int V, string Type, string Code);
