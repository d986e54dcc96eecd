/*
 * Search response wrapping a read-only list of players, each with a reference, a name, and InGroup
 * and Invited flags.
 */
namespace Alvefen.Contracts;

public sealed record PlayerGroupSearchResultDto(
    string PlayerRef,
    string Name,
    bool InGroup,
    bool Invited);

public sealed record PlayerGroupSearchResponseDto(
    IReadOnlyList<PlayerGroupSearchResultDto> Players);
