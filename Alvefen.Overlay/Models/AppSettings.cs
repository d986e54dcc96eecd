using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Models;

public sealed class AppSettings
{
    // Voice persisted settings
    public bool VoiceEnabled { get; set; }
    public bool VoiceMuted { get; set; } = false;

    public bool MiniMapVisible { get; set; }
    public bool MiniMapRotateWithHeading { get; set; }

    /// <summary>
    /// Whether the built-in Isle-of-Pilots POIs are shown on the map. Default OFF.
    /// </summary>
    public bool MapShowAldaDexPois { get; set; } = false;

    /// <summary>True once the player has picked a layout mode.</summary>
    public bool LayoutModeChosen { get; set; }

    /// <summary>
    /// Per-layout window bounds: the Expanded mode reads the Expanded* fields, every other
    /// mode reads WindowLeft/Top/Width/Height.
    /// </summary>
    public (double Left, double Top, double Width, double Height) WindowBoundsFor(OverlayLayoutMode mode)
        => mode == OverlayLayoutMode.Expanded
            ? (ExpandedWindowLeft, ExpandedWindowTop, ExpandedWindowWidth, ExpandedWindowHeight)
            : (WindowLeft, WindowTop, WindowWidth, WindowHeight);

    public void SetWindowBounds(OverlayLayoutMode mode, double left, double top, double width, double height)
    {
        if (mode == OverlayLayoutMode.Expanded)
        {
            ExpandedWindowLeft = left;
            ExpandedWindowTop = top;
            ExpandedWindowWidth = width;
            ExpandedWindowHeight = height;
            return;
        }

        WindowLeft = left;
        WindowTop = top;
        WindowWidth = width;
        WindowHeight = height;
    }

    // Performance mode, persisted so the user's preference survives restarts.
    public bool PerformanceMode { get; set; }

    /// <summary>
    /// Resolved performance view built from the persisted render mode, 3D FPS cap,
    /// UI animation level and performance mode flag.
    /// </summary>
    public Preferences.PerformanceValues GetPerformanceValues()
        => new(DinoRenderMode, Dino3DFps, UiAnimations, PerformanceMode);

    public bool PlayerWebsiteEverConnected { get; set; }

    /// <summary>True when the player turned OFF the top bar's telegram notification tiles.</summary>
    public bool NotificationQuietMode { get; set; }

    /// <summary>True after the player collapsed the Groups+Chat widget (persists).</summary>
    public bool GroupsWidgetCollapsed { get; set; }

    public string SessionToken { get; set; } = "";

    public string DiscordUserId { get; set; } = "";

    public string DiscordName { get; set; } = "";

    public string AccountName { get; set; } = "";

    public string AvatarUrl { get; set; } = "";

    public string SteamId { get; set; } = "";

    // Persisted selection so the overlay can restore the last server and brand
    // without asking the player again after a restart.
    public string LastServerId { get; set; } = "";

    public string LastBrandName { get; set; } = "";

    // Voice settings (push-to-talk + volume + device).
    public string VoiceMode { get; set; } = "ptt";

    public string PushToTalkKey { get; set; } = "KeyC";

    public double VoiceVolume { get; set; } = 0.65;

    public string VoiceDeviceId { get; set; } = "";

    // Group push-to-talk settings.
    public string GroupPushToTalkKey { get; set; } = "";

    public double VoiceGroupVolume { get; set; } = 1.0;

    public string VoiceNameMode { get; set; } = "real";

    // Overlay appearance settings. The Settings window owns the enterprise
    // theme presets; these persisted fields preserve manual colour choices.
    public string OverlayTheme { get; set; } = "Alvefen Neon";

    public string OverlayAccentColor { get; set; } = "#30F7FF";

    public string OverlayAccentStrongColor { get; set; } = "#63FFA0";

    public string OverlayPanelColor { get; set; } = "#EA051018";

    public double PanelOpacity { get; set; } = 0.96;

    public string ToggleOverlayHotkey { get; set; } = "F5";

    public string MiniMapHotkey { get; set; } = "F9";

    public string ExitHotkey { get; set; } = "Ctrl+Shift+Q";

    // Per-tab hotkeys keyed by widget id (e.g. "Families", "Chat"); only entries
    // the user explicitly assigned live here.
    public Dictionary<string, string> TabHotkeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string AdminHotkey { get; set; } = "F8";

    public string PlayerWheelHotkey { get; set; } = "";

    public string AdminWheelHotkey { get; set; } = "";

    public string WydalaniePoopHotkey { get; set; } = "";

    public string WydalanieStopHotkey { get; set; } = "";

    public ActionWheelProfile ActionWheel { get; set; } = new();

    public AdminWheelProfile AdminWheel { get; set; } = new();

    // Multi-account hotkey profiles. Key = Discord user id. Absent entry = "no profile yet".
    public Dictionary<string, HotkeyProfile> HotkeyProfiles { get; set; } = new(StringComparer.Ordinal);

    // Discord user id of the profile currently loaded into the live wheel /
    // tab-key fields above. Empty = no account logged in.
    [JsonIgnore]
    public string ActiveHotkeyProfile { get; set; } = "";

    // Overlay version is passed by caller/installer, no longer hardcoded.
    public string OverlayVersion { get; set; } = "v0.0.0";

    public string Language { get; set; } = "";

    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>
    /// How often the background auto-update loop polls for a newer published build, in minutes.
    /// </summary>
    public int AutoUpdateCheckMinutes { get; set; } = 5;

    /// <summary>
    /// Last version (full OverlayVersion string, e.g. "v1.0.16") that the
    /// auto-update loop already surfaced as a "new build" toast. Empty = "no toast shown yet".
    /// </summary>
    public string LastAutoUpdateVersion { get; set; } = "";

    /// <summary>
    /// Build component of the last remote build surfaced in a toast. Empty =
    /// "no toast shown yet".
    /// </summary>
    public string LastAutoUpdateBuild { get; set; } = "";

    /// <summary>
    /// Timestamp of the last remote check the auto-update loop ran.
    /// </summary>
    public string LastAutoUpdateCheck { get; set; } = "";

    public double MiniVitalsLeft { get; set; } = -1;

    public double MiniVitalsTop { get; set; } = -1;

    public double MiniVitalsOpacity { get; set; } = 1.0;

    public double MiniMapLeft { get; set; } = -1;

    public double MiniMapTop { get; set; } = -1;

    public double MiniMapSize { get; set; } = 300;

    /// <summary>Where the standalone skin editor was last left; null until it was moved once.</summary>
    public double? SkinEditorLeft { get; set; }

    public double? SkinEditorTop { get; set; }

    public bool MiniMapLocked { get; set; } = true;

    public bool MiniMapClickThroughWhenLocked { get; set; } = true;

    public double MiniMapOpacity { get; set; } = 1.0;

    public bool OverlayTakesInputFocus { get; set; } = true;

    // Compact-mode window rect; the Expanded* fields below hold the expanded rect.
    public double WindowLeft { get; set; } = 20;

    public double WindowTop { get; set; } = 20;

    public double WindowWidth { get; set; } = OverlayShellLayout.Compact.DefaultWidth;

    public double WindowHeight { get; set; } = OverlayShellLayout.Compact.DefaultHeight;

    public string LayoutMode { get; set; } = "expanded";

    /// <summary>
    /// Chosen background animation intensity for expanded layouts (0-100).
    /// </summary>
    public int ExpandedBackgroundIntensity { get; set; } = 60;

    // Expanded-mode window rect.
    public double ExpandedWindowLeft { get; set; } = 20;

    public double ExpandedWindowTop { get; set; } = 20;

    public double ExpandedWindowWidth { get; set; } = 1680;

    public double ExpandedWindowHeight { get; set; } = 820;

    public string PerformanceProfile { get; set; } = "balanced"; // Poziom wydajności: performance, balanced, quality

    public string DinoRenderMode { get; set; } = "3d";

    public int Dino3DFps { get; set; } = 30;

    public string UiAnimations { get; set; } = "reduced"; // Animacje interfejsu: full, reduced, off

    public bool StatusHudEnabled { get; set; } = true;

    public string StatusHudSize { get; set; } = "normal"; // small, normal, large

    public bool StatusHudShowValues { get; set; } = true;

    public Dictionary<string, StatusHudItemState> StatusHudItems { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public double SettingsWindowLeft { get; set; } = -1;

    public double SettingsWindowTop { get; set; } = -1;

    public double SettingsWindowWidth { get; set; } = -1;

    public double SettingsWindowHeight { get; set; } = -1;

    public bool WidgetsLocked { get; set; } = true;

    public Dictionary<string, WidgetLayoutState> WidgetLayouts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string PlayerWebsiteSteamId { get; set; } = "";

    public Dictionary<string, List<string>> ShownPlayerMessageIds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Persistent per-account notification log, keyed by account key.
    /// </summary>
    public Dictionary<string, List<NotificationEntry>> NotificationHistory { get; set; } = new(StringComparer.Ordinal);

    /// <summary>When false the overlay suppresses notification toasts.</summary>
    public bool NotificationToastsEnabled { get; set; } = true;

    /// <summary>Notification categories the player turned off.</summary>
    public List<string> NotificationDisabledCategories { get; set; } = new();

    /// <summary>Account keys that were already offered the Discord link prompt.</summary>
    public List<string> DiscordLinkOfferedFor { get; set; } = new();
}

public sealed class HotkeyProfile
{
    public string ToggleOverlay { get; set; } = "F5";
    public string MiniMap { get; set; } = "F9";
    public string Exit { get; set; } = "Ctrl+Shift+Q";
    public Dictionary<string, string> Tabs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Admin { get; set; } = "F8";
    public string PlayerWheel { get; set; } = "";
    public string AdminWheel { get; set; } = "";
    public ActionWheelProfile? Wheel { get; set; }
    public AdminWheelProfile? AdminWheelConfig { get; set; }
    // Per-account voice binds.
    public string? PushToTalk { get; set; }
    public string? GroupPushToTalk { get; set; }
    public string? VoiceNameMode { get; set; }
    public string? WydalaniePoop { get; set; }
    public string? WydalanieStop { get; set; }
    public static HotkeyProfile NewAccount()
        => new()
        {
            PushToTalk = "KeyC",
            GroupPushToTalk = "",
            VoiceNameMode = "real",
        };
}

public sealed class StatusHudItemState
{
    public bool Visible { get; set; } = true;

    public double X { get; set; }

    public double Y { get; set; }
}

public sealed class WidgetLayoutState
{
    // Default to -1 (not set) so a never-positioned widget can be told apart
    // from one explicitly placed at 0,0.
    public double X { get; set; } = -1;

    public double Y { get; set; } = -1;

    public double Width { get; set; }

    public double Height { get; set; }

    public double Opacity { get; set; } = 1.0;

    public bool Visible { get; set; }
}
