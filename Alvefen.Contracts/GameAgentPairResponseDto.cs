namespace Alvefen.Contracts;

/// <summary>
/// 200 response of POST /api/gameagent/pair. Agent persists the token into config.json and
/// opens uplink.ws with it. <see cref="UplinkUrl"/> is optional — when present it overrides the
/// URL the agent dialled (e.g. token from a different code path, or a base URL the agent didn't
/// know about).
/// </summary>
public sealed record GameAgentPairResponseDto(
    Guid AgentId,
    Guid ServerId,
    string ServerName,
    string Token,
    string? UplinkUrl);
