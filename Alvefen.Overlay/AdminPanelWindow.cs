/*
 * Wires up and drives the main admin panel window: the constructor checks that the AldaDex access
 * matches the server, hooks search, selection, timer, load and close events, and then tab
 * switching takes over. Changing the player selection bumps _selectionVersion, cancels the pending
 * bundle load, and restores a cached bundle from _bundles. It then repaints and starts a debounce
 * timer, which loads the bundle only when AdminRequestRules.NeedsLoad says so. SelectTab and
 * OnLanguageChanged route on the string in _tab to each tab's render method. Closing the window
 * cancels _closed, which Accept, UpdateControls and OnLanguageChanged check before touching the
 * UI.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

using Grid = System.Windows.Controls.Grid;
using WebResourceRequestedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs;
using Alvefen.Contracts;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Microsoft.Web.WebView2.Core;
using WpfClipboard = System.Windows.Clipboard;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
	private DispatcherTimer _accessTimer = new() { Interval = TimeSpan.FromMinutes(2d) };
	private HashSet<string> _characterWriteInFlight = new(StringComparer.Ordinal);
	private List<(AdminPaletteEntry Entry, System.Windows.Controls.Border Row)> _paletteRows = new();
	private int _paletteHighlight = -1;
	/// <summary>
	/// Cancelled once, in the Closed handler; its token is passed to the access refresh, and its
	/// state stops late results and language events from repainting a closed window.
	/// </summary>
	private CancellationTokenSource _closed = new();
	/// <summary>
	/// Re-runs UpdateControls every 250 ms so the refresh button re-enables once the request
	/// cooldown passes without any other event; started on Loaded and stopped on Closed.
	/// </summary>
	private DispatcherTimer _lockTimer = new() { Interval = TimeSpan.FromMilliseconds(250d) };
	/// <summary>
	/// Debounces the player search: each keystroke stops and restarts it, so Filter runs once, 120
	/// ms after typing pauses.
	/// </summary>
	private DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(120d) };
	private IReadOnlyList<OverlayAdminPlayerDto> _data = Array.Empty<OverlayAdminPlayerDto>();
	/// <summary>
	/// Current tab key, compared as a plain string across SelectTab, RefreshClicked and
	/// OnLanguageChanged; "None" means no tab is permitted.
	/// </summary>
	private string _tab = "Players";
	/// <summary>
	/// Last loaded bundle per player id with its load time; read when restoring a selection and by
	/// the debounce's NeedsLoad check, and emptied by Clear.
	/// </summary>
	private Dictionary<string, PlayerBundle> _bundles = new(StringComparer.Ordinal);
	/// <summary>
	/// Delays the bundle fetch after a selection change, so scrolling through the list does not
	/// issue one request per row.
	/// </summary>
	private DispatcherTimer _selectDebounce = new() { Interval = AdminRequestRules.SelectionDebounce };
	private DateTimeOffset _accessCheckedAt = DateTimeOffset.MinValue;
	private Grid _workspace = new();
	private string _overlayFilter = "all";
	private Dictionary<Guid, (string, string)> _restoreChoices = new();
	private HashSet<Guid> _restoreInFlight = new();
	private Dictionary<string, (DateTimeOffset At, OverlayAdminDiscordTicketOptionsDto? Value, ApiError? Error)> _discordForPlayer = new();
	private HashSet<string> _discordForPlayerLoading = new();
	private string _discordReplyDraft = "";
	private DateTimeOffset _extrasMirrorReadAt = DateTimeOffset.MinValue;
	private string _garageMode = "existing";
	private Dictionary<string, IngameAdminRowStatus> _ingameAdminRowState = new(StringComparer.Ordinal);
	/// <summary>
	/// Stack of nested card panels; emptied by ClearRoot together with the root children.
	/// </summary>
	private Stack<System.Windows.Controls.Panel> _cardTargets = new();
	private int _trailMinutes = 15;
	private DispatcherTimer _mapTimer = new() { Interval = TimeSpan.FromSeconds(10d) };
	private MapViewport _adminMapView = new(MapSurface, MapSurface * AldaDexMapDefinition.AspectRatio, 1d, 3.2);
	private System.Windows.Media.ScaleTransform _adminMarkerScale = new(1d, 1d);
	private AdminMessageRateLimiter _messageLimiter = new();
	private List<MessageRecipient> _messageRecipients = new();
	private string _messageDraft = "";
	private string _messageSearch = "";
	private HashSet<string> _teleportInFlight = new(StringComparer.Ordinal);
	private HashSet<string> _policyDraft = new(StringComparer.Ordinal);
	private string _policySearch = "";
	/// <summary>
	/// Gate for Server tab requests; SelectTab cancels everything in it when another tab is chosen.
	/// </summary>
	private LatestRequestGate _serverView = new();
	private string _serverGroup = "Overview";
	/// <summary>
	/// Default sub-page for the Rules and Activity server groups.
	/// </summary>
	private Dictionary<string, string> _serverSub = new() { ["Rules"] = "GroupLimits", ["Activity"] = "Logs" };
	private LogsQuery _logsQuery = new(null, null, null);
	private Dictionary<string, System.Windows.Controls.Button> _serverNavButtons = new();
	private DateTimeOffset _staffMirrorAt = DateTimeOffset.MinValue;
	private LatestRequestGate _supportView = new();
	private DispatcherTimer _ticketSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(300d) };
	private TicketQueueQuery _ticketQuery = new(null, false, null);
	private string _replyDraft = "";
	private string _teamReplyDraft = "";
	private List<WeatherStep> _weatherDraftSteps = new();
	private Dictionary<string, TaskCompletionSource<string>> _pendingAsyncScriptResults = new();
	/// <summary>
	/// Cleared by ClearRoot whenever the rendered content is thrown away.
	/// </summary>
	private Dictionary<string, FrameworkElement> _wheelAnchors = new(StringComparer.Ordinal);

	/// <summary>
	/// Throws ArgumentException when not in owner mode and access.ServerId differs (ordinal) from
	/// the context's AldaDex server id; owner mode skips that check and never starts the admin
	/// session host.
	/// </summary>
	private AdminPanelWindow(
			AlvefenApiClient api,
			OverlayAdminAccessDto context,
			AldaDexServerAccess access,
			bool ownerMode,
			AdminWindowPlacement? placement)
	{
		_api = api;
		_context = context;
		// A null placement becomes a fresh AdminWindowPlacement, so Attach below always has an
		// instance.
		_placement = placement ?? new AdminWindowPlacement(null);
		if (!ownerMode && !string.Equals(access.ServerId, context.AldaDexServerId, StringComparison.Ordinal))
			throw new ArgumentException("AldaDex access belongs to a different server.", nameof(access));
		_ownerMode = ownerMode;
		InitializeComponent();
		// Rendering starts in the scrolling detail panel; UseWorkspace(false) restores this same
		// target later.
		_rootTarget = _detail;
		_access = access;
		if (!_ownerMode)
			InitAdminSessionHostIfEnabled();
		InitAccess(access);
		// The brand accent overrides both accent keys only when the resource exists; otherwise the
		// window's own values stay.
		if (TryFindResource("AlvefenBrandAccentBrush") is System.Windows.Media.Brush accent)
		{
			Resources["AdminAccent"] = accent;
			Resources["NxAccent"] = accent;
		}
		ApplyShellTexts();
		Title = "ALVEFEN ADMIN · " + context.ServerName;
		_header.Text = HeaderText();
		_header.ToolTip = _header.Text;
		ApplyAccessToShell();
		_search.TextChanged += (_, _) =>
		{
			_searchHint.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
			_searchTimer.Stop();
			_searchTimer.Start();
		};
		_searchTimer.Tick += (_, _) =>
		{
			_searchTimer.Stop();
			Filter();
		};
		RenderOverlayFilter();
		// Order matters: the version bump and cancel come first so the old player's bundle is
		// abandoned, and the cache restore runs before ShowSelection so it can paint from cache
		// when the ids match. The Map tab reacts on its own and never starts the bundle debounce.
		_players.SelectionChanged += (_, _) =>
		{
			_selectionVersion++;
			_bundleCts?.Cancel();
			RestoreBundleFromCache();
			ShowSelection();
			UpdateControls();
			if (_tab == "Map")
			{
				OnAdminMapSelectionChanged();
				return;
			}
			_selectDebounce.Stop();
			if (Selected != null)
				_selectDebounce.Start();
		};
		// Fires once per pause in selection. It loads the bundle only outside Map, with a player
		// selected, and when NeedsLoad accepts the cached time (null when uncached); RunAuto skips
		// the click cooldown.
		_selectDebounce.Tick += (_, _) =>
		{
			_selectDebounce.Stop();
			if (_tab == "Map")
				return;
			var steam = Selected;
			if (steam == null)
				return;
			DateTimeOffset? loadedAt = _bundles.TryGetValue(steam, out var hit) ? hit.At : null;
			if (AdminRequestRules.NeedsLoad(loadedAt, DateTimeOffset.UtcNow, false))
				_ = RunAuto(LoadPlayerBundle);
		};
		_lockTimer.Tick += (_, _) => UpdateControls();
		_detailPane.SizeChanged += (_, _) => ApplyResponsiveLayout();
		_placement.Attach(this);
		InitCommandPalette();
		// Starts the lock timer and opens the first permitted tab. It loads the list only when
		// Players, Garage or Wallet is allowed, logs time-to-first-data if OpenClock is running,
		// and prefetches the server summary when any server group is visible.
		Loaded += async (_, _) =>
		{
			_lockTimer.Start();
			SelectTab(FirstAllowedTab());
			SyncAdminWheel();
			if (Allowed(AdminArea.Players) || Allowed(AdminArea.Garage) || Allowed(AdminArea.Wallet))
				await Run(LoadPlayers);
			Stopwatch? open = OpenClock;
			if (open != null)
				OverlayRuntimeLog.AdminOpen($"→first data {open.ElapsedMilliseconds} ms (tab {_tab})");
			if (VisibleServerGroupKeys(true).Any())
				PrefetchServerSummaryAsync(null, false);
		};
		Loc.LanguageChanged += OnLanguageChanged;
		// Unsubscribes the language handler added above, cancels _closed, stops timers and empties
		// all list and bundle state before disposing the web admin.
		Closed += (_, _) =>
		{
			Loc.LanguageChanged -= OnLanguageChanged;
			_closed.Cancel();
			_lockTimer.Stop();
			_searchTimer.Stop();
			_accessTimer.Stop();
			Clear();
			DisposeWebAdmin();
			SyncAdminWheel();
		};
	}

	/// <summary>
	/// Can be raised off the UI thread; it re-posts itself through the dispatcher and does nothing
	/// once the window is closed.
	/// </summary>
	private void OnLanguageChanged()
	{
		if (!Dispatcher.CheckAccess())
		{
			Dispatcher.BeginInvoke(new Action(OnLanguageChanged));
			return;
		}
		if (_closed.IsCancellationRequested)
			return;
		// Only an "updated at" status can be re-rendered in the new language.
		_status.Text = _statusUpdatedAt is { } at && _statusUpdatedText == _status.Text
				? UpdatedStatusText(at)
				: "";
		ApplyShellTexts();
		_header.Text = HeaderText();
		_header.ToolTip = _header.Text;
		RenderOverlayFilter();
		_players.Items.Refresh();
		// The count text is only rewritten after the list has loaded, so an unloaded list keeps an
		// empty count.
		if (_listLoaded)
			_count.Text = string.Format(AdminText.PlayerCount, _players.Items.Count, _data.Count);
		// A revoked panel shows only the revoked notice; no tab is re-rendered.
		if (_accessRevoked)
		{
			ShowAccessRevoked();
			return;
		}
		ApplyAccessToShell();
		_serverShell = null;
		switch (_tab)
		{
			case "None":
				ShowNoPermissions();
				break;
			case "Server":
				ShowServerSection(false);
				break;
			case "Support":
				RenderSupport();
				break;
			case "Map":
				RenderAdminMap();
				break;
			case "Team":
				// Team repaints from its cached page when one exists; while a team request is busy
				// nothing is repainted.
				if (_ingameAdminPage is { } page && !_ingameAdminBusy)
					ShowIngameAdmins(page, null);
				else if (!_ingameAdminBusy)
					RenderIngameAdmins();
				break;
			case "Shop":
				if (_extras != null)
					RenderExtrasView();
				else
					RenderExtrasShop(false);
				break;
			case "Roles":
				RenderRolePolicies();
				break;
			// WebAdmin content is web-hosted and is not re-rendered here.
			case "WebAdmin":
				break;
			default:
				ShowSelection();
				break;
		}
		UpdateControls();
	}

	/// <summary>
	/// Adds the read-only suffix only for non-owner sessions with admin writes disabled, e.g. "Name
	/// · &lt;suffix&gt;"; owner mode always shows the bare name.
	/// </summary>
	private string HeaderText()
	{
		if (!_ownerMode && !App.AldaDexAdminWritesEnabled)
			return _context.ServerName + " · " + AdminText.ReadOnlySuffix;
		return _context.ServerName;
	}

	/// <summary>
	/// Also stores the produced text in _statusUpdatedText, which OnLanguageChanged compares with
	/// _status.Text to tell whether the status still shows this message. The time uses invariant
	/// HH:mm:ss, and the suffix depends only on the writes setting, not on owner mode.
	/// </summary>
	private string UpdatedStatusText(DateTime at)
		=> _statusUpdatedText = Loc.F("AdminUi_Status_Updated", at.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
				+ (App.AldaDexAdminWritesEnabled ? "" : " · " + AdminText.ReadOnlySuffix);

	/// <summary>
	/// Sets every localized shell text; run at construction and on each language change, so any new
	/// shell label must be set here to follow the language.
	/// </summary>
	private void ApplyShellTexts()
	{
		_product.Text = "ALVEFEN ADMIN";
		SetRailItem(_playersTab, "\uE716", AdminText.NavPlayers, null);
		SetRailItem(_mapTab, "\uE707", Loc.T("AdminMap_Nav"), null);
		SetRailItem(_garageTab, "\uE7B8", AdminText.NavGarage, null);
		SetRailItem(_walletTab, "\uE8C7", AdminText.NavWallet, null);
		SetRailItem(_supportTab, "\uE8F2", AdminText.NavSupport, null);
		SetRailItem(_serverTab, "\uE713", AdminText.NavServer, null);
		SetRailItem(_shopTab, "\uE719", AdminText.NavShop, null);
		SetRailItem(_teamTab, "\uE7EF", AdminText.NavTeam, null);
		SetRailItem(_rolesTab, "\uE8D7", AdminText.NavRoles, null);
		// Only the WebAdmin rail item carries a tooltip.
		SetRailItem(_webAdminTab, "\uE774", AdminText.NavWebAdmin, AdminText.WebAdminTooltip);
		_refreshLabel.Text = AdminText.Refresh;
		RefreshAdminHotkeyLabel();
		_searchHint.Text = AdminText.PlayerSearchHint;
		_search.ToolTip = AdminText.PlayerSearchHint;
		_empty.Text = AdminText.NoPlayersFound;
		_webTitle.Text = AdminText.WebAdminTitle;
		_webBack.ToolTip = AdminText.WebBack;
		_webForward.ToolTip = AdminText.WebForward;
		_webRefresh.ToolTip = AdminText.WebReload;
		_webHome.ToolTip = AdminText.WebHome;
		_webOpenPlayer.Content = AdminText.WebOpenPlayer;
		_webOpenPlayer.ToolTip = AdminText.WebOpenPlayerTooltip;
		_webResetSession.Content = AdminText.WebResetSession;
		_webResetSession.ToolTip = AdminText.WebResetSessionTooltip;
		_webAdminErrorText.Text = AdminText.WebAdminLoadFailed;
		_webRetry.Content = AdminText.Retry;
		_webHomeFallback.Content = AdminText.WebHome;
		UpdateSessionIndicator();
		UpdateOnlineChip();
		ApplyPaletteTexts();
	}

	/// <summary>
	/// Only the left button acts: a double click toggles maximized and normal, and a single press
	/// drags the window.
	/// </summary>
	private void DragHeader(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
			return;
		if (e.ClickCount == 2)
		{
			WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
			return;
		}

		try
		{
			// DragMove throws InvalidOperationException when the left button is no longer pressed;
			// that case is ignored.
			DragMove();
		}
		catch (InvalidOperationException)
		{
		}
	}

	private void CloseClicked(object sender, RoutedEventArgs e) => Close();

	// Both tooltips and the footer show the effective admin hotkey.
	internal void RefreshAdminHotkeyLabel()
	{
		string chord = AdminHotkeyDialog.Display(HotkeyRules.EffectiveAdmin(App.Settings.AdminHotkey));
		_close.ToolTip = AdminText.Close + " · " + chord;
		_hotkey.ToolTip = AdminText.AdminHotkeyTooltip + " · " + chord;
		_closeHint.Text = FooterHintText(chord);
	}

	private void HotkeyClicked(object sender, RoutedEventArgs e)
	{
		// Uses the owner when it is a MainWindow, otherwise the app's overlay window; with
		// neither, the dialog is not opened.
		if ((Owner as MainWindow ?? App.OverlayWindow) is { } owner)
			AdminHotkeyDialog.Open(this, owner);
	}

	/// <summary>
	/// Checks revocation before and after the awaited access refresh, whose errors are swallowed.
	/// Each workspace tab refreshes itself; other tabs reload the list on Players or with no
	/// selection, and otherwise reload the selected bundle through Run, which keeps the cooldown.
	/// For example, Garage with a player selected runs LoadPlayerBundle.
	/// </summary>
	private async void RefreshClicked(object sender, RoutedEventArgs e)
	{
		if (_accessRevoked)
			return;
		var session = AdminSessionHost;
		if (session != null)
		{
			// User explicitly asked — this one is allowed past the throttle.
			try { await session.RefreshAccessAsync(true, _closed.Token); } catch { }
		}
		if (_accessRevoked)
			return; // the access refresh may have revoked the panel
		switch (_tab)
		{
			case "Server":
				ShowServerSection(true);
				return;
			case "Support":
				RefreshSupport();
				return;
			case "WebAdmin":
				return;
			case "Team":
				RenderIngameAdmins();
				return;
			case "Shop":
				RenderExtrasShop(true);
				return;
			case "Roles":
				RenderRolePolicies();
				return;
			case "Map":
				await LoadAdminMapAsync(true);
				return;
			default:
				await Run(_tab == "Players" || Selected == null ? LoadPlayers : LoadPlayerBundle);
				return;
		}
	}

	private void TabClicked(object sender, RoutedEventArgs e) => SelectTab((string)((Button)sender).Tag);

	private void SelectTab(string tab)
	{
		// A revoked panel stays on its revoked screen; tab clicks are ignored.
		if (_accessRevoked)
			return;
		// A tab that is not permitted falls back to the first allowed one.
		if (!IsTabAllowed(tab))
			tab = FirstAllowedTab();
		if (tab == "None")
		{
			_tab = tab;
			ApplyAccessToShell();
			ShowNoPermissions();
			UpdateControls();
			return;
		}
		// Leaving Server or Support cancels their pending requests, so they
		// cannot re-render over this tab.
		if (tab != "Server")
			_serverView.CancelAll();
		if (tab != "Support")
			_supportView.CancelAll();
		_tab = tab;
		// Bumped on every real tab switch, as on selection changes and in Clear.
		_selectionVersion++;
		foreach (var button in NavTabs)
			SetNavActive(button, (string)button.Tag == tab);
		// The player list shows only for tabs outside this set, such as Players and Map.
		_listPane.Visibility = tab == "Server" || tab == "WebAdmin" || tab == "Support" || tab == "Team"
				|| tab == "Shop" || tab == "Roles" ? Visibility.Collapsed : Visibility.Visible;
		// Must run after the list visibility is set, because it sizes the column from that
		// visibility.
		ApplyListColumn();
		_detailPane.Visibility = tab == "WebAdmin" ? Visibility.Collapsed : Visibility.Visible;
		_webAdminPane.Visibility = tab == "WebAdmin" ? Visibility.Visible : Visibility.Collapsed;
		// Server, Support and Map use the workspace layout instead of the
		// scrolling detail pane.
		UseWorkspace(tab == "Server" || tab == "Support" || tab == "Map");
		if (tab == "WebAdmin")
		{
			OnWebAdminTabSelectedAsync();
			UpdateControls();
			return;
		}
		if (tab == "Server")
		{
			ShowServerSection(false);
			UpdateControls();
			return;
		}
		if (tab == "Support")
		{
			RenderSupport();
			UpdateControls();
			return;
		}
		if (tab == "Map")
		{
			RenderAdminMap();
			UpdateControls();
			return;
		}
		if (tab == "Team")
		{
			RenderIngameAdmins();
			UpdateControls();
			return;
		}
		if (tab == "Shop")
		{
			// Shop always reopens out of its editing state.
			_extrasEditing = null;
			RenderExtrasShop(false);
			UpdateControls();
			return;
		}
		if (tab == "Roles")
		{
			RenderRolePolicies();
			UpdateControls();
			return;
		}
		// Remaining list-based tabs paint from the current selection.
		ShowSelection();
		UpdateControls();
		// Opened from elsewhere (the map's "Open profile") on a player whose bundle is not loaded.
		if (tab == "Players" && Selected is { } steam && steam != _bundleSteamId)
			_ = RunAuto(LoadPlayerBundle);
	}

	/// <summary>
	/// A visible list gets 0.37 star width clamped to 260 to 380 pixels; a hidden list collapses
	/// the column to zero.
	/// </summary>
	private void ApplyListColumn()
	{
		var list = _listPane.Visibility == Visibility.Visible;
		_listColumn.MinWidth = list ? 260d : 0d;
		_listColumn.MaxWidth = list ? 380d : 0d;
		_listColumn.Width = list ? new System.Windows.GridLength(0.37, System.Windows.GridUnitType.Star)
				: new System.Windows.GridLength(0d);
	}

	/// <summary>
	/// Swaps the pane child only when it differs, to avoid needless re-parenting. Leaving workspace
	/// mode resets the render target to _detail and empties the grid, including its row and column
	/// definitions, so the next workspace tab starts from a blank grid.
	/// </summary>
	private void UseWorkspace(bool workspace)
	{
		UIElement content = workspace ? _workspace : _detailScroll;
		if (!ReferenceEquals(_detailPane.Child, content))
			_detailPane.Child = content;
		if (!workspace)
		{
			_rootTarget = _detail;
			_workspace.Children.Clear();
			_workspace.ColumnDefinitions.Clear();
			_workspace.RowDefinitions.Clear();
		}
	}

	/// <summary>
	/// Clears card targets and wheel anchors together with the root children, so neither keeps
	/// pointing at removed elements.
	/// </summary>
	private void ClearRoot()
	{
		_cardTargets.Clear();
		_rootTarget.Children.Clear();
		_wheelAnchors.Clear();
	}

	// Switching selection: restore that player's last bundle if we still have
	// one, so a quick A→B→A flick never shows a skeleton we already know.
	private void RestoreBundleFromCache()
	{
		var steam = Selected;
		if (steam == null || !_bundles.TryGetValue(steam, out var hit))
			return;
		_bundleSteamId = steam;
		_cachedDetail = hit.Detail;
		_cachedPosition = hit.Position;
		_cachedGarage = hit.Garage;
		_cachedWallet = hit.Wallet;
		// Cached values replace earlier errors, so stale error messages do not show over restored
		// data.
		_detailError = _garageError = _walletError = null;
	}

	private void ShowSelection()
	{
		// Persistent richer tabs own their workspace; a stale list
		// selection is not allowed to repaint them.
		if (_tab is "Server" or "WebAdmin" or "Support" or "Map")
			return;
		var row = _players.SelectedItem as PlayerRow;
		if (row == null)
		{
			// Nothing selected: show the prompt.
			ClearRoot();
			EmptyState(AdminText.SelectPlayer, AdminText.SelectPlayerHint, "\uE77B");
			return;
		}
		// We already have this bundle: paint the tab from cache.
		if (row.Player.SteamId == _bundleSteamId)
		{
			RenderTab();
			return;
		}
		ClearRoot();
		// Four placeholder rows, 38 high, stand in until the selected player's bundle arrives.
		LoadingRows(4, 38d);
	}

	private void UpdateControls()
	{
		// Server and Support refresh regardless of the request cooldown.
		bool idle = !_busy && !_closed.IsCancellationRequested && DateTimeOffset.UtcNow >= _nextRequest;
		// WebAdmin reloads through its own toolbar; the legacy tabs re-query.
		_refresh.IsEnabled = _tab is "Server" or "Support" || (_tab != "WebAdmin" && idle && (_tab == "Players" || Selected != null));
		_refresh.ToolTip = _tab is "Server" or "Support" || idle ? AdminText.RefreshTooltip : AdminText.RefreshWait;
		// Opening the player in AldaDex's web admin needs a selected player
		// and a linked server.
		_webOpenPlayer.IsEnabled = Selected != null && !string.IsNullOrWhiteSpace(_context.AldaDexServerId);
		UpdateSessionIndicator();
	}

	/// <summary>
	/// Counts as connected when a session host exists and either knows a frontend build id or has
	/// any capability marked Verified. Outside owner mode the label reads read-only with no host,
	/// connected when connected, and "AldaDex" otherwise.
	/// </summary>
	private void UpdateSessionIndicator()
	{
		var host = AdminSessionHost;
		bool connected = host != null
				&& (host.CurrentFrontendBuildId != null
						|| host.Capabilities.Values.Any(s => s == AdminCapabilityState.Verified));
		_sessionDot.Fill = ResBrush(connected ? "AdminOnlineBrush" : "AdminOfflineBrush");
		ApplySessionChipTone(SessionChipTone(_ownerMode, host != null, connected));
		if (_ownerMode)
		{
			_sessionText.Text = Loc.T("AdminUi_OwnerMode_Session");
			_sessionText.ToolTip = Loc.T("AdminUi_OwnerMode_SessionTooltip");
		}
		else
		{
			_sessionText.ToolTip = null;
			_sessionText.Text = host == null ? AdminText.ReadOnlySuffix
					: connected ? AdminText.SessionConnected : "AldaDex";
		}
		UpdatePaletteFieldMode();
	}

	/// <summary>
	/// Manual refreshes go through RunCore with the request cooldown applied.
	/// </summary>
	private async Task Run(Func<Task> action) => await RunCore(action, false);

	// Selection auto-fetch: no click cooldown, so browsing through the list
	// is not held back by the refresh button's cooldown.
	private async Task RunAuto(Func<Task> action) => await RunCore(action, true);

	/// <summary>
	/// Returns true only for an Ok result with a non-null value. A transient error while a list or
	/// bundle is shown keeps that data and only reports the failure; any other failure wipes all
	/// state through Clear and shows an unavailable state with the error description.
	/// </summary>
	private bool Accept<T>(ApiResult<T> result)
	{
		if (_closed.IsCancellationRequested)
			return false;
		if (result.Ok && result.Value != null)
			return true;
		// A transient refresh failure with data already on screen must not
		// discard the data that is still shown.
		if (AdminRequestRules.IsTransient(result.Error?.Code)
			&& (_data.Count > 0 || _bundleSteamId != null))
		{
			if (_data.Count > 0)
				_status.Text = Loc.T("Admin_ListDelayed");
			_status.Text = Loc.T("Admin_RefreshFailed") + " · " + MainWindow.DescribeAdminAccessError(result.Error);
			// The tab is re-painted only when nothing is rendered, so shown data is never
			// replaced.
			if (_rootTarget.Children.Count == 0)
				RenderTab();
			return false;
		}
		Clear();
		if (AdminRequestRules.IsTransient(result.Error?.Code))
		{
			// Only transient errors show the list-unavailable text under an emptied list.
			_empty.Text = Loc.T("Admin_ListUnavailable");
			_empty.Visibility = Visibility.Visible;
		}
		_status.Text = MainWindow.DescribeAdminAccessError(result.Error);
		EmptyState(AdminText.DataUnavailable, _status.Text, "\uE783");
		return false;
	}

	/// <summary>
	/// Resets list, bundle cache, cached detail, garage and wallet with their errors, and the
	/// rendered content in one step; _listLoaded goes false, so the count is not rewritten until
	/// the list loads again.
	/// </summary>
	private void Clear()
	{
		_selectionVersion++;
		_data = [];
		_players.ItemsSource = null;
		ClearRoot();
		_count.Text = "";
		_empty.Visibility = Visibility.Collapsed;
		_listLoaded = false;
		_bundleSteamId = null;
		_cachedDetail = null;
		_cachedPosition = null;
		_detailError = null;
		_cachedGarage = null;
		_garageError = null;
		_cachedWallet = null;
		_walletError = null;
		_bundles.Clear();
		UpdateOnlineChip();
		// The command palette is re-rendered only while open, so its results follow the emptied
		// list.
		if (PaletteOpen)
			RenderPaletteResults();
	}

	/// <summary>
	/// Blank text adds nothing. Headings use the section title style with a 12-pixel bottom gap;
	/// body lines use 13-point text with a 4-pixel gap, appended to the current card target.
	/// </summary>
	private void Line(string text, bool heading = false)
	{
		if (string.IsNullOrWhiteSpace(text))
			return;
		var children = CurrentTarget.Children;
		children.Add(heading
				? new TextBlock
				{
					Text = text,
					Style = Res("AdminSectionTitleStyle"),
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 0, 0, 12)
				}
				: new TextBlock
				{
					Text = text,
					TextWrapping = TextWrapping.Wrap,
					Margin = new Thickness(0, 0, 0, 4),
					FontSize = 13,
					Foreground = ResBrush("AdminBodyTextBrush")
				});
	}

	/// <summary>
	/// Builds three segments (all, active, without). A click stores the key, rebuilds the control
	/// to mark the new choice, and re-runs Filter immediately without the search debounce.
	/// </summary>
	private void RenderOverlayFilter()
	{
		_overlayFilterHost.Child = Segments(new[]
				{
					("all", Loc.T("AdminOverlay_FilterAll")),
					("active", Loc.T("AdminOverlay_FilterActive")),
					("without", Loc.T("AdminOverlay_FilterWithout"))
				},
				_overlayFilter, key =>
				{
					_overlayFilter = key;
					RenderOverlayFilter();
					Filter();
				}, true);
		// Drops the segment control's own margin so it fits flush in its host.
		if (_overlayFilterHost.Child is FrameworkElement seg)
			seg.Margin = new Thickness(0);
	}
}
