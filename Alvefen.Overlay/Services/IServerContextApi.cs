namespace Alvefen.Overlay.Services;

/// <summary>The two API calls a server switch needs: select the server, then fetch its bootstrap.</summary>
public interface IServerContextApi
{
    Task<bool> SelectServerAsync(Guid serverId, CancellationToken ct);
    Task<BootstrapFetchResult> TryGetBootstrapAsync(CancellationToken ct);
}
