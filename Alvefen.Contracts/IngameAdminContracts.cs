namespace Alvefen.Contracts;

/// <summary>Outcome of a /enable or /disable command.</summary>
public sealed record IngameAdminResultDto(
    bool Enabled,
    bool? Previous,
    string Outcome,
    string? Error = null);

/// <summary>Agent ack of an IngameAdmin result push (or a migration-phase action).</summary>
public sealed record IngameAdminResultAckDto(string AuditAction, bool? IngameAdmin);

/// <summary>
/// The agent's read of the board's game.ini admins, projected
/// onto AlvefenMember identities with the AldaDex-recommended resolution.
/// </summary>
public sealed record IngameAdminMigrationEntryDto(
    string? SteamIdHint,
    IReadOnlyList<string> Sources,
    string? MemberId,
    string? MemberName,
    bool? AldaDexIngameAdmin,
    bool AldaDexViaPerms,
    string Recommendation);

public sealed record IngameAdminMigrationDto(
    bool GameIniRead,
    string? GameIniNote,
    IReadOnlyList<IngameAdminMigrationEntryDto> Entries,
    DateTimeOffset? MirrorSyncedAt);

/// <summary>§11 manual-admin list entry (fetched on demand, not stored).</summary>
public sealed record IngameAdminManualEntryDto(
    string SteamId64,
    string? DisplayName,
    DateTimeOffset AddedAt,
    string AddedBy,
    bool Written,
    bool FromAldaDex);

public sealed record IngameAdminManualListDto(
    IReadOnlyList<IngameAdminManualEntryDto> Entries,
    int Max,
    bool AgentPaired,
    bool Writable = false);
