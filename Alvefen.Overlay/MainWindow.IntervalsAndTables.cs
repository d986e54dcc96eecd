/*
 * Holds the window's shared timing constants and static lookup tables, plus two small helpers.
 * Most values are fixed TimeSpans that serve as polling intervals, staleness limits, debounces and
 * minimum gaps. The OverlayMe trio is instead derived at type initialization from one environment
 * variable. The tables pair slot symbols, label keys and colors, or widget keys and default sizes,
 * and both dictionaries compare their string keys ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    public static readonly TimeSpan EntitlementCheckInterval = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan CurrentSkinLookStale = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan GarageIssueShownFor = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan GroupsFastInterval = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan GroupsSlowInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan GroupsRetryInterval = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan GroupsSearchDebounce = TimeSpan.FromMilliseconds(400);
    internal static readonly TimeSpan GroupsSearchMaxAge = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan GroupsStatusVisibleFor = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan PlayerMessagesInterval = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan PlayerMessagesMinGap = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan WaitingRefreshInterval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ManualCheckMinGap = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan QuestsStaleAfter = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan QuestsRetryAfter = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan QuestsManualMinInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SupportListInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SupportDetailInterval = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan SupportUnreadInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SupportCategoriesInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SupportOpenFreshness = TimeSpan.FromSeconds(5);
    private static readonly Duration SupportPanelOpenDuration = new(TimeSpan.FromMilliseconds(180));
    private static readonly Duration SupportPanelCloseDuration = new(TimeSpan.FromMilliseconds(140));
    private static readonly TimeSpan TeleportLocationsStaleAfter = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Passes the raw ALVEFEN_OVERLAY_ME_POLL_MS value, which is null when the variable is unset,
    /// to OverlayMePollInterval. The two fields below are computed from this one, so it must stay
    /// declared above them: static initializers in one declaration run in textual order, and a
    /// later position would leave them reading TimeSpan.Zero.
    /// </summary>
    internal static readonly TimeSpan OverlayMeBaseInterval = OverlayMePollInterval(Environment.GetEnvironmentVariable("ALVEFEN_OVERLAY_ME_POLL_MS"));
    /// <summary>
    /// At least 4 s, otherwise 2.5 times the base: a 1000 ms base gives 2500 ms, which is raised to
    /// 4000 ms, and a 2000 ms base gives 5000 ms.
    /// </summary>
    private static readonly TimeSpan OverlayMeStaleAfter = TimeSpan.FromMilliseconds(Math.Max(4000, OverlayMeBaseInterval.TotalMilliseconds * 2.5));
    /// <summary>
    /// Twice the base when the base exceeds one second, else exactly one second: a 3 s base gives 6
    /// s, while 500 ms and 1 s bases both give 1 s.
    /// </summary>
    private static readonly TimeSpan OverlayMeMaxInterval = OverlayMeBaseInterval > TimeSpan.FromSeconds(1) ? OverlayMeBaseInterval * 2 : TimeSpan.FromSeconds(1);
    private static readonly TimeSpan OverlayMapStaleAfter = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ServerLimitsStaleAfter = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ShopStaleAfter = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Three rows, each holding a slot symbol, a label key and a #RRGGBB color string.
    /// </summary>
    internal static readonly (string Slot, string Label, string Color)[] NutrientSidebarRows =
    [
        ("α", "Dash_Carbs", "#5FCB82"),
        ("β", "Dash_Protein", "#4FC3E0"),
        ("γ", "Dash_Fats", "#E0B84A"),
    ];
    /// <summary>
    /// Key, title key and default width and height for each generic widget; the five keys are all
    /// distinct.
    /// </summary>
    private static readonly (string Key, string Title, double W, double H)[] GenericWidgetDefinitions =
    [
        ("mutations", "Widget_Mutations", 240, 200),
        ("prime", "Widget_Prime", 240, 170),
        ("navigation", "Widget_Navigation", 200, 100),
        ("voice", "Widget_Voice", 230, 160),
        ("groups", "Widget_Groups", 220, 120),
    ];
    internal static readonly TimeSpan StandaloneSkinEditorRefresh = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Dispatcher.Invoke runs ApplyDashboardDinoCaptions synchronously on the window's UI thread,
    /// so a caller on another thread blocks until the captions are applied.
    /// </summary>
    private void ScheduleDashboardDinoCaptions()
    {
        Dispatcher.Invoke(ApplyDashboardDinoCaptions);
    }

    /// <summary>
    /// Maps each region Id to its Name ignoring case. ToDictionary throws on Ids that differ only
    /// in case, which would fail the class's static initialization.
    /// </summary>
    private static readonly Dictionary<string, string> SkinRegionLabels = DefaultSkinRegions()
        .ToDictionary(r => r.Id, r => r.Name, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so every MainWindow instance shares it. Keys ignore case, and a stored value may be
    /// null.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> _dinoImageCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Measures a.title's text at size em using b's typeface, formatting mode and DPI scale in the
    /// Loc culture, then adds 2 to the width including trailing whitespace; a 98-wide string yields
    /// 100. The brush is only required by the constructor and does not change the width.
    /// </summary>
    private static double MeasureWidth(double em, ref TextMeasureState a, ref TextMeasureOptions b)
    {
        return new FormattedText(
            a.title.Text,
            Loc.Culture,
            FlowDirection.LeftToRight,
            b.typeface,
            em,
            Brushes.White,
            null,
            b.mode,
            b.pixelsPerDip).WidthIncludingTrailingWhitespace + 2;
    }
}
