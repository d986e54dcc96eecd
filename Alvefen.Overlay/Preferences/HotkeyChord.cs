namespace Alvefen.Overlay.Preferences;

/// <summary>
/// One normalized hotkey chord: an optional Ctrl/Alt/Shift modifier set plus exactly one
/// non-modifier key, rendered canonically as e.g. "Ctrl+Shift+F7". This is the shared
/// parse/serialize/match layer behind the settings editor, the native hook registration and the
/// renderer key dispatch. Pure: no WPF dependency.
/// </summary>
public sealed record HotkeyChord(bool Ctrl, bool Alt, bool Shift, string Key)
{
    /// <summary>True when at least one of Ctrl/Alt/Shift is part of the chord.</summary>
    public bool HasModifier => Ctrl || Alt || Shift;

    /// <summary>Parses a stored/serialized chord ("Ctrl+Shift+F6"), tolerating modifier aliases
    /// ("Control", "Strg", reversed order). Returns null when the string is not a valid chord.</summary>
    public static HotkeyChord? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        bool ctrl = false, alt = false, shift = false;
        string? key = null;
        foreach (var rawPart in value.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var part = rawPart.ToUpperInvariant();
            if (part is "CTRL" or "CONTROL" or "STRG") ctrl = true;
            else if (part is "SHIFT" or "UMSCHALT") shift = true;
            else if (part is "ALT") alt = true;
            else
            {
                var normalized = HotkeyRules.NormalizeKeyName(part);
                if (normalized is null) return null; // unknown key token
                key = normalized;
            }
        }

        return key is null ? null : new HotkeyChord(ctrl, alt, shift, key);
    }

    /// <summary>The canonical, stable serialization ("Ctrl+Shift+F7", modifier order Ctrl>Alt>
    /// Shift, key last). Round-trips through <see cref="Parse"/>.</summary>
    public string Canonical => string.Join("+", Parts());

    public IEnumerable<string> Parts()
    {
        if (Ctrl) yield return "Ctrl";
        if (Alt) yield return "Alt";
        if (Shift) yield return "Shift";
        yield return Key;
    }
}

/// <summary>
/// A settings-form validation result for one action's chord (or an unset chord). Never contains
/// UI text; the view localizes the carried <see cref="MessageKey"/> and argument. Non-blocking
/// results are advisory warnings and must not prevent saving.
/// </summary>
public sealed record HotkeyIssue(HotkeyAction Action, string MessageKey, bool Blocking, string? Argument = null);

/// <summary>
/// What one key press produced while a binding is being captured: the recorded chord, whether
/// only modifiers are held so far, or an error key.
/// </summary>
public sealed record HotkeyCaptureResult(HotkeyChord? Chord, bool ModifiersOnly, string? ErrorKey = null)
{
    public static HotkeyCaptureResult Pending { get; } = new(null, true, null);
}
