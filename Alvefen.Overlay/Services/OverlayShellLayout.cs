using System;

namespace Alvefen.Overlay.Services
{
    /// <summary>
    /// Numeric geometry of the two overlay shell sizes (Compact / Expanded), pure and
    /// WPF-free so it unit tests and reads as the single source of truth. The runtime
    /// resize code consumes these same records (EffectiveMinimum / MaxResize /
    /// OpeningSize / RemembersSize), so there is exactly one place the numbers live.
    /// </summary>
    public sealed record OverlayShellLayout(
        double LeftWidth,             // Left panel column
        double ToggleWidth,           // Width of each of the two hide/show toggle columns
        double? CenterWidth,          // MapBoard column width; null = 1* (takes leftover)
        double RightWidth,            // Right panel column
        double DefaultWidth,
        double DefaultHeight,
        double MinWidth,
        double MinHeight,
        double? MaxResizeWidth,       // null = workAreaWidth - 8
        double? MaxResizeHeight,      // null = workAreaHeight - 8
        double FloorWidth,            // smallest size ever allowed, regardless of workArea
        double FloorHeight,
        double MapBoardMinWidth,      // never the first column crushed when the window shrinks
        bool RemembersSize)
    {
        /// <summary>
        /// Fixed columns sum to 240+48+560+210 = 1058, just under the 1060 minimum. MinWidth equals
        /// FloorWidth, so EffectiveMinimum is always 1060x500 whatever the screen.
        /// </summary>
        public static readonly OverlayShellLayout Compact = new(
            LeftWidth: 240d,
            ToggleWidth: 24d,
            CenterWidth: 560d,
            RightWidth: 210d,
            DefaultWidth: 1060d,
            DefaultHeight: 560d,
            MinWidth: 1060d,
            MinHeight: 500d,
            MaxResizeWidth: 1300d,
            MaxResizeHeight: 800d,
            FloorWidth: 1060d,
            FloorHeight: 500d,
            MapBoardMinWidth: 300d,
            RemembersSize: true);

        /// <summary>
        /// The center is 1*, so ColumnsWidth is 300+48+280 = 628. At the 1440 minimum the MapBoard
        /// gets 812, well above its 340 minimum.
        /// </summary>
        public static readonly OverlayShellLayout Expanded = new(
            LeftWidth: 300d,
            ToggleWidth: 24d,
            CenterWidth: null,                   // null = 1* (takes leftover)
            RightWidth: 280d,
            DefaultWidth: 1680d,
            DefaultHeight: 820d,
            MinWidth: 1440d,
            MinHeight: 640d,
            MaxResizeWidth: null,
            MaxResizeHeight: null,
            FloorWidth: 1280d,
            FloorHeight: 520d,
            MapBoardMinWidth: 340d,
            RemembersSize: true);

        /// <summary>
        /// Every mode other than Expanded falls back to Compact.
        /// </summary>
        public static OverlayShellLayout For(OverlayLayoutMode mode) =>
            mode == OverlayLayoutMode.Expanded ? Expanded : Compact;

        /// <summary>
        /// Left panel + its toggle: always occupies the left edge, identical in both
        /// modes.
        /// </summary>
        public double LeftChrome => LeftWidth + ToggleWidth;

        /// <summary>
        /// Left panel + right panel + both toggle columns + the MapBoard's fixed width
        /// (none when it is 1*) - the sum of the fixed column widths.
        /// </summary>
        public double ColumnsWidth => LeftWidth + 2 * ToggleWidth + (CenterWidth ?? 0) + RightWidth;

        /// <summary>
        /// Effective hard minimum against a real work area: never exceeds workAreaMinusMargin,
        /// and never below the size's own floor no matter how small the screen is.
        /// </summary>
        public (double width, double height) EffectiveMinimum(double workAreaWidth, double workAreaHeight) =>
            (Math.Max(FloorWidth, Math.Min(MinWidth, workAreaWidth - 16)),
             Math.Max(FloorHeight, Math.Min(MinHeight, workAreaHeight - 16)));

        /// <summary>
        /// The most the window may ever be resized to (OnSourceInitialized WM_GETMINMAXINFO).
        /// </summary>
        public (double w, double h) MaxResize(double minWidth, double minHeight, double workAreaWidth, double workAreaHeight)
        {
            // Example: a 1920x1040 work area gives 1912x1032. On a screen narrower than minWidth+8
            // the maximum collapses to minWidth, so max never drops below min.
            var maxW = Math.Max(minWidth, workAreaWidth - 8);
            var maxH = Math.Max(minHeight, workAreaHeight - 8);
            // Compact caps at min(1300, 1912) = 1300; Expanded has no cap and uses 1912. The outer
            // Max keeps a fixed cap below minWidth from inverting the range.
            return (MaxResizeWidth is { } w ? Math.Max(minWidth, Math.Min(w, maxW)) : maxW,
                    MaxResizeHeight is { } h ? Math.Max(minHeight, Math.Min(h, maxH)) : maxH);
        }

        /// <summary>
        /// Saved-size rule: only ever opened at or below this size once hard-clamped
        /// (caller clamps afterward with the real work area); if remembering is ever
        /// turned off, only the default size is used.
        /// </summary>
        public (double w, double h) OpeningSize(double savedWidth, double savedHeight) =>
            RemembersSize
            ? ((MaxResizeWidth is { } mw ? Math.Min(savedWidth, mw) : savedWidth),
               (MaxResizeHeight is { } mh ? Math.Min(savedHeight, mh) : savedHeight))
            : (DefaultWidth, DefaultHeight);
    }
}
