/*
 * Holds the admin window's state and decides what the signed-in user may see and change. Rights
 * come from two sources that must both agree: `_access`, the server access map checked through
 * `AdminAccessMap`, and `_context`, which carries the policy keys and the server-owner flag; owner
 * mode checks `AdminOwnerMode` instead. `InitAccess` must run before `AttachAccessHost`, which
 * does nothing while `_access` is null. After that, the timer and the host's `AccessChanged` event
 * keep `_access` current and re-render the open tab. `ShowAccessRevoked` sets a latch that makes
 * every check here return false, and no shown code clears it.
 */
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
    /// <summary>
    /// Replaced only when the session host reports `Granted` with a non-null `CurrentAccess`; every
    /// tab and capability check consults it.
    /// </summary>
    private AldaDexServerAccess _access;

    /// <summary>
    /// Once set, `Allowed`, `CanWrite`, `IsTabAllowed` and `IsAldaDexOwner` all return false, and
    /// no shown code sets it back.
    /// </summary>
    private bool _accessRevoked;

    /// <summary>
    /// Read-only for the window's lifetime; it switches every check between the `AdminOwnerMode`
    /// rules and the access map plus policy rules.
    /// </summary>
    private readonly bool _ownerMode;

    private IAldaDexAdminSessionHost _adminSessionHost;

    private bool IsAldaDexOwner => !_accessRevoked && _access.IsOwner;

    private string _capabilitiesSteamId;
    private bool _capabilitiesLoading;
    private bool _catalogLoading;
    private string _playerPageLoadingFor;
    private string _playerPageFor;
    private string _playerPageError;
    private PendingVitalsRefill _pendingVitalsRefill;
    private bool _sessionRefreshInFlight;

    internal const double PaletteFieldWidth = 280;
    internal const double PaletteFieldGap = 12;
    internal const double PaletteChipsMinWidth = 200;
    private IInputElement? _paletteReturnFocus;
    private bool _paletteHidWebAdmin;
    private (double Width, double MidW, double Max)? _paletteFieldInputs;

    private readonly AlvefenApiClient _api;
    private OverlayAdminAccessDto _context;
    private readonly AdminWindowPlacement _placement;
    private bool _listLoaded;
    private bool _busy;
    private DateTimeOffset _nextRequest;
    private int _selectionVersion;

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

    private DateTime? _statusUpdatedAt;
    private string? _statusUpdatedText;
    private bool _renderingTab;
    private int _garageSelected;
    private string? _deathSnapshotsFor;
    private string? _deathSnapshotsLoadingFor;
    private DinoDeathSnapshotsDto? _deathSnapshots;
    private string? _deathSnapshotsError;
    private Guid? _restoreDetailsId;

    private (string SteamUserId, DiscordTicketForPlayerDialog.Draft Draft, string RequestId)? _discordCreatePending;
    private (OverlayAdminPlayerDto Player, WpfControls.StackPanel Host)? _discordSection;
    private IReadOnlyList<OverlayAdminDiscordTicketDto>? _discordInbox;
    private bool _discordGuildLinked;
    private DateTimeOffset? _discordInboxAt;
    private bool _discordInboxLoading;
    private string? _discordInboxError;
    private Guid? _selectedDiscordTicket;
    private OverlayAdminDiscordTicketDto? _discordDetail;
    private string _discordReplyRequestId = "";

    private AdminExtrasOverviewDto? _extras;
    private ExtrasOfferKind _extrasCategory = ExtrasOfferKind.VipPackage;
    private (ExtrasOfferKind Kind, string Id)? _extrasEditing;
    private int _extrasVersion;
    private bool _extrasBusy;
    private ExtrasSpeciesRuleDto? _extrasRuleDraft;
    internal const string TiersChangedCode = "extras_tiers_changed";
    private ExtrasTierEditorState? _extrasTiers;
    private GarageAdminState? _garageAdmin;
    private string? _garageAdminFor;
    private string? _garageAdminError;
    private bool _garageAdminLoading;
    private int _garageAdminVersion;
    private string? _garageSelectedId;

    private int _ingameAdminsVersion;
    private bool _ingameAdminBusy;
    private AldaDexStaffPageState? _ingameAdminPage;
    private bool _ingameAdminMigrationOpen;
    private GameAgentIngameAdminStatusDto? _ingameAdminAgent;
    private IngameAdminManualListDto? _ingameAdminManual;
    private ApiError? _ingameAdminManualError;
    private bool _ingameAdminManualBusy;
    private int _ingameAdminManualVersion;

    private const double S1 = 4, S2 = 8, S3 = 12, S4 = 16, S5 = 24, S6 = 32;
    private WpfControls.Panel? _rootTarget;

    private OverlayAdminMapDto? _mapData;
    private OverlayAdminTrailDto? _trail;
    private bool _mapLoading;
    private string? _mapError;
    private WinMedia.ImageSource? _adminBasemap;
    private bool _adminBasemapRequested;
    private bool _mapTimerHooked;
    private const double MapSurface = 1000;
    private WpfControls.Grid? _adminMapRoot;
    private WpfControls.Image? _adminBasemapImage;
    private WinMedia.ScaleTransform? _adminMapScale;
    private WinMedia.TranslateTransform? _adminMapTranslate;
    private WpfControls.Canvas? _adminTrailLayer;
    private WpfControls.Canvas? _adminMarkerLayer;
    private WpfControls.StackPanel? _adminMapSide;

    private bool _ownerRecheckRunning;
    private ApiError? _ownerModeIngameAgentError;
    private (WpfControls.Border, WpfControls.StackPanel)? _playerContact;

    // Role policy workspace.
    private StaffRolePoliciesDto? _rolePolicies;
    private int _rolePoliciesVersion;
    private string? _policyRoleId;
    private bool _policyDraftEnabled;
    private bool _policySaving;
    private WinControls.StackPanel? _policyItemsHost;
    private WinControls.StackPanel? _policyFooterHost;

    private bool _prefetchRunning;
    private WpfControls.Grid? _serverShell;
    private WpfControls.StackPanel? _serverContent;
    private WpfControls.ScrollViewer? _serverScroll;
    private string? _announcementSelected;
    private bool _staffMirrorRunning;
    private bool _staffHintShown;

    private const double SupportDrawerBreakpoint = 1120;
    private TicketQueuePage? _ticketQueue;
    private DateTimeOffset? _ticketQueueAt;
    private string? _ticketQueueError;
    private TicketQueueQuery _ticketQueueLoadingFor;
    private string? _selectedTicket;
    private string? _ticketDetailFor;
    private TicketDetailState? _ticketDetail;
    private string? _ticketDetailError;
    private string? _ticketLoadingFor;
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

    private WeatherPageState? _weatherDraftFrom;
    private bool _weatherDraftEnabled;
    private bool _weatherDraftLoop;
    private WpfControls.StackPanel? _weatherStepsHost;
    private bool _weatherSaving;

    private const string AldaDexOrigin = "https://aldadex.eu";
    private bool _webAdminInitializing;
    private bool _webAdminReady;
    private Window? _webAdminPopup;
    private CoreWebView2Environment? _webAdminEnvironment;
    private TaskCompletionSource<bool>? _pendingNavigation;
    private string? _pendingWheelAnchor;


    /// <summary>
    /// An area needs both the access map and the matching area policy key. For example, a member
    /// whose access map grants `Players` but whose `_context.PolicyKeys` lack the `Players` area
    /// key gets false, unless `_context.IsServerOwner` is true.
    /// </summary>
    private bool Allowed(AdminArea area)
        => !_accessRevoked && (_ownerMode
            ? AdminOwnerMode.AreaAllowed(area)
            : AdminAccessMap.Allows(_access, area)
                && PolicyAllows(AdminPolicyKeys.Area(area.ToString())));

    /// <summary>
    /// Server owners pass every policy key. A null `PolicyKeys` list compares as not true, so it
    /// denies.
    /// </summary>
    private bool PolicyAllows(string key)
        => _context.IsServerOwner || _context.PolicyKeys?.Contains(key) == true;

    /// <summary>
    /// A null or empty key list both count as having no role policy, because `null &gt; 0` is
    /// false. The source comparison is an exact, case-sensitive match on "aldadex".
    /// </summary>
    internal static bool IsLinkedStaffWithoutRolePolicy(OverlayAdminAccessDto context)
        => !context.IsServerOwner
            && context.StaffSource == "aldadex"
            && !(context.PolicyKeys?.Count > 0);

    /// <summary>
    /// The web admin tab sits outside `_navTabs`, so it is appended to make visibility changes
    /// cover it too.
    /// </summary>
    private IEnumerable<WpfControls.Button> NavTabs => _navTabs.Children.OfType<WpfControls.Button>().Append(_webAdminTab);

    /// <summary>
    /// In owner mode, a context that no longer carries `PlatformOwnerMode` revokes access
    /// immediately, and the new context is still stored.
    /// </summary>
    internal void ApplyAlvefenContext(OverlayAdminAccessDto context)
    {
        if (_ownerMode && !context.PlatformOwnerMode)
        {
            _context = context;
            ShowAccessRevoked();
            return;
        }
        // Null key lists count as empty. The comparison depends on order, so the same keys in a
        // new order count as a change and only cause a harmless re-apply.
        var policyChanged = !(_context.PolicyKeys ?? [])
                             .SequenceEqual(context.PolicyKeys ?? [], StringComparer.Ordinal)
                         || _context.IsServerOwner != context.IsServerOwner;
        _context = context;
        // `_context` is already updated even when returning here. A null `_role` means the shell
        // controls are not built yet, and `ApplyAccessToShell` would fail on it.
        if (!policyChanged || _accessRevoked || _role is null) return;
        ApplyAccessToShell();
        if (!IsTabAllowed(_tab)) SelectTab(FirstAllowedTab());
    }

    /// <summary>True when any policy mapping the capability is granted.</summary>
    private bool CanWrite(AdminCapability capability)
        => AdminRolePolicyCatalog.PolicyKeysOf(capability).Any(key => CanWrite(capability, key));

    /// <summary>
    /// All four conditions must hold, and a missing session host does not block. For example, a
    /// capability granted by the access map and by the policy key still fails if the host's
    /// `AccessAllows` returns false.
    /// </summary>
    private bool CanWrite(AdminCapability capability, string policyKey)
        => !_accessRevoked
            && AdminAccessMap.Allows(_access, capability)
            && PolicyAllows(policyKey)
            && (AdminSessionHost?.AccessAllows(capability) ?? true);

    /// <summary>
    /// Each teleport mode has its own policy key, so one mode can be permitted while another is
    /// denied for the same user.
    /// </summary>
    private bool CanTeleport(AdminTeleportMode mode)
        => CanWrite(AdminCapability.AdminTeleport, AdminRolePolicyCatalog.PolicyKeyOf(mode));

    /// <summary>
    /// Callers should abort their action on false; the user has already been shown the
    /// no-permission toast.
    /// </summary>
    private bool Guard(AdminCapability capability)
    {
        if (CanWrite(capability))
            return true;
        ToastWindow.ShowMessage(this, AdminText.NoPermissionForAction, true);
        return false;
    }

    /// <summary>
    /// Same contract as `Guard`, but checks the per-mode teleport key instead of any key for the
    /// capability.
    /// </summary>
    private bool GuardTeleport(AdminTeleportMode mode)
    {
        if (CanTeleport(mode))
            return true;
        ToastWindow.ShowMessage(this, AdminText.NoPermissionForAction, true);
        return false;
    }

    /// <summary>
    /// Owner mode starts the timer here, and its ticks only recheck owner access. In staff mode the
    /// timer is started later by `AttachAccessHost`, once a host exists.
    /// </summary>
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
            // Before a host is attached, the staff tick does nothing.
            if (AdminSessionHost is not { } host) return;
            // A failed refresh is swallowed so that the staff mirror sync below still runs on this
            // tick.
            try { await host.RefreshAccessAsync(false, _closed.Token); }
            catch { /* stale access remains until a later bounded retry */ }
            await SyncStaffMirrorAsync();
        };
    }

    /// <summary>
    /// Requires `InitAccess` to have set `_access` first. A null host or a null `_access` leaves
    /// the window without live access updates.
    /// </summary>
    private void AttachAccessHost(IAldaDexAdminSessionHost host)
    {
        if (host is null || _access is null) return;
        host.SetInitialAccess(_access);
        // Events from a host other than the current `AdminSessionHost` are ignored. Handling is
        // posted at background priority onto the UI thread, because the handler touches WPF
        // controls.
        host.AccessChanged += (sender, _) =>
        {
            if (ReferenceEquals(sender, AdminSessionHost))
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnAccessChanged));
        };
        // A revoked or closing window keeps its timer stopped.
        if (!_accessRevoked && !_closed.IsCancellationRequested) _accessTimer.Start();
        // Before the shell is built (`_role` is null), tab visibility is applied later by whoever
        // builds it.
        if (_role is not null) ApplyAccessToShell();
        // Started without awaiting, so attaching does not wait for the mirror sync.
        _ = SyncStaffMirrorAsync();
        ShowStaffLinkHintIfNeeded();
    }

    /// <summary>
    /// A closed window, an already revoked window or a missing host makes the notification a no-op.
    /// </summary>
    private void OnAccessChanged()
    {
        if (_closed.IsCancellationRequested || _accessRevoked || AdminSessionHost is not { } host)
            return;
        switch (host.AccessState)
        {
            // A `Granted` state with a null `CurrentAccess` falls through to `default` and changes
            // nothing.
            case AldaDexAccessState.Granted when host.CurrentAccess is { } updated:
                _access = updated;
                break;
            // Any of these three states revokes the window permanently through the
            // `_accessRevoked` latch.
            case AldaDexAccessState.Revoked or AldaDexAccessState.Rejected
                or AldaDexAccessState.Unavailable:
                ShowAccessRevoked();
                return;
            default:
                return;
        }
        ApplyAccessToShell();
        // If the current tab is no longer allowed, the user is moved to the first allowed tab;
        // otherwise the open view is rebuilt so its write controls follow the new rights.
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
            // The web admin view is left as it is; nothing here re-renders it.
            return;
        }
        else if (_bundleSteamId is not null)
        {
            RenderTab();
        }
    }

    /// <summary>
    /// The flag is set first, so any check made while the view is torn down already sees revoked
    /// access. Pending server and support work is cancelled, and refresh is disabled so nothing
    /// reloads the old data.
    /// </summary>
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

    /// <summary>
    /// In owner mode only the owner rules apply, and `Server` also needs at least one visible
    /// group. Otherwise `Roles` depends only on the server-owner flag, and every other tab needs
    /// its tab policy key plus the tab's own test. `Map` checks only the access map for `Players`
    /// and not the area policy key. `Support` also needs a session host, and unknown names are
    /// denied.
    /// </summary>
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

    /// <summary>
    /// Tabs are tried in a fixed priority order, and `WebAdmin` is not in it. For example, a user
    /// allowed only `Garage` and `Map` lands on `Garage`; if nothing passes, the result is "None".
    /// </summary>
    private string FirstAllowedTab()
        => new[] { "Players", "Support", "Server", "Garage", "Wallet", "Team", "Shop", "Map", "Roles" }
               .FirstOrDefault(IsTabAllowed) ?? "None";

    /// <summary>
    /// Each nav button's `Tag` must be a tab-name string, or the cast throws. `_role` must already
    /// exist.
    /// </summary>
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
        // Unlike `ShowAccessRevoked`, this sets no flag and leaves the nav tabs as they are, so a
        // later access change can restore the normal view.
        _listPane.Visibility = Visibility.Collapsed;
        ApplyListColumn();
        _webAdminPane.Visibility = Visibility.Collapsed;
        _detailPane.Visibility = Visibility.Visible;
        UseWorkspace(false);
        ClearRoot();
        // Linked staff who have no role policy get a message specific to missing role access
        // instead of the generic no-permissions text.
        if (IsLinkedStaffWithoutRolePolicy(_context))
            EmptyState(AdminText.NoRoleAccess, AdminText.NoRoleAccessHint, "\uE72E");
        else
            EmptyState(AdminText.NoPermissions, AdminText.NoPermissionsHint, "\uE72E");
    }
}
