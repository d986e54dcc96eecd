/*
 * Switches the overlay to another server, one switch at a time, behind a gate that never waits. A
 * switch first selects the server through the API. It then fetches the bootstrap and loads it into
 * the server context. Branding is reset and reapplied from the bootstrap, and only then is
 * ServerSwitched raised. A generation counter rises on each attempt that gets past the gate, so a
 * caller can pass the generation it saw and get Stale if another switch started since.
 */
using System.Threading;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

public sealed class ServerSwitchCoordinator
{
    private readonly IServerContextApi _api;
    private readonly ServerContext _serverContext;
    private readonly BrandingContext _branding;
    private readonly Action<BootstrapResponseDto> _applyBranding;
    /// <summary>
    /// Switch attempt counter: it is incremented atomically inside the gate and read through
    /// Generation with Volatile.Read.
    /// </summary>
    private int _generation;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ServerSwitchCoordinator(IServerContextApi api, ServerContext serverContext, BrandingContext branding,
        Action<BootstrapResponseDto> applyBranding)
    {
        _api = api;
        _serverContext = serverContext;
        _branding = branding;
        _applyBranding = applyBranding;
    }

    public int Generation => Volatile.Read(ref _generation);

    /// <summary>Nach erfolgreichem Wechsel (Bootstrap + Branding angewendet). Auf dem aufrufenden Kontext (UI-Thread für MainWindow).</summary>
    public event Action<BootstrapResponseDto>? ServerSwitched;

    public async Task<ServerSwitchResult> SwitchAsync(
        Guid serverId,
        string reason,
        CancellationToken ct,
        int? expectedGeneration = null)
    {
        if (_serverContext.Server?.Id == serverId)
            return ServerSwitchResult.AlreadyCurrent;

        // A zero timeout means this never queues: while another switch holds the gate, the call
        // returns InProgress at once.
        if (!await _gate.WaitAsync(0, ct))
            return ServerSwitchResult.InProgress;

        try
        {
            if (expectedGeneration is { } expected && expected != _generation)
                return ServerSwitchResult.Stale;

            // The increment happens before the API call, so the generation changes even when
            // selection is rejected or the bootstrap fails afterwards.
            Interlocked.Increment(ref _generation);

            if (!await _api.SelectServerAsync(serverId, ct))
                return ServerSwitchResult.Rejected;

            var boot = await _api.TryGetBootstrapAsync(ct);
            if (boot.Bootstrap is null)
                return ServerSwitchResult.Failed;

            _serverContext.Load(boot.Bootstrap);
            // Resetting before the apply delegate runs means it starts from defaults, not from the
            // previous server's branding.
            _branding.ResetToDefaults();
            _applyBranding(boot.Bootstrap);
            ServerSwitched?.Invoke(boot.Bootstrap);
            return ServerSwitchResult.Switched;
        }
        finally
        {
            // Released in finally, so every return path and any exception from the API or the
            // handlers frees the gate for the next switch.
            _gate.Release();
        }
    }
}
