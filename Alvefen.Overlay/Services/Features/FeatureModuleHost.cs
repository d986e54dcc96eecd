namespace Alvefen.Overlay.Services.Features;

// Reconciles live module instances with feature truth: a module runs
// (Activate/Deactivate) exactly while at least one of its declared features is
// enabled. The host never computes truth itself; it asks the registry.
public sealed class FeatureModuleHost
{
    /// <summary>
    /// Keyed by Name with ordinal comparison, so two modules sharing a Name are tracked as one.
    /// </summary>
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private readonly OverlayFeatureRegistry _registry;
    private readonly IReadOnlyList<IOverlayFeatureModule> _modules;
    private readonly Action<string, Exception>? _onError;

    public FeatureModuleHost(
        OverlayFeatureRegistry registry,
        IReadOnlyList<IOverlayFeatureModule> modules,
        Action<string, Exception>? onError = null)
    {
        _registry = registry;
        _modules = modules;
        _onError = onError;
    }

    public IReadOnlyCollection<string> ActiveModules => _active;

    public bool IsActive(string moduleName) => _active.Contains(moduleName);

    // Deactivate before Activate so a swapped module frees its slot
    // before the new one acquires it.
    public void Sync()
    {
        // ToList fixes the set before the loop changes _active, which the filter reads.
        foreach (var m in _modules.Where(m => _active.Contains(m.Name) && !Wanted(m)).ToList())
        {
            // State flips before the call, so a Deactivate that throws still counts as stopped and
            // is not retried.
            _active.Remove(m.Name);
            Run(m, m.Deactivate);
        }
        foreach (var m in _modules.Where(m => !_active.Contains(m.Name) && Wanted(m)).ToList())
        {
            // A throwing Activate still counts as active, so later Syncs will not call it again
            // until it is deactivated.
            _active.Add(m.Name);
            Run(m, m.Activate);
        }
    }

    // Deactivates every live instance.
    public void DeactivateAll()
    {
        foreach (var m in _modules.Where(m => _active.Contains(m.Name)).ToList())
        {
            _active.Remove(m.Name);
            Run(m, m.Deactivate);
        }
    }

    /// <summary>
    /// A module with no feature keys is never wanted.
    /// </summary>
    private bool Wanted(IOverlayFeatureModule module) => module.FeatureKeys.Any(_registry.Has);

    private void Run(IOverlayFeatureModule module, Action action)
    {
        // One failing module must not stop the rest. Without an onError handler the exception is
        // dropped.
        try { action(); }
        catch (Exception ex) { _onError?.Invoke(module.Name, ex); }
    }
}
