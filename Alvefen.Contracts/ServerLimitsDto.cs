/*
 * Records describing per-species limits and server status; the response pairs a species list with
 * flags saying which data sources were available, and a separate record reports panel visibility
 * and whether it may be managed.
 */
namespace Alvefen.Contracts;

public sealed record OverlayMutationsDto(
    IReadOnlyList<string> Active,
    IReadOnlyList<string> Parent,
    IReadOnlyList<string> ElderA,
    IReadOnlyList<string> ElderB);

public sealed record SpeciesLimitDto(
    string Species,
    int? Alive,
    bool? Unlimited,
    int? Cap,
    string Status,
    string? CapMode = null,
    bool? Locked = null,
    string? GroupRule = null,
    int? GroupCap = null);

public sealed record ServerLimitsResponseDto(
    DateTimeOffset UpdatedAt,
    bool PopulationAvailable,
    bool LiveCountsAvailable,
    bool GroupLimitsAvailable,
    int? PlayersOnline,
    IReadOnlyList<SpeciesLimitDto> Species,
    bool? PopulationEnabled = null,
    bool? GroupLimitsEnabled = null,
    DateTimeOffset? PopulationConfigUpdatedAt = null,
    DateTimeOffset? GroupLimitsConfigUpdatedAt = null,
    bool PanelHidden = false)
{
    /// <summary>
    /// Builds a response with an empty species list, a null player count and all three availability
    /// flags false, marked hidden; the optional config fields stay null.
    /// </summary>
    public static ServerLimitsResponseDto Hidden(DateTimeOffset now)
        => new(
            now,
            false,
            false,
            false,
            null,
            Array.Empty<SpeciesLimitDto>(),
            PanelHidden: true);
}

public sealed record ServerLimitsVisibilityDto(
    bool PanelHidden,
    DateTimeOffset? ChangedAt,
    bool CanManage);
