using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Modules.Wydalanie;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.Live;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

// The window's construction: its services, the UI (InitializeComponent), timers and window events.
public partial class MainWindow
{
    private readonly DispatcherTimer _refreshTimer = new();
    private readonly DispatcherTimer _updateTimer = new();
    private readonly DispatcherTimer _overlayMeTimer = new();
    private readonly DispatcherTimer _entitlementTimer = new();
    private DispatcherTimer? _garageCooldownTimer;
    private DispatcherTimer? _groupsSearchTimer;
    private DispatcherTimer? _supportTimer;
    private DispatcherTimer? _wydalanieTimer;
    private bool _renderingMutations;
    private StackPanel? _storageDetails;
    private string? _selectedStorageKey;
    private string? _initialSpecies;
    private Point? _playerMapDragStart;

    // The overlay window, or (standaloneSkinEditor) the skin editor that skinParent opens.
    public MainWindow(bool standaloneSkinEditor = false, MainWindow? skinParent = null)
    {
        _standaloneSkinEditor = standaloneSkinEditor;
        _owner = skinParent;
        _adminGate = new Services.AldaDexAdmin.AdminOpenGate();
        _serverLost = new ActiveServerLostGate();
        _garageCooldown = new GarageCooldownState();
        _gate = new OverlayGate();
        _liveModel = new ServerLiveModel();
        _liveHeading = new MovementHeading();
        _currentPlayer = new CurrentPlayerState();
        _mapAssets = new AldaDexMapAssets();
        _trail = new PositionTracker();
        _wydalanie = new WydalanieCardState();
        _primeFallback = Alvefen.Contracts.PrimeGoalsModel.DefaultLabels;
        _leftVisible = true;
        _rightVisible = true;
        InitializeComponent();
        InitializeSupportPanel();
        InitializeNotificationCenter();
        _refreshTimer.Tick += OnRefreshTimerTick;
        _overlayMeTimer.Tick += OnOverlayMeTimerTick;
        _updateTimer.Tick += OnUpdateTimerTick;
        _offlineTimer.Tick += OnOfflineTimerTick;
        _licenseTimer.Tick += OnLicenseTimerTick;
        _currentPlayer.Changed += OnCurrentPlayerChangedEvent;
        App.Branding.PropertyChanged += OnBrandingPropertyChanged;
        if (App.SwitchCoordinator != null)
            App.SwitchCoordinator.ServerSwitched += OnServerSwitched;
        Loaded += OnWindowLoaded;
        Activated += OnWindowActivatedSyncWidgets;
        Deactivated += OnWindowDeactivatedSyncWidgets;
        StateChanged += OnWindowStateChangedSync;
        IsVisibleChanged += OnWindowVisibilityChangedSync;
        Closed += OnClosedDetachBranding;
        Closed += OnClosedDetachServerSwitch;
        Closed += OnWindowClosed;
        ApplyRefreshTimerState();
        _offlineLimit = OfflineShutdownAfter;
        if (!_standaloneSkinEditor)
        {
            _offlineTimer.Start();
            _licenseTimer.Start();
        }
    }
}
