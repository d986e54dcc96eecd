using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using WinControls = System.Windows.Controls;
using WinMedia = System.Windows.Media;
using WpfControls = System.Windows.Controls;
using Shapes = System.Windows.Shapes;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    private AldaDexServerAccess _access;

    private bool _accessRevoked;

    private readonly bool _ownerMode;

    private IAldaDexAdminSessionHost _adminSessionHost;

    private bool IsAldaDexOwner => !_accessRevoked && _access.IsOwner;

    private string _capabilitiesSteamId;
    private bool _capabilitiesLoading;
    private bool _catalogLoading;
    private string _playerPageLoadingFor;
    private string _playerPageFor;
    private string _playerPageError;
    private readonly HashSet<string> _characterWriteInFlight = new(StringComparer.Ordinal);
    private PendingVitalsRefill _pendingVitalsRefill;
    private bool _sessionRefreshInFlight;

    internal const double PaletteFieldWidth = 280;
    internal const double PaletteFieldGap = 12;
    internal const double PaletteChipsMinWidth = 200;
    private readonly List<(AdminPaletteEntry Entry, WpfControls.Border Shell)> _paletteRows = [];
    private int _paletteHighlight;
    private IInputElement? _paletteReturnFocus;
    private bool _paletteHidWebAdmin;
    private (double Width, double MidW, double Max)? _paletteFieldInputs;

    private readonly AlvefenApiClient _api;
    private OverlayAdminAccessDto _context;
    private readonly AdminWindowPlacement _placement;
    private readonly CancellationTokenSource _closed;
    private IReadOnlyList<OverlayAdminPlayerDto>? _data;
    private bool _listLoaded;
    private bool _busy;
    private DateTimeOffset _nextRequest;
    private int _selectionVersion;
    private string _tab;

    private string? _bundleSteamId;
    private OverlayAdminPlayerDto? _cachedDetail;
    private string? _detailError;
    private GarageResponseDto? _cachedGarage;
    private string? _garageError;
    private WalletResponseDto? _cachedWallet;
    private string? _walletError;
    private OverlayAdminPlayerPositionDto? _cachedPosition;
    private CancellationTokenSource? _bundleCts;
    private bool _reloadAfterBusy;
    private bool _bundleFresh;
    private readonly Dictionary<string, PlayerBundle> _bundles = new(StringComparer.Ordinal);
    private DateTimeOffset _accessCheckedAt = DateTimeOffset.MinValue;

    private readonly WpfControls.Grid _workspace;
    private DateTime? _statusUpdatedAt;
    private string? _statusUpdatedText;
    private string? _overlayFilter;
    private bool _renderingTab;
    private int _garageSelected;
    private string? _deathSnapshotsFor;
    private string? _deathSnapshotsLoadingFor;
    private DinoDeathSnapshotsDto? _deathSnapshots;
    private string? _deathSnapshotsError;
    private Guid? _restoreDetailsId;
    private readonly Dictionary<Guid, (string, string)> _restoreChoices = new();
    private readonly HashSet<Guid> _restoreInFlight = new();

    private readonly Dictionary<string, (DateTimeOffset At, OverlayAdminDiscordTicketOptionsDto Data, ApiError Error)> _discordForPlayer = new(StringComparer.Ordinal);
    private readonly HashSet<string> _discordForPlayerLoading = new(StringComparer.Ordinal);
    private (string SteamUserId, DiscordTicketForPlayerDialog.Draft Draft, string RequestId)? _discordCreatePending;
    private (OverlayAdminPlayerDto Player, WpfControls.StackPanel Host)? _discordSection;
    private IReadOnlyList<OverlayAdminDiscordTicketDto>? _discordInbox;
    private bool _discordGuildLinked;
    private DateTimeOffset? _discordInboxAt;
    private bool _discordInboxLoading;
    private string? _discordInboxError;
    private Guid? _selectedDiscordTicket;
    private OverlayAdminDiscordTicketDto? _discordDetail;
    private string _discordReplyDraft = "";
    private string _discordReplyRequestId = "";

    private AdminExtrasOverviewDto? _extras;
    private ExtrasOfferKind _extrasCategory = ExtrasOfferKind.VipPackage;
    private (ExtrasOfferKind Kind, string Id)? _extrasEditing;
    private int _extrasVersion;
    private bool _extrasBusy;
    private DateTimeOffset _extrasMirrorReadAt = DateTimeOffset.MinValue;
    private ExtrasSpeciesRuleDto? _extrasRuleDraft;
    internal const string TiersChangedCode = "extras_tiers_changed";
    private ExtrasTierEditorState? _extrasTiers;
    private string _garageMode = GarageModeBulk;
    private GarageAdminState? _garageAdmin;
    private string? _garageAdminFor;
    private string? _garageAdminError;
    private bool _garageAdminLoading;
    private int _garageAdminVersion;
    private string? _garageSelectedId;

    private int _ingameAdminsVersion;
    private bool _ingameAdminBusy;
    private AldaDexStaffPageState? _ingameAdminPage;
    private readonly Dictionary<string, IngameAdminRowStatus> _ingameAdminRowState
        = new(StringComparer.Ordinal);
    private bool _ingameAdminMigrationOpen;
    private GameAgentIngameAdminStatusDto? _ingameAdminAgent;
    private IngameAdminManualListDto? _ingameAdminManual;
    private ApiError? _ingameAdminManualError;
    private bool _ingameAdminManualBusy;
    private int _ingameAdminManualVersion;

    private const double S1 = 4, S2 = 8, S3 = 12, S4 = 16, S5 = 24, S6 = 32;
    private readonly Stack<WpfControls.Panel> _cardTargets = new();
    private WpfControls.Panel? _rootTarget;

    private OverlayAdminMapDto? _mapData;
    private OverlayAdminTrailDto? _trail;
    private int _trailMinutes;
    private bool _mapLoading;
    private string? _mapError;
    private WinMedia.ImageSource? _adminBasemap;
    private bool _adminBasemapRequested;
    private bool _mapTimerHooked;
    private const double MapSurface = 1000;
    private readonly MapViewport _adminMapView = new();
    private WpfControls.Grid? _adminMapRoot;
    private WpfControls.Image? _adminBasemapImage;
    private WinMedia.ScaleTransform? _adminMapScale;
    private WinMedia.TranslateTransform? _adminMapTranslate;
    private readonly WinMedia.ScaleTransform _adminMarkerScale = new();
    private WpfControls.Canvas? _adminTrailLayer;
    private WpfControls.Canvas? _adminMarkerLayer;
    private WpfControls.StackPanel? _adminMapSide;

    private readonly AdminMessageRateLimiter _messageLimiter;
    private readonly List<MessageRecipient> _messageRecipients = new();
    private string? _messageDraft;
    private string? _messageSearch;
    private bool _ownerRecheckRunning;
    private ApiError? _ownerModeIngameAgentError;
    private (WpfControls.Border, WpfControls.StackPanel)? _playerContact;
    private readonly HashSet<string> _teleportInFlight = new();

    // Role policy workspace.
    private StaffRolePoliciesDto? _rolePolicies;
    private int _rolePoliciesVersion;
    private string? _policyRoleId;
    private HashSet<string> _policyDraft = new(StringComparer.Ordinal);
    private bool _policyDraftEnabled;
    private string _policySearch = "";
    private bool _policySaving;
    private WinControls.StackPanel? _policyItemsHost;
    private WinControls.StackPanel? _policyFooterHost;

    private readonly LatestRequestGate _serverView = new();
    private string _serverGroup = "overview";
    private readonly Dictionary<string, string> _serverSub = new()
    {
        ["world"] = "time", ["priority"] = "line", ["messaging"] = "compose",
    };
    private LogsQuery _logsQuery = LogsQuery.Empty;
    private bool _prefetchRunning;
    private WpfControls.Grid? _serverShell;
    private WpfControls.StackPanel? _serverContent;
    private WpfControls.ScrollViewer? _serverScroll;
    private readonly Dictionary<string, WpfControls.Button> _serverNavButtons = new(StringComparer.Ordinal);
    private string _announcementSelected = AnnouncementKind.ChatAnnounce;
    private DateTimeOffset _staffMirrorAt = DateTimeOffset.MinValue;
    private bool _staffMirrorRunning;
    private bool _staffHintShown;

    private const double SupportDrawerBreakpoint = 1120;
    private readonly LatestRequestGate _supportView = new();
    private TicketQueueQuery _ticketQuery = TicketQueueQuery.Empty;
    private TicketQueuePage? _ticketQueue;
    private DateTimeOffset? _ticketQueueAt;
    private string? _ticketQueueError;
    private TicketQueueQuery _ticketQueueLoadingFor;
    private string? _selectedTicket;
    private string? _ticketDetailFor;
    private TicketDetailState? _ticketDetail;
    private string? _ticketDetailError;
    private string? _ticketLoadingFor;
    private string _replyDraft = "";
    private bool _replyInternal;
    private string? _replyComposerFor;
    private WpfControls.Grid? _supportGrid;
    private WpfControls.TextBox? _ticketSearch;
    private WpfControls.TextBlock? _ticketCount;
    private WpfControls.ContentControl? _ticketFilters;
    private WpfControls.CheckBox? _ticketUrgent;
    private WpfControls.StackPanel? _queueList;
    private WpfControls.ContentControl? _threadHeader;
    private WpfControls.ContentControl? _replyHost;
    private WpfControls.ScrollViewer? _threadScroll;
    private WpfControls.StackPanel? _threadBody;
    private WpfControls.ScrollViewer? _manageScroll;
    private WpfControls.StackPanel? _manageBody;
    private WpfControls.Border? _manageDrawer;
    private WpfControls.StackPanel? _manageDrawerBody;
    private bool _supportNarrow;
    private bool _manageDrawerOpen;
    private bool _archiveMode;
    private IReadOnlyList<OverlayAdminArchivedTicketDto>? _archive;
    private bool _archiveLoading;
    private string? _archiveError;
    private IReadOnlyList<OverlayAdminConversationDto>? _teamInbox;
    private DateTimeOffset? _teamInboxAt;
    private bool _teamInboxLoading;
    private string? _teamInboxError;
    private AdminTicketOrigin _ticketOrigin;
    private Guid? _selectedTeamConversation;
    private string _teamReplyDraft = "";

    private WeatherPageState? _weatherDraftFrom;
    private bool _weatherDraftEnabled;
    private bool _weatherDraftLoop;
    private List<WeatherStep>? _weatherDraftSteps;
    private WpfControls.StackPanel? _weatherStepsHost;
    private bool _weatherSaving;

    private const string AldaDexOrigin = "https://aldadex.eu";
    private bool _webAdminInitializing;
    private bool _webAdminReady;
    private Window? _webAdminPopup;
    private CoreWebView2Environment? _webAdminEnvironment;
    private readonly Dictionary<string, TaskCompletionSource<string>> _pendingAsyncScriptResults
        = new(StringComparer.Ordinal);
    private TaskCompletionSource<bool>? _pendingNavigation;
    private readonly Dictionary<string, FrameworkElement> _wheelAnchors = new(StringComparer.Ordinal);
    private string? _pendingWheelAnchor;

    internal WpfControls.Border _shell;
    internal WpfControls.ColumnDefinition _railColumn;
    internal WpfControls.Border _rail;
    internal WpfControls.Border _railLogo;
    internal WpfControls.ScrollViewer _railScroll;
    internal WpfControls.StackPanel _navTabs;
    internal WpfControls.Button _playersTab;
    internal WpfControls.Button _mapTab;
    internal WpfControls.Button _garageTab;
    internal WpfControls.Button _walletTab;
    internal WpfControls.Button _supportTab;
    internal WpfControls.Button _serverTab;
    internal WpfControls.Button _shopTab;
    internal WpfControls.Button _teamTab;
    internal WpfControls.Button _rolesTab;
    internal WpfControls.Button _webAdminTab;
    internal WpfControls.Grid _headerBar;
    internal WpfControls.StackPanel _headerTitle;
    internal WpfControls.TextBlock _product;
    internal WpfControls.TextBlock _header;
    internal WpfControls.TextBlock _role;
    internal WpfControls.Border _onlineChip;
    internal WpfControls.TextBlock _onlineChipText;
    internal WpfControls.Border _sessionChip;
    internal Shapes.Ellipse _sessionDot;
    internal WpfControls.TextBlock _sessionText;
    internal WpfControls.Button _paletteField;
    internal WpfControls.TextBlock _paletteFieldKey;
    internal WpfControls.TextBlock _paletteFieldText;
    internal WpfControls.Button _paletteIcon;
    internal WpfControls.Button _refresh;
    internal WpfControls.TextBlock _refreshLabel;
    internal WpfControls.Button _hotkey;
    internal WpfControls.Button _close;
    internal WpfControls.ColumnDefinition _listColumn;
    internal WpfControls.Border _listPane;
    internal WpfControls.TextBox _search;
    internal WpfControls.TextBlock _searchHint;
    internal WpfControls.Border _overlayFilterHost;
    internal WpfControls.TextBlock _count;
    internal WpfControls.ListBox _players;
    internal WpfControls.TextBlock _empty;
    internal WpfControls.Border _detailPane;
    internal WpfControls.ScrollViewer _detailScroll;
    internal WpfControls.StackPanel _detail;
    internal WpfControls.Border _webAdminPane;
    internal WpfControls.Button _webBack;
    internal WpfControls.Button _webForward;
    internal WpfControls.Button _webRefresh;
    internal WpfControls.Button _webHome;
    internal WpfControls.TextBlock _webTitle;
    internal WpfControls.Button _webOpenPlayer;
    internal WpfControls.Button _webResetSession;
    internal Microsoft.Web.WebView2.Wpf.WebView2 _webAdminBrowser;
    internal WpfControls.Border _webAdminError;
    internal WpfControls.TextBlock _webAdminErrorText;
    internal WpfControls.Button _webRetry;
    internal WpfControls.Button _webHomeFallback;
    internal WpfControls.TextBlock _status;
    internal WpfControls.TextBlock _closeHint;
    internal WpfControls.Grid _paletteLayer;
    internal WpfControls.Border _paletteBackdrop;
    internal WpfControls.Border _palette;
    internal WpfControls.TextBox _paletteQuery;
    internal WpfControls.TextBlock _paletteQueryHint;
    internal WpfControls.TextBlock _paletteFooter;
    internal WpfControls.ScrollViewer _paletteScroll;
    internal WpfControls.StackPanel _paletteResults;

    private bool Allowed(AdminArea area)
        => !_accessRevoked && (_ownerMode
            ? AdminOwnerMode.AreaAllowed(area)
            : AdminAccessMap.Allows(_access, area)
                && PolicyAllows(AdminPolicyKeys.Area(area.ToString())));

    private bool PolicyAllows(string key)
        => _context.IsServerOwner || _context.PolicyKeys?.Contains(key) == true;

    internal static bool IsLinkedStaffWithoutRolePolicy(OverlayAdminAccessDto context)
        => !context.IsServerOwner
            && context.StaffSource == "aldadex"
            && !(context.PolicyKeys?.Count > 0);

    private IEnumerable<WpfControls.Button> NavTabs => _navTabs.Children.OfType<WpfControls.Button>().Append(_webAdminTab);

    internal void ApplyAlvefenContext(OverlayAdminAccessDto context)
    {
        if (_ownerMode && !context.PlatformOwnerMode)
        {
            _context = context;
            ShowAccessRevoked();
            return;
        }
        var policyChanged = !(_context.PolicyKeys ?? [])
                             .SequenceEqual(context.PolicyKeys ?? [], StringComparer.Ordinal)
                         || _context.IsServerOwner != context.IsServerOwner;
        _context = context;
        if (!policyChanged || _accessRevoked || _role is null) return;
        ApplyAccessToShell();
        if (!IsTabAllowed(_tab)) SelectTab(FirstAllowedTab());
    }

    /// <summary>True when any policy mapping the capability is granted.</summary>
    private bool CanWrite(AdminCapability capability)
        => AdminRolePolicyCatalog.PolicyKeysOf(capability).Any(key => CanWrite(capability, key));

    private bool CanWrite(AdminCapability capability, string policyKey)
        => !_accessRevoked
            && AdminAccessMap.Allows(_access, capability)
            && PolicyAllows(policyKey)
            && (AdminSessionHost?.AccessAllows(capability) ?? true);

    private bool CanTeleport(AdminTeleportMode mode)
        => CanWrite(AdminCapability.AdminTeleport, AdminRolePolicyCatalog.PolicyKeyOf(mode));

    private bool Guard(AdminCapability capability)
    {
        if (CanWrite(capability))
            return true;
        ToastWindow.ShowMessage(this, AdminText.NoPermissionForAction, true);
        return false;
    }

    private bool GuardTeleport(AdminTeleportMode mode)
    {
        if (CanTeleport(mode))
            return true;
        ToastWindow.ShowMessage(this, AdminText.NoPermissionForAction, true);
        return false;
    }

    private void InitAccess(AldaDexServerAccess access)
    {
        _access = access;
        if (_ownerMode)
        {
            _accessTimer.Tick += async (_, _) => await RecheckOwnerModeAccessAsync();
            _accessTimer.Start();
            return;
        }
        _accessTimer.Tick += async (_, _) =>
        {
            if (AdminSessionHost is not { } host) return;
            try { await host.RefreshAccessAsync(false, _closed.Token); }
            catch { /* stale access remains until a later bounded retry */ }
            await SyncStaffMirrorAsync();
        };
    }

    private void AttachAccessHost(IAldaDexAdminSessionHost host)
    {
        if (host is null || _access is null) return;
        host.SetInitialAccess(_access);
        host.AccessChanged += (sender, _) =>
        {
            if (ReferenceEquals(sender, AdminSessionHost))
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnAccessChanged));
        };
        if (!_accessRevoked && !_closed.IsCancellationRequested) _accessTimer.Start();
        if (_role is not null) ApplyAccessToShell();
        _ = SyncStaffMirrorAsync();
        ShowStaffLinkHintIfNeeded();
    }

    private void OnAccessChanged()
    {
        if (_closed.IsCancellationRequested || _accessRevoked || AdminSessionHost is not { } host)
            return;
        switch (host.AccessState)
        {
            case AldaDexAccessState.Granted when host.CurrentAccess is { } updated:
                _access = updated;
                break;
            case AldaDexAccessState.Revoked or AldaDexAccessState.Rejected
                or AldaDexAccessState.Unavailable:
                ShowAccessRevoked();
                return;
            default:
                return;
        }
        ApplyAccessToShell();
        if (!IsTabAllowed(_tab))
        {
            SelectTab(FirstAllowedTab());
        }
        else if (_tab == "Server")
        {
            ShowServerSection(false);
        }
        else if (_tab == "Support")
        {
            RenderSupport();
        }
        else if (_tab == "WebAdmin")
        {
            return;
        }
        else if (_bundleSteamId is not null)
        {
            RenderTab();
        }
    }

    private void ShowAccessRevoked()
    {
        _accessRevoked = true;
        _accessTimer.Stop();
        ClosePalette(false);
        _serverView.CancelAll();
        _supportView.CancelAll();
        foreach (var tab in NavTabs) tab.Visibility = Visibility.Collapsed;
        _listPane.Visibility = Visibility.Collapsed;
        ApplyListColumn();
        _webAdminPane.Visibility = Visibility.Collapsed;
        _detailPane.Visibility = Visibility.Visible;
        UseWorkspace(false);
        ClearRoot();
        EmptyState(AdminText.AccessRevoked, AdminText.AccessRevokedHint, "\uE72E");
        _status.Text = AdminText.AccessRevoked;
        _refresh.IsEnabled = false;
        UpdateOnlineChip();
        SyncAdminWheel();
    }

    private bool IsTabAllowed(string tab)
        => !_accessRevoked && (_ownerMode
            ? AdminOwnerMode.TabAllowed(tab)
                && (tab != "Server" || VisibleServerGroupKeys(true).Any())
            : tab == "Roles"
                ? _context.IsServerOwner
                : PolicyAllows(AdminPolicyKeys.Tab(tab)) && tab switch
                {
                    "Players" => Allowed(AdminArea.Players),
                    "Map" => AdminAccessMap.Allows(_access, AdminArea.Players),
                    "Garage" => Allowed(AdminArea.Garage),
                    "Wallet" => Allowed(AdminArea.Wallet),
                    "Support" => AdminSessionHost is not null && Allowed(AdminArea.Tickets),
                    "Server" => VisibleServerGroupKeys(true).Any(),
                    "Team" => CanManageIngameAdmins,
                    "Shop" => ExtrasLicensed,
                    "WebAdmin" => true,
                    _ => false,
                });

    private string FirstAllowedTab()
        => new[] { "Players", "Support", "Server", "Garage", "Wallet", "Team", "Shop", "Map", "Roles" }
               .FirstOrDefault(IsTabAllowed) ?? "None";

    private void ApplyAccessToShell()
    {
        foreach (var tab in NavTabs)
            tab.Visibility = IsTabAllowed((string)tab.Tag) ? Visibility.Visible : Visibility.Collapsed;
        _role.Text = _ownerMode
            ? Loc.T("AdminUi_OwnerMode_Badge")
            : _access.IsOwner ? AdminText.RoleOwner : AdminText.RoleMember;
        _role.ToolTip = _ownerMode
            ? Loc.T("AdminUi_OwnerMode_Tooltip")
            : AdminText.RoleTooltip;
    }

    /// <summary>Hides everything and shows a clear message instead of a search prompt.</summary>
    private void ShowNoPermissions()
    {
        _listPane.Visibility = Visibility.Collapsed;
        ApplyListColumn();
        _webAdminPane.Visibility = Visibility.Collapsed;
        _detailPane.Visibility = Visibility.Visible;
        UseWorkspace(false);
        ClearRoot();
        if (IsLinkedStaffWithoutRolePolicy(_context))
            EmptyState(AdminText.NoRoleAccess, AdminText.NoRoleAccessHint, "\uE72E");
        else
            EmptyState(AdminText.NoPermissions, AdminText.NoPermissionsHint, "\uE72E");
    }
}
