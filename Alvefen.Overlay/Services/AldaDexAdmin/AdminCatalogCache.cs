/*
 * Caches the mutation and species name lists seen on an admin page, keyed by server id and build
 * id, together with a load status and a failure reason. Callers mark loading, then pass the
 * observed page state to Accept, which merges it with any cached set that is still valid. Fail and
 * Invalidate record problems. ValidFor returns null for a different server or a differing build.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AdminCatalogs(
    string ServerId,
    string BuildId,
    IReadOnlyList<string> Mutations,
    IReadOnlyList<string> Species,
    DateTimeOffset ReadAt)
{
    public bool HasMutations => Mutations.Count > 0;
    public bool HasSpecies => Species.Count > 0;
}

/// <summary>
/// One shared catalog per serverId, invalidated on demand.
/// </summary>
public sealed class AdminCatalogCache
{
    public AdminCatalogs? Current { get; private set; }
    public AdminCatalogStatus Status { get; private set; } = AdminCatalogStatus.Unknown;
    public string? FailureReason { get; private set; }

    /// <summary>The cached catalog for serverId, or null when absent or for a stale build.</summary>
    public AdminCatalogs? ValidFor(string serverId, string? buildId)
    {
        var c = Current;
        if (c is null || string.IsNullOrWhiteSpace(serverId) ||
            !string.Equals(c.ServerId, serverId, StringComparison.Ordinal)) return null;
        // A missing build cannot prove staleness; only invalidate when both exist.
        if (buildId is not null && c.BuildId is not null &&
            !string.Equals(c.BuildId, buildId, StringComparison.Ordinal)) return null;
        return c;
    }

    public void MarkLoading() => Status = AdminCatalogStatus.Loading;

    /// <summary>Records what was actually observed on-page, partly falling back to the known-good set.</summary>
    public void Accept(string serverId, string? buildId, PlayerAdminPageState page)
    {
        // The cached set serves only as a fallback for the same server and a matching build; for
        // example, if the page lists no mutations, the previously cached mutations are kept.
        var existing = ValidFor(serverId, buildId);
        var mutations = page.MutationCatalog.Count > 0 ? page.MutationCatalog : (existing?.Mutations ?? Array.Empty<string>());
        var species = page.GarageSpecies.Count > 0 ? page.GarageSpecies : (existing?.Species ?? Array.Empty<string>());
        // Current is replaced even when both lists are empty. A null buildId is stored as null,
        // and ValidFor tolerates that.
        Current = new AdminCatalogs(serverId, buildId!, mutations, species, DateTimeOffset.UtcNow);
        if (mutations.Count == 0 && species.Count == 0)
        {
            Fail("component not found: neither PlayerGarageCard nor LiveMutationEditor delivered a catalog");
            return;
        }
        Status = AdminCatalogStatus.Ready;
        // At most one list can be empty here, because the both-empty case returned above. The
        // reason names the missing list, and null means both lists are present.
        FailureReason = species.Count == 0
            ? "catalog missing: species (PlayerGarageCard)"
            : mutations.Count == 0 ? "catalog missing: mutations (LiveMutationEditor/PlayerGarageCard)" : null;
    }

    public void Fail(string reason)
    {
        Status = AdminCatalogStatus.Failed;
        FailureReason = reason;
    }

    public void Invalidate(string reason)
    {
        // Clearing Current makes ValidFor return null, so the next Accept has no fallback lists.
        Current = null;
        Status = AdminCatalogStatus.Unknown;
        FailureReason = reason;
    }
}
