/*
 * Holds the main overlay window's state and its action-wheel hotkey handlers. The fields keep
 * per-feature state for the dashboard dino card, groups, quests, shops, skin editor, support
 * tickets, map, live server feed and notifications. When the player-wheel hotkey fires, the
 * handler builds one segment per configured slot, asks PlayerWheelAvailability whether each slot
 * is shown or enabled, and opens the wheel at the pointer. The admin-wheel hotkey either forwards
 * to a wheel that is already open or asks the admin panel to open its own. Both handlers first
 * pass a repeated press to an open wheel of their kind, then do nothing while the user is typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.StatusHud;
using Alvefen.Overlay.Utils;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Dino3D;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Net.WebSockets;
using System.Net.Http;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.Live;
using ShopFilter = Alvefen.Overlay.Services.ShopFilter;
using Alvefen.Overlay.Modules.Wydalanie;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only while an admin panel exists; OnAdminWheelHotkey reads it, and a null, unloaded or
    /// wheel-less panel means the admin hotkey opens nothing.
    /// </summary>
    private AdminPanelWindow? _adminWindow;
    private bool _adminOpening;
    private int _adminContextVersion;
    /// <summary>
    /// Readonly, so it is assigned once during construction and the same gate object lasts for the
    /// window's lifetime.
    /// </summary>
    private readonly Services.AldaDexAdmin.AdminOpenGate _adminGate;

    /// <summary>Growth caption label on the Dashboard dino card.</summary>
    private TextBlock? _dashboardDinoGrowthCaption;

    /// <summary>
    /// Flag that records whether the dashboard caption has been hooked to language changes.
    /// </summary>
    private bool _dashboardCaptionLanguageHooked;

    // === Dashboard vital-bar colors ===
    internal const string DashHealthColor = "#E85C7A";
    /// <summary>
    /// Each vital colour is a hex string in #RRGGBB form. The constants are internal so other types
    /// in the assembly can draw bars in the same palette.
    /// </summary>
    internal const string DashHungerColor = "#E0B84A";
    internal const string DashThirstColor = "#4FC3E0";
    internal const string DashGrowthColor = "#5FCB82";
    internal const string DashStaminaColor = "#7FB8E8";

    // Compact size of the live 3-D dino on the Dashboard card.
    private const double CompactDinoPreviewWidth = 180;
    private const double CompactDinoPreviewHeight = 168;

    // Size of the live 3-D dino once the card sits in the expanded layout's preview column.
    private const double ExpandedDinoPreviewWidth = 440;
    private const double ExpandedDinoPreviewHeight = 300;

    /// <summary>
    /// Null until the expanded layout's UI object is created.
    /// </summary>
    private Expanded.ExpandedUi? _expandedUi;

    private Grid? _dashboardDinoRoot;
    private StackPanel? _dashboardDinoInfo;
    private StackPanel? _dashboardDinoGrowthStack;
    private Grid? _dashboardDinoGrowthBar;

    /// <summary>
    /// Nullable so that "no layout recorded yet" is distinct from a recorded compact (false)
    /// layout.
    /// </summary>
    private bool? _dashboardDinoLayoutExpanded;

    private bool? _dashboardDinoLayoutEmpty;

    private Border? _dashboardDinoLayoutCard;

    private bool _dashboardDinoEmpty;

    private Border? _dashboardDinoEmptyIcon;

    private TextBlock? _dashboardDinoHintText;

    private StackPanel? _dashboardDinoLocationRow;

    /// <summary>
    /// The whole tuple is nullable, so a missing skin look is distinct from a look whose cache key
    /// or face variant is null. The timestamp and loading flag below go with it.
    /// </summary>
    private (string? AssetCacheKey, IReadOnlyDictionary<string, string> Values, int? FaceVariant)? _currentSkinLook;
    private DateTime? _currentSkinLookAt;
    private bool _currentSkinLookLoading;

    // === Dashboard background picture ===
    internal const string ExpandedBackdropTag = "expanded-backdrop";

    /// <summary>
    /// The backdrop is a grid that holds an image border and a separate tint border, so each layer
    /// can be set on its own.
    /// </summary>
    private Grid? _expandedBackdrop;
    private Border? _expandedBackdropImage;
    private Border? _expandedBackdropTint;

    /// <summary>
    /// Static, so the loaded backdrop image and its loaded flag are shared by every MainWindow
    /// instance. This includes a separate skin-editor MainWindow, so the picture is loaded once per
    /// process rather than once per window.
    /// </summary>
    private static ImageSource? _expandedBackdropSource;
    private static bool _expandedBackdropLoaded;

    /// <summary>
    /// Nullable preview value for the background intensity; null means no preview value is set.
    /// </summary>
    private int? _previewBackgroundIntensity;

    // === Storage server scene ===
    internal const string StorageSceneTag = "storage-scene";

    /// <summary>
    /// Corner radius, in device-independent units, used for the storage scene.
    /// </summary>
    internal const double StorageSceneCornerRadius = 13;

    /// <summary>
    /// WPF opacity values run from 0 (transparent) to 1 (opaque), so the picture and the tint here
    /// are both partly see-through.
    /// </summary>
    internal const double StorageScenePictureOpacity = 0.6;

    internal const double StorageSceneTintOpacity = 0.45;

    // === Community feature modules ===
    private FeatureModuleHost? _featureHost;
    /// <summary>
    /// Flags for the community feature modules: one for an entitlement refresh in progress, one for
    /// whether feature events are already hooked.
    /// </summary>
    private bool _entitlementRefreshRunning;
    private bool _featuresHooked;

    private readonly ActiveServerLostGate _serverLost;
    private readonly GarageCooldownState _garageCooldown;
    /// <summary>
    /// One pending garage issue at most, keyed by asset cache key and dino id, with the action and
    /// the time it ends.
    /// </summary>
    private (string AssetCacheKey, GarageAction Action, string DinoId, DateTimeOffset EndsAt)? _garageIssue;

    // === Groups ===
    private PlayerGroupStateDto? _groups;
    private ApiError? _groupsError;
    private DateTime? _groupsLastFetchedAt;
    private bool _groupsFetching;

    private bool _groupsBusy;

    private bool _groupsFeatureRefused;

    /// <summary>
    /// Default string comparer, so invite ids are matched ordinally and case-sensitively.
    /// </summary>
    private readonly HashSet<string> _groupsKnownInvites = new();

    private string _groupsStatusText = "";
    private bool _groupsStatusIsError;
    private DateTime _groupsStatusAt;

    private TextBox? _groupsSearchBox;
    private string _groupsSearchQuery = "";
    private IReadOnlyList<PlayerGroupSearchResultDto> _groupsSearchResults = [];
    private DateTime _groupsSearchAt;
    private bool _groupsSearching;

    private string? _groupsSearchErrorCode;

    private bool _groupsCreateOpen;
    private TextBox? _groupsCreateName;
    private TextBox? _groupsCreateDescription;
    private bool _groupsEditOpen;
    private TextBox? _groupsEditName;
    private TextBox? _groupsEditDescription;
    /// <summary>
    /// Internal delegate that takes three strings and returns a bool. Code in the same assembly can
    /// set it to replace the default group confirmation.
    /// </summary>
    internal Func<string, string, string, bool>? GroupsConfirmOverride;

    private const string LeaderGlyph = "\uE735";
    private const string MicGlyph = "\uE720";          // Segoe MDL2 "Microphone" (E720)
    private const string MicOffGlyph = "\uEC54";
    private const string SearchGlyph = "\uE721";        // Segoe MDL2 "Search" (E721)
    private const string ChevronDownGlyph = "\uE70D";
    private const string ChevronRightGlyph = "\uE76C";

    private string? _groupsSignature;
    private FrameworkElement? _groupsRoot; // the tab root this tab's signature belongs to
    private string? _groupsWidgetSignature;
    private Grid? _groupsSearchField;
    /// <summary>
    /// Each entry pairs an inline Run with the deadline it counts toward, so a countdown label can
    /// be rewritten from its deadline.
    /// </summary>
    private readonly List<(Run label, DateTimeOffset deadline)> _groupsCountdowns = [];
    private readonly List<(PlayerGroupMemberDto member, Border row, TextBlock glyph, Run? activity)> _groupsVoiceRows = [];
    /// <summary>
    /// Starts at Compact until another layout mode is applied.
    /// </summary>
    private OverlayLayoutMode _appliedLayoutMode = OverlayLayoutMode.Compact;

    // === Notification center ===
    private bool _notifyPanelOpen;
    private bool _notifySettingsOpen;

    /// <summary>
    /// An unread-count baseline together with the scope it was taken for; both are null until a
    /// baseline exists.
    /// </summary>
    private int? _supportUnreadBaseline;
    private string? _supportUnreadBaselineScope;

    private bool? _notifyMessagesOk;

    // _nutrientSidebarValues: [0]=total kcal, [1]=carbs, [2]=fats, [3]=protein.
    private TextBlock[]? _nutrientSidebarValues;
    private TextBlock? _nutrientSidebarMalnutrition;
    private SidebarNutrients? _nutrientSidebarShown;

    private readonly OwnerPreviewAccess _ownerPreview = new();
    private bool _ownerPreviewOpen;

    private Border? _dashboardDinoHost;
    private string? _dashboardStaticKey;
    private DateTime? _garageLastFetchedAt;
    private bool _renderSkippedWhileHidden;
    private string? _appliedDinoRenderMode;
    /// <summary>
    /// Long-poll duration, in seconds, for player messages.
    /// </summary>
    internal const int PlayerMessagesLongPollSeconds = 10;

    private bool _playerMessagesBusy;
    private bool _playerMessagesStopped;

    private readonly OverlayGate _gate;

    private DateTime _lastRefreshTickAt;

    // === Quests (challenges) ===
    private QuestsResponseDto? _quests;
    private ApiError? _questsError;
    private DateTime? _questsLastFetchedAt;
    private bool _questsFetching;
    private string? _questsSignature;
    private FrameworkElement? _questsRoot; // the tab root this tab's signature belongs to
    /// <summary>
    /// Ordinal comparer: ids of collapsed quest groups are matched exactly, case-sensitively.
    /// </summary>
    private readonly HashSet<string> _questGroupsCollapsed = new(StringComparer.Ordinal);

    private ServerLimitsResponseDto? _serverLimits;
    private DateTime? _serverLimitsLastFetchedAt;
    private bool _serverLimitsFailed;
    private bool _serverLimitsFetching;
    private bool _serverLimitsConfigRefreshing;
    /// <summary>
    /// Time value paired with the server-limits config refresh state.
    /// </summary>
    private DateTime _serverLimitsConfigNotAdminUntil;
    private ServerLimitsPanelLayout? _serverLimitsPanelLayout;
    private string _serverLimitsBoardSignature = "";

    private ServerLiveClient? _serverLive;
    private readonly ServerLiveModel _liveModel;
    private readonly MovementHeading _liveHeading;
    private ServerLiveStatus _serverLiveStatus;
    private LivePositionDto? _lastLivePosition;
    private (double? X, double? Y)? _overlayPositionAtLiveLoss;
    private bool _liveWasFresh;
    private double _liveStatsSince;
    private int _liveStatsFrames;
    private int _liveStatsPositions;
    private double _liveStatsPositionIntervalSum;
    private double _liveStatsLastPositionAt;
    private double _liveStatsFirstFrameSum;
    private int _liveStatsFirstFrames;
    /// <summary>
    /// Counts keyed by string, with the live stats counters above.
    /// </summary>
    private readonly Dictionary<string, int> _liveStatsRejected = [];
    private int _liveDeltasWithoutSnapshot;
    private readonly Dictionary<string, double> _liveVitalLoggedAt = [];

    private Dino3DViewerControl? _dashboardDinoViewer;
    private Dino3DViewerControl? _storageDinoViewer;
    private Dino3DViewerControl? _skinDinoViewer;
    private Border? _dashboardDinoCard;
    private TextBlock? _dashboardDinoSpeciesText, _dashboardDinoStageText;
    private TextBlock? _dashboardDinoGenderLocationText, _dashboardDinoCoordsText;
    private TextBlock? _dashboardDinoGrowthText;
    private Border? _mapCard;
    private Grid? _mapHost;
    private ScaleTransform? _mapScaleTransform;
    private TranslateTransform? _mapTranslateTransform;
    private Canvas? _mapMarkerCanvas;

    // ----- Tab state -----
    private string _tab = "dashboard";
    private string? _selectedStorageId;
    private string? _lastRenderedStorageStateKey;

    private DinoShopResponseDto? _dinoShopLastSuccess;
    private ApiError? _dinoShopLastError;
    private bool _dinoShopLoading;
    private DateTime? _dinoShopLastLoadedAt;
    private SkinShopResponseDto? _skinShopLastSuccess;
    private ApiError? _skinShopLastError;
    private bool _skinShopLoading;
    private DateTime? _skinShopLastLoadedAt;
    private string? _shopSearchQuery;
    private ShopFilter _dinoShopFilter = ShopFilter.All;
    private ShopFilter _skinShopFilter = ShopFilter.All;
    private IReadOnlyList<OwnedSkinDto>? _skinShopOwned;
    private ApiError? _skinShopOwnedError;
    private IReadOnlySet<string>? _skinShopOwnedIds;
    private IReadOnlyDictionary<string, OwnedSkinDto>? _skinShopOwnedById;
    /// <summary>
    /// Ordinal set of skin ids, matched exactly.
    /// </summary>
    private readonly HashSet<string> _skinShopBoughtIds = new(StringComparer.Ordinal);
    private string? _shopBuyingId;

    private string? _shopRenderedWalletKey;
    private bool _shopLanguageHooked;
    private TextBlock? _shopBalanceText;
    private TextBlock? _shopCountText;
    private readonly Dictionary<ShopFilter, Button> _shopFilterButtons = [];
    /// <summary>
    /// Width threshold of 800 for the shop's two-column arrangement.
    /// </summary>
    private const double ShopTwoColumnMinWidth = 800;
    internal const double ShopPreviewSize = 46;
    internal const double ShopRowPreviewSize = 30;
    private Style? _shopBuyStyle;
    private DateTime? _skinPalettesLoadedAt;
    private readonly Dictionary<string, string> _shopSelectedId = [];

    private ExpandedShopLayout? _shopExpandedLayout;
    private ExtrasShopDto? _extrasLastSuccess;
    private ApiError? _extrasLastError;
    private DateTime? _extrasLastLoadedAt;
    private bool _extrasLoading;

    // === Skin tab: two-panel skin editor ===

    // Panel widths (DP).
    internal const double SkinMainWidth = 392;
    /// <summary>
    /// Side by side, the two skin panels and the gap total 392 + 8 + 320 = 720 DP.
    /// </summary>
    internal const double SkinSideWidth = 320;
    internal const double SkinPanelGap = 8;

    private Grid? _skinHost;
    private Border? _skinMain, _skinSide;

    private string _skinSidePanel = "";

    private SkinEditorModel? _skinModel;

    /// <summary>
    /// The skin colour selection starts at index 2, not 0.
    /// </summary>
    private int _skinColorIndex = 2;

    private readonly List<string> _skinRecentColors = [];

    private IReadOnlyList<SkinPresetDto>? _skinAlvefenPresets;
    private ApiResult<OwnedSkinsResponseDto>? _skinOwned;
    private Services.PlayerWeb.WebsitePresetsRead? _skinWebsitePresets;
    private Action? _skinRefreshMain;
    private TextBlock? _skinStatus;
    private bool _skinApplyBusy;

    private int _skinRenderVersion;

    private Services.PlayerWeb.SkinAccessView? _skinShownAccessView;

    private string? _skinLastErrorCode;

    private SkinPalettesResponseDto? _skinPalettes;

    private Dino3DViewerControl? _skinPreviewViewer;
    private Border? _skinPreviewHost;

    private readonly Dictionary<string, int> _skinPreviewPattern = [];
    private StatusHudOverlay? _statusHud;
    private bool _statusHudDisplayHooked;
    private (string Forecast, bool Water, bool MalnutritionActive) _hudVitalsLogged = ("", false, false);

    private PlayerTicketListDto? _supportList;
    private ApiError? _supportListError;

    private PlayerTicketCategoriesDto? _supportCategories;
    private ApiError? _supportCategoriesError;
    private PlayerTicketDetailDto? _supportDetail;
    private ApiError? _supportDetailError;
    private string? _supportSelectedId;
    private bool _supportComposing;
    private bool _supportConfirmClose;
    private bool _supportBusy;
    private string? _supportActionError;
    private int _supportUnread;
    private DateTime _supportListAt;
    private DateTime _supportDetailAt;
    private DateTime _supportUnreadAt;
    private DateTime _supportCategoriesAt;
    private bool _supportListLoading;
    private bool _supportDetailLoading;
    private bool _supportCategoriesLoading;
    private bool _supportUnreadLoading;
    private readonly HashSet<string> _supportMarkingRead = new();
    private readonly Dictionary<string, string> _supportReplyDrafts = [];
    private string _supportCreateCategory = "";
    private string _supportCreateSubject = "";
    private string _supportCreateBody = "";
    private Grid? _supportRoot;
    private Grid? _supportListPane;
    private StackPanel? _supportListHost;
    private Border? _supportDetailHost;
    private StackPanel? _supportThreadHost;
    private ScrollViewer? _supportThreadScroll;
    private string? _supportListSignature;
    private string? _supportThreadSignature;
    private string? _supportDetailSignature;
    private bool _supportLanguageHooked;
    private bool _supportPanelOpen;
    private int _supportPanelGeneration;

    /// <summary>
    /// Static, so one plain-text control template is shared by all MainWindow instances.
    /// </summary>
    private static ControlTemplate? _plainTextTemplate;

    private bool _voiceUiHooked;
    private bool _voiceRefreshQueued;

    internal const double MapImageWidth = 1000;
    internal const double MapImageHeight = 1002.1794871794872;
    private const double MapCardMinHeight = 380;
    /// <summary>
    /// The map card's height is bounded between 380 and 640.
    /// </summary>
    private const double MapCardMaxHeight = 640;

    private HotkeyService? _hotkeys;
    private MiniMapWindow? _miniMap;
    private readonly Dictionary<string, MiniWidgetWindow> _widgets = [];
    private bool _widgetsLayoutEditMode;
    /// <summary>
    /// A second MainWindow instance can exist as the skin editor window. Because of this, the
    /// static fields above are shared between the two windows.
    /// </summary>
    private MainWindow? _skinEditorWindow;
    /// <summary>
    /// Readonly, so whether this window acts as a standalone skin editor is fixed once it is
    /// constructed.
    /// </summary>
    private readonly bool _standaloneSkinEditor;
    private JsonNode? _dashboard;
    private JsonNode? _storage;
    private ApiError? _garageLoadError;
    private WalletResponseDto? _wallet;
    private readonly CurrentPlayerState _currentPlayer;
    /// <summary>
    /// Readonly reference to another MainWindow; null when this window has none.
    /// </summary>
    private readonly MainWindow? _owner;
    /// <summary>
    /// Two sequence counters held as long values, one for wallet requests and one for the request
    /// last applied.
    /// </summary>
    private long _walletRequestSeq;
    private long _walletAppliedSeq;
    private bool _walletLoadFailed;

    private const double PlayerMapDefaultZoom = 1;
    /// <summary>
    /// Default zoom is 1 and the constant maximum is 3.2. The instance fields _playerMapMinZoom and
    /// _playerMapMaxZoom keep separate working limits.
    /// </summary>
    private const double PlayerMapMaxZoom = 3.2;
    private const double PlayerMapMarkerSize = 13;
    private const double PlayerMapLabelSize = 11;

    private TeleportLocationsResponseDto? _teleportLocations;
    private DateTime? _teleportLocationsLastFetchedAt;
    private OverlayMeDto? _overlayMe;
    private DateTime? _overlayMeLastFetchedAt;
    private bool? _overlayConnected;
    private bool _overlayMePollInFlight;
    private bool _overlayConnectInFlight;
    private OverlayMapDto? _overlayMap;
    private DateTime? _overlayMapLastFetchedAt;
    private readonly AldaDexMapAssets _mapAssets;
    private ImageSource? _gatewayBasemapImage;
    private bool _gatewayBasemapLoadInFlight;
    private bool _gatewayBasemapLoadFailed;
    private DateTime _gatewayBasemapFailedAt;
    private Image? _mapImageControl;
    private TextBlock? _basemapStatusText;
    private FrameworkElement? _teleportSidebar;
    private string? _teleportPendingId;
    private readonly PositionTracker _trail;
    private bool _showTrail;
    private ImageSource? _freshwaterImage;
    private Image? _freshwaterImageControl;
    private bool _showAldaDexPois;
    private Canvas? _aldaDexPoiCanvas;
    private Canvas? _trailCanvas;
    private DateTime _lastLiveDashboardRender;
    private bool _mapCardBuilt;

    private string? _shopSection;
    private string? _shopHeaderRenderedFor;
    private double _playerMapZoom;
    private double _playerMapOffsetX;
    private double _playerMapOffsetY;
    private double _playerMapMinZoom;
    private double _playerMapMaxZoom;
    private bool _mapTabJustOpened;
    private double _playerMapDragStartX;
    private double _playerMapDragStartY;
    private bool _leftVisible;
    private bool _rightVisible;
    private bool _refreshInFlight;
    private bool _actionInFlight;
    private DateTime? _offlineSince;
    private int _confirmedOfflineRefreshes;
    private TextBlock? _dashboardCountdownLiveText;
    private readonly Dictionary<string, double> _dashboardBarValues = [];
    private string? _dashboardBarOwnerKey;
    /// <summary>
    /// Readonly time limit for offline state, assigned during construction.
    /// </summary>
    private readonly TimeSpan _offlineLimit;
    private readonly IReadOnlyList<string> _primeFallback;
    internal const double WidgetStackGap = 16;
    private string? _lastDinoKey;
    private bool _overlayLinkRecheckPending;
    private OverlayAuthDiagnosticsDto? _overlayAuthDiagnostics;
    private string? _teleportSidebarSignature;
    private DataTemplate? _trimmedTextTemplate;
    private static BitmapImage? _defaultAlvefenLogo;
    private Action? _skinApplyAvailabilityRefresh;
    internal const string UnknownBarSpacerTag = "unknown-vital-spacer";
    internal const int DinoImageDecodeWidth = 480;
    /// <summary>
    /// Upper bound, in seconds, for late watching.
    /// </summary>
    internal const int MaxLateWatchSeconds = 90;
    private SettingsWindow? _settingsWindow;
    internal const string WydalanieStomachColor = "#B08A5A";
    private readonly WydalanieCardState _wydalanie;
    private TextBlock? _wydalanieCountdownLine;
    private WydalanieHotkeyArming? _wydalanieArming;

    /// <summary>
    /// Win32 user32 import that asks the system to bring the window with the given native handle to
    /// the foreground. It returns false if the request is not granted.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    private void OnPlayerWheelHotkey()
    {
        // ActionWheelWindow.Open holds the single open wheel. If it is the player wheel, a second
        // press is passed to it instead of stacking a new window.
        ActionWheelWindow? open = ActionWheelWindow.Open;
        if (open != null && open.Kind == "player")
        {
            open.HotkeyAgain();
            return;
        }
        // Checked only after the open-wheel case, so a repeated press still reaches an open wheel
        // while a text field has focus.
        if (IsTypingInOverlay())
            return;

        // The saved wheel settings are normalised first, so slots, mode, scale and opacity come
        // from one consistent profile.
        ActionWheelProfile profile = ActionWheelRules.Normalize(App.Settings.ActionWheel);
        // PlayerSegment returns null for an unknown or hidden slot. ToList keeps those nulls, so
        // the list has exactly one entry per profile slot.
        var segments = profile.Slots.Select(PlayerSegment).ToList();
        var wheel = new ActionWheelWindow(
            "player",
            segments,
            profile.Mode,
            profile.Scale,
            profile.Opacity,
            Loc.T("Wheel_Title"),
            Loc.T(profile.Mode == "hold" ? "Wheel_HoldHint" : "Wheel_ToggleHint"),
            HotkeyService.MainVirtualKey(App.Settings.PlayerWheelHotkey),
            RunPlayerWheelAction);
        // The DPI X scale is passed so the wheel can place itself correctly under the pointer on
        // scaled displays.
        wheel.ShowAtPointer(VisualTreeHelper.GetDpi(this).DpiScaleX);
        // Logs the open together with the mode ("hold" or otherwise) used to choose the hint text.
        OverlayRuntimeLog.Live("UI ACTION WHEEL", "player opened mode=" + profile.Mode);
    }

    private void OnAdminWheelHotkey()
    {
        // Same repeat-press handling as the player wheel, but for a wheel of kind "admin".
        ActionWheelWindow? open = ActionWheelWindow.Open;
        if (open != null && open.Kind == "admin")
        {
            open.HotkeyAgain();
            return;
        }
        // While the user is typing, the admin hotkey is ignored just like the player hotkey.
        if (IsTypingInOverlay())
            return;

        AdminPanelWindow? admin = _adminWindow;
        // The wheel opens only when an admin panel exists, is loaded and reports that it can use
        // the wheel. Otherwise the press does nothing.
        if (admin != null && admin.IsLoaded && admin.CanUseWheel)
            admin.OpenWheel();
    }

    private static bool IsTypingInOverlay()
    {
        // True as soon as any open application window counts as a typing window, before keyboard
        // focus is checked.
        if (Application.Current.Windows.OfType<Window>().Any(IsTypingWindow))
            return true;

        IInputElement? focused = Keyboard.FocusedElement;
        // TextBoxBase covers TextBox and RichTextBox. PasswordBox does not derive from it, so it
        // is tested separately. A null focus gives false.
        return focused is TextBoxBase || focused is PasswordBox;
    }

    private ActionWheelWindow.Segment? PlayerSegment(string id)
    {
        // A slot id yields a segment only if the catalog knows it and the action belongs to the
        // player set, so admin-only actions never appear on the player wheel.
        WheelAction? action = ActionWheelCatalog.Find(id);
        if (action == null || !ActionWheelCatalog.Player.Contains(action))
            return null;

        (bool visible, bool enabled, string? hint) = PlayerWheelAvailability(id);
        // A hidden action returns null. A visible but disabled one still gets a segment, carrying
        // its hint.
        if (!visible)
            return null;

        // The label is localised when the wheel is built, so it follows the language active at
        // that moment.
        return new ActionWheelWindow.Segment(id, Loc.T(action.LabelKey), action.Glyph, enabled, action.Destructive, hint);
    }

    internal (bool Visible, bool Enabled, string? Hint) PlayerWheelAvailability(string id)
    {
        // Returns a (Visible, Enabled, Hint) tuple, where a hint is supplied only for visible but
        // disabled entries. Example: "shop" with its tab available but the gate inactive gives
        // (true, false, the after-join hint).
        switch (id)
        {
            case "dashboard":
            case "storage":
            case "shop":
            case "map":
            case "quests":
            case "groups":
                // Tab entries follow tab availability exactly: a tab that is not available is
                // hidden from the wheel.
                if (!IsTabAvailable(id))
                    return (false, false, null);
                // Only the dashboard works before the gate is active. The other tabs stay visible
                // but disabled, with a hint.
                if (id != "dashboard" && !IsGateActive)
                    return (true, false, Loc.T("Wheel_Hint_AfterJoin"));
                return (true, true, null);
            case "voice":
                // Voice and the skin editor are hidden, not disabled, when their feature cannot be
                // used.
                if (!IsVoiceFeatureUsable())
                    return (false, false, null);
                return (true, true, null);
            case "skin-editor":
                if (!IsSkinFeatureUsable())
                    return (false, false, null);
                return (true, true, null);
            case "minimap":
                // The minimap is always shown; it is enabled only once the gate is active.
                if (!IsGateActive)
                    return (true, false, Loc.T("Wheel_Hint_AfterJoin"));
                return (true, true, null);
            case "support":
                // Support mirrors the header's support button, so the wheel entry appears only
                // while that button is visible.
                if (SupportHeaderButton.Visibility != Visibility.Visible)
                    return (false, false, null);
                return (true, true, null);
            // Settings is always visible and enabled.
            case "settings":
                return (true, true, null);
            // Any id not listed here is hidden, so new catalog entries stay off the wheel until
            // they get a case.
            default:
                return (false, false, null);
        }
    }
}
