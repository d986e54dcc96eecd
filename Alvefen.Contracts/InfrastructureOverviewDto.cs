namespace Alvefen.Contracts;

/// <summary>One infrastructure dependency (docker, a database, a volume, …) backing services on this host.</summary>
/// <param name="Key">Stable dependency key (e.g. <c>docker</c>, <c>mariadb</c>, <c>arango</c>, <c>ark-pvc</c>).</param>
/// <param name="Label">Display label.</param>
/// <param name="Health">Aggregate health of this dependency.</param>
/// <param name="Detail">One-line detail (version, state, capacity, …); <c>""</c> when unknown.</param>
public sealed record InfrastructureDependencyDto(
    string Key,
    string Label,
    InfrastructureHealth Health,
    string Detail);

/// <summary>
/// Status snapshot of the current host node (Host Infrastructure surface): the surviving-host
/// identity + load, the master-hosted services/processes/containers, and the infrastructure
/// dependencies. Returned by the player read <c>GetInfrastructureOverview</c>.
/// </summary>
public sealed record InfrastructureOverviewDto(
    InfrastructureHostDto Host,
    System.Collections.Generic.IReadOnlyList<InfrastructureServiceDto> Services,
    System.Collections.Generic.IReadOnlyList<InfrastructureDependencyDto> Dependencies,
    System.DateTimeOffset GeneratedAt)
{
    /// <summary>Advisory preview of tracked app updates (release versus configured image refs); null until catalog resolve finishes.</summary>
    public InfrastructureDeploymentsDto? Deployments { get; init; }
}
