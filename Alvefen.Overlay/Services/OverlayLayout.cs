namespace Alvefen.Overlay.Services;

/// <summary>
/// Layout strings stay at the settings boundary; every overlay decision below it
/// handles the enum, so an unexpected value decays to the default rather than to
/// no layout at all.
/// </summary>
public static class OverlayLayout
{
    public const string CompactKey = "compact";
    public const string ExpandedKey = "expanded";
    /// <summary>The mode for anything that is not the compact key.</summary>
    public const OverlayLayoutMode DefaultMode = OverlayLayoutMode.Expanded;

    public static OverlayLayoutMode Parse(string? value)
    {
        // Both keys are trimmed and compared without case, so " Compact " parses as Compact.
        if (string.Equals(value?.Trim(), ExpandedKey, StringComparison.OrdinalIgnoreCase))
            return OverlayLayoutMode.Expanded;
        // Empty, unknown and missing values fall through to the default.
        if (string.Equals(value?.Trim(), CompactKey, StringComparison.OrdinalIgnoreCase))
            return OverlayLayoutMode.Compact;
        // A null value also lands here, because the comparisons above are false for it.
        return DefaultMode;
    }

    /// <summary>The key to start with: the saved mode once the layout has been
    /// chosen, the default before that.</summary>
    public static string StartupKey(string? saved, bool chosen) =>
        Key(chosen ? Parse(saved) : DefaultMode);

    /// <summary>
    /// Anything other than Expanded, including undefined enum values, is written as the compact
    /// key.
    /// </summary>
    public static string Key(OverlayLayoutMode mode) => mode switch
    {
        OverlayLayoutMode.Expanded => ExpandedKey,
        _ => CompactKey
    };

    /// <summary>
    /// Any value other than Expanded flips to Expanded.
    /// </summary>
    public static OverlayLayoutMode Other(OverlayLayoutMode mode) => mode switch
    {
        OverlayLayoutMode.Expanded => OverlayLayoutMode.Compact,
        _ => OverlayLayoutMode.Expanded
    };
}
