/*
 * Positional records carrying server-limit data: a panel visibility flag, per-species population
 * and group caps combined into one mirror update, a status summary, and a per-role garage maximum.
 */
namespace Alvefen.Contracts;

public sealed record SetServerLimitsVisibilityRequestDto(
    bool PanelHidden
);

public sealed record MirrorPopulationSpeciesDto(
    string Species,
    bool Enabled,
    string CapMode,
    int Cap
);

public sealed record MirrorPopulationDto(
    bool Enabled,
    IReadOnlyList<MirrorPopulationSpeciesDto> Species
);

public sealed record MirrorGroupLimitSpeciesDto(
    string Species,
    bool Active,
    int Cap
);

public sealed record MirrorGroupLimitsDto(
    bool Enabled,
    IReadOnlyList<MirrorGroupLimitSpeciesDto> Species
);

/// <summary>
/// Each section carries its own Enabled flag alongside its species list.
/// </summary>
public sealed record ServerLimitsMirrorUpdateDto(
    string AldaDexServerId,
    MirrorPopulationDto Population,
    MirrorGroupLimitsDto GroupLimits
);

/// <summary>
/// Both timestamps are nullable, so a section may report no update time.
/// </summary>
public sealed record ServerLimitsMirrorStatusDto(
    int PopulationSpecies,
    int GroupLimitSpecies,
    DateTimeOffset? PopulationUpdatedAt,
    DateTimeOffset? GroupLimitsUpdatedAt
);

public sealed record MirrorGarageRoleLimitDto(
    string RoleId,
    int Max
);
