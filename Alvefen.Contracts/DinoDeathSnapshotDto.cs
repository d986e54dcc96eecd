namespace Alvefen.Contracts;

/// <summary>
/// Metadata for one death snapshot of a dino character: species, growth,
/// skill lists, source, capture/death timestamps, status and restore
/// details.
/// </summary>
public sealed record DinoDeathSnapshotDto(
    Guid Id,
    string? Species,
    string? Gender,
    double Growth,
    IReadOnlyList<string> Active,
    IReadOnlyList<string> Parent,
    IReadOnlyList<string> ElderA,
    IReadOnlyList<string> ElderB,
    bool? IsPrimeElder,
    bool? PrimeEligible,
    bool HasSkin,
    string Source,
    DateTimeOffset CapturedAt,
    DateTimeOffset DeathAt,
    string? DeathCause,
    string Status,
    DateTimeOffset? RestoredAt,
    string? FailureReason);

/// <summary>
/// List of death snapshots together with a flag telling whether a restore
/// is currently possible.
/// </summary>
public sealed record DinoDeathSnapshotsDto(
    IReadOnlyList<DinoDeathSnapshotDto> Snapshots,
    bool CanRestore);
