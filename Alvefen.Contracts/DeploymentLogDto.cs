namespace Alvefen.Contracts;

/// <summary>
/// The deployment log lines for one managed service on a host. <see cref="TotalLines"/> is the number of
/// lines in the source; <see cref="Truncated"/> is true when not all of them were returned.
/// </summary>
public sealed record DeploymentLogDto(
    IReadOnlyList<string>          Lines,
    int                            TotalLines,
    bool                           Truncated);
