/*
 * Drives one window per status HUD item on the primary screen. The constructor builds each item's
 * badges and its window, and every item starts visible at offset (0,0). Layout lives in _items as
 * a visibility flag and an offset from the item's anchor. ApplyLayout replaces that state and
 * calls Reposition, which pushes the screen, size and offsets into every window and then lets
 * SyncWindows show or hide each one. Windows check placement through CanPlace, and their Committed
 * event stores the new offset and raises ItemMoved. After Close, Reposition and SyncWindows return
 * at once.
 */
using System.Linq;
using System.Windows;
using Alvefen.Overlay.Models;

namespace Alvefen.Overlay.StatusHud;

internal sealed class StatusHudOverlay
{
    /// <summary>
    /// Holds the badges of every item, keyed by node key rather than by item. Update and the test
    /// accessors look badges up here.
    /// </summary>
    private readonly Dictionary<string, StatusHudBadge> _badges = new();
    private readonly Dictionary<string, StatusHudItemWindow> _windows = new();
    /// <summary>
    /// Every key in StatusHudItems.Keys gets an entry in the constructor, so later code indexes
    /// this map without checking.
    /// </summary>
    private readonly Dictionary<string, (bool Visible, Vector Offset)> _items = new();
    private string _size = "normal";
    private bool _showValues = true;
    private bool _editMode;
    /// <summary>
    /// This is set by Show and Hide. _closed is set only by Close and is never cleared.
    /// </summary>
    private bool _shown;
    private bool _closed;

    /// <summary>
    ///     Fires when an item has been moved to a new spot, Vector being its
    ///     offset from its anchor.
    /// </summary>
    public event Action<string, Vector>? ItemMoved;

    public StatusHudOverlay(Func<string, string> label)
    {
        foreach (var item in StatusHudItems.Keys)
        {
            var nodes = StatusHudItems.NodesOf(item)
                .Select(StatusHudGeometry.Get)
                .Select(n => (node: n, badge: StatusHudStyle.BadgeFor(n))).ToList();

            foreach (var (n, badge) in nodes)
            {
                // An entry with the same node key is overwritten, so only the last badge built for
                // a key is kept.
                _badges[n.Key] = badge;
            }

            var window = new StatusHudItemWindow(item, nodes, label(item))
            {
                CanPlace = (key, offset) => IsFree(key, offset)
            };
            window.Committed += (key, offset) =>
            {
                // Keeps the existing visibility flag and only replaces the offset. A key with no
                // entry counts as visible.
                _items[key] = (!_items.TryGetValue(key, out var s) || s.Visible, offset);
                ItemMoved?.Invoke(key, offset);
            };
            _windows[item] = window;
            _items[item] = (true, new Vector(0, 0));
        }
    }

    /// <summary>
    /// Compares the proposed offset with every other visible item. It uses each window's Offset
    /// property, not the offset stored in _items.
    /// </summary>
    private bool IsFree(string item, Vector offset) =>
        !StatusHudItems.Collides(item, offset, _items
            .Where(i => i.Key != item && i.Value.Visible)
            .Select(i => (i.Key, _windows[i.Key].Offset)));

    /// <summary>
    /// This is true only between Show and Hide, and never after Close.
    /// </summary>
    public bool IsVisible => _shown && !_closed;
    public bool EditMode => _editMode;
    public string HudSize => _size;

    public void ApplyLayout(string size, bool showValues,
        IReadOnlyDictionary<string, StatusHudItemState>? items)
    {
        _size = StatusHudLayout.NormalizeSize(size);
        _showValues = showValues;
        foreach (StatusHudBadge badge in _badges.Values)
        {
            badge.ShowValue = showValues;
        }

        foreach (string key in StatusHudItems.Keys)
        {
            // Items missing from the saved map, or all items when the map is null, fall back to
            // visible at (0,0), as on a fresh overlay.
            StatusHudItemState? saved = items is not null && items.TryGetValue(key, out StatusHudItemState? s) ? s : null;
            _items[key] = (saved?.Visible ?? true,
                saved is not null ? new Vector(saved.X, saved.Y) : new Vector(0, 0));
        }

        // Besides refitting the windows, this also applies the new visibility flags through
        // SyncWindows.
        Reposition();
    }

    /// <summary>Re-fits every item to the current screen and size, and their anchors.</summary>
    public void Reposition()
    {
        if (_closed)
        {
            return;
        }

        Rect screen = Screen();
        foreach ((string key, StatusHudItemWindow window) in _windows)
        {
            window.ApplyLayout(screen, _size, _items[key].Offset);
        }

        SyncWindows();
    }

    public void Show()
    {
        _shown = true;
        SyncWindows();
    }

    public void Hide()
    {
        _shown = false;
        SyncWindows();
    }

    public void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        foreach (StatusHudItemWindow window in _windows.Values)
        {
            window.SetEditMode(enabled);
        }
    }

    public void Close()
    {
        _closed = true;
        foreach (StatusHudItemWindow window in _windows.Values)
        {
            window.Close();
        }
    }

    /// <summary>Shows exactly the items this overlay is showing, hides the others.</summary>
    private void SyncWindows()
    {
        if (_closed)
        {
            return;
        }

        foreach ((string key, StatusHudItemWindow window) in _windows)
        {
            // A window is wanted only while the overlay is shown and its own item is visible. For
            // example, hiding one item while the overlay is shown hides just that window.
            bool want = _shown && _items[key].Visible;
            if (want && !window.IsVisible)
            {
                window.Show();
                // The current edit mode is applied again each time a window is shown.
                window.SetEditMode(_editMode);
            }
            else if (!want && window.IsVisible)
            {
                window.Hide();
            }
        }
    }

    public void Update(StatusHudValues values)
    {
        // Vitals share VitalsStale and nutrients share NutrientsStale. A null Nutrients passes
        // null to all three nutrient badges. A node key the constructor did not create throws
        // KeyNotFoundException.
        _badges["stamina"].Set(values.Stamina, values.VitalsStale);
        _badges["hunger"].Set(values.Hunger, values.VitalsStale);
        _badges["thirst"].Set(values.Thirst, values.VitalsStale);
        _badges["health"].Set(values.Health, values.VitalsStale);
        _badges["growth"].Set(values.Growth, values.VitalsStale);
        _badges["carb"].Set(values.Nutrients?.Carb, values.NutrientsStale);
        _badges["protein"].Set(values.Nutrients?.Protein, values.NutrientsStale);
        _badges["lipid"].Set(values.Nutrients?.Lipid, values.NutrientsStale);
    }

    /// <summary>The whole primary screen.</summary>
    internal static Rect Screen() => new(0, 0,
        SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

    // For the tests.
    internal string[] Shown =>
        new[] { "stamina", "hunger", "thirst", "health", "growth", "carb", "protein", "lipid" }
            .Select(k => _badges[k].ValueText)
            .ToArray();
    /// <summary>
    /// Reading only the stamina badge is enough, because ApplyLayout gives every badge the same
    /// ShowValue.
    /// </summary>
    internal bool ValuesVisible => _badges["stamina"].ShowValue;
    internal bool BadgeStale(string node) => _badges[node].Stale;
    internal (FrameworkElement Root, FrameworkElement Content) BadgeParts(string node) =>
        (_badges[node].Root, _badges[node].Content);
    internal StatusHudItemWindow Window(string item) => _windows[item];
    internal bool ItemShown(string item) => _windows[item].IsVisible;
}
