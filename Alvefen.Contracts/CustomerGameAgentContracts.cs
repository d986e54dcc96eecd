namespace Alvefen.Contracts;

/// <summary>Customer-facing pairing state. Never exposes raw credentials or RCON values.</summary>
public sealed record CustomerGameAgentDto(
    bool Paired,
    bool Online,
    bool LiveData,
    string? MachineName,
    string? AgentVersion,
    DateTimeOffset? PairedAt,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? LastSampleAt,
    string RconState,
    int? Players,
    string? LatestVersion,
    bool UpdateAvailable,
    string? InstallerUrl,
    string? InstallerSha256,
    GameAgentIngameAdminStatusDto? IngameAdmins = null,
    GameAgentGameProcessStatusDto? GameProcess = null);

/// <summary>One-time customer pairing code for the portable dedicated-server companion.</summary>
public sealed record CustomerGameAgentPairingCodeDto(string Code, DateTimeOffset ExpiresAt);
