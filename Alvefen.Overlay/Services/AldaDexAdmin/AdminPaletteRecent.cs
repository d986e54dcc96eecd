/*
 * Keeps the ids of recently used palette entries, newest first, with no duplicates and at most
 * MaxRecent items. All reads and writes hold the lock on _gate.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed class AdminPaletteRecent
{
    private readonly List<string> _ids = new();
    private readonly object _gate = new();

    public IReadOnlyList<string> Ids
    {
        // Returns a copy, so callers can enumerate it while Remember runs.
        get { lock (_gate) return _ids.ToList(); }
    }

    public void Remember(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_gate)
        {
            // Removing first moves an existing id to the front instead of storing it twice.
            _ids.Remove(id);
            _ids.Insert(0, id);
            if (_ids.Count > AdminCommandPalette.MaxRecent)
                _ids.RemoveRange(AdminCommandPalette.MaxRecent, _ids.Count - AdminCommandPalette.MaxRecent);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _ids.Clear();
        }
    }
}
