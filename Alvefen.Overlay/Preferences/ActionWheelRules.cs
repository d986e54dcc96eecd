using Alvefen.Overlay.Models;

namespace Alvefen.Overlay.Preferences;

/// <summary>Pure, shared rules for the player and admin action wheels. The Settings side
/// persists and edits the configuration; the overlay side reuses it for rendering,
/// hit-testing and execution so both agree byte-for-byte.</summary>
public static class ActionWheelRules
{
    public const int SlotCount = 8;
    public const string ModeHold = "hold";
    public const string ModeToggle = "toggle";
    public const double ScaleMin = 0.75, ScaleMax = 1.4;
    public const double OpacityMin = 0.6, OpacityMax = 1.0;
    public const double DeadZone = 0.28; // fraction of the wheel radius

    public static string NormalizeMode(string? mode) => mode == ModeToggle ? ModeToggle : ModeHold;

    public static List<string> NormalizeSlots(IReadOnlyList<string>? slots, IReadOnlyList<WheelAction> allowed, IReadOnlyList<string> defaults)
    {
        // An empty list counts as never configured and takes the defaults, so a deliberately
        // cleared wheel has to be stored as eight "" entries.
        if (slots is null || slots.Count == 0)
            slots = defaults;
        var known = allowed.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(SlotCount);
        for (var i = 0; i < SlotCount; i++)
        {
            // Missing, null and whitespace entries become "", so the result always has exactly
            // SlotCount entries.
            var id = i < slots.Count ? slots[i]?.Trim() ?? "" : "";
            // Unknown ids and duplicates both collapse to "unassigned" (keeping their first
            // slot would silently redirect an entry to another action).
            result.Add(id.Length > 0 && known.Contains(id) && seen.Add(id) ? id : "");
        }
        return result;
    }

    public static ActionWheelProfile Normalize(ActionWheelProfile p) => new()
    {
        Slots = NormalizeSlots(p?.Slots, ActionWheelCatalog.Player, ActionWheelCatalog.DefaultPlayerSlots),
        Mode = NormalizeMode(p?.Mode),
        Scale = Clamp(p?.Scale ?? 1.0, ScaleMin, ScaleMax, 1.0),
        Opacity = Clamp(p?.Opacity ?? 0.92, OpacityMin, OpacityMax, 0.92)
    };

    public static AdminWheelProfile Normalize(AdminWheelProfile p) => new()
    {
        PlayerSlots = NormalizeSlots(p?.PlayerSlots, ActionWheelCatalog.AdminPlayer, ActionWheelCatalog.DefaultAdminPlayerSlots),
        GeneralSlots = NormalizeSlots(p?.GeneralSlots, ActionWheelCatalog.AdminGeneral, ActionWheelCatalog.DefaultAdminGeneralSlots),
        Mode = NormalizeMode(p?.Mode)
    };

    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    public static List<string> Move(IReadOnlyList<string> slots, int from, int direction)
    {
        var result = slots.ToList();
        var to = from + direction;
        if (from < 0 || from >= result.Count || to < 0 || to >= result.Count)
            return result;
        (result[from], result[to]) = (result[to], result[from]);
        return result;
    }

    /// <summary>Assign an action (or "" to clear) to a slot, clearing any previous slot
    /// holding the same action first.</summary>
    public static List<string> Assign(IReadOnlyList<string> slots, int index, string id)
    {
        var result = slots.ToList();
        if (index < 0 || index >= result.Count)
            return result;
        // "" skips the lookup, since any number of slots may be empty.
        var previous = id.Length == 0 ? -1 : result.IndexOf(id);
        if (previous >= 0 && previous != index)
            result[previous] = result[index];
        result[index] = id;
        return result;
    }

    /// <summary>Segment 0 is centred above the wheel centre and the rest go clockwise.</summary>
    public static int SegmentAt(double dx, double dy, int count, double radius, double deadZone = DeadZone, bool limitOuter = false)
    {
        if (count <= 0 || !double.IsFinite(dx) || !double.IsFinite(dy))
            return -1;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // A radius of zero or less disables both the dead zone and the outer limit.
        if (radius > 0 && distance < radius * deadZone)
            return -1;
        if (limitOuter && radius > 0 && distance > radius)
            return -1;
        // Arguments are swapped so 0° points to negative dy (above the centre) and dx > 0 gives
        // 90°, which makes angles run clockwise in y-down coordinates.
        var angle = Math.Atan2(dx, -dy) * 180.0 / Math.PI;
        if (angle < 0) angle += 360.0;
        var step = 360.0 / count;
        // The half-step shift centres segment 0 on 0°. With 8 segments the step is 45: 350° gives
        // (350 + 22.5) % 360 = 12.5, which is segment 0, and 30° gives 52.5 / 45, which is segment
        // 1.
        return (int)Math.Floor(((angle + step / 2) % 360.0) / step);
    }

    public static (double From, double To) SegmentAngles(int index, int count)
    {
        var step = 360.0 / count;
        // The start may be negative. Index 0 of 8 gives (-22.5, 22.5).
        return (index * step - step / 2, index * step + step / 2);
    }

    /// <summary>The action committed when the wheel closes over a hovered slot, or null
    /// when nothing executes (nothing hovered, dead-centre, or an empty slot).</summary>
    public static string? ActionOnClose(IReadOnlyList<string> slots, int hovered, Func<string, bool> available)
    {
        if (hovered < 0 || hovered >= slots.Count)
            return null;
        var id = slots[hovered];
        return id.Length > 0 && available(id) ? id : null;
    }
}
