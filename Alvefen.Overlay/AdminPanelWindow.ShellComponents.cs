/*
 * Builds the admin panel window's whole visual tree in code and holds the event handlers and small
 * helpers that act on it. InitializeComponent nests the field-created controls into a navigation
 * rail, a header bar, a list and detail body, a web admin pane and a footer, with a palette layer
 * drawn above them. The handlers share the window's state: the active tab in _tab, the player list
 * in _data, the current selection and the _closed cancellation source. Selection and search
 * changes restart debounce timers before loading or filtering, while wheel actions re-check the
 * target and permissions after confirmation. Static helpers parse, show and compare metre values
 * under a unit factor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Windows.Input;
using System.Globalization;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// Static, so every instance of the window shares one recent list for the palette.
    /// </summary>
    internal static readonly AdminPaletteRecent PaletteRecent = new();

        private static readonly CultureInfo RestoreCulture = CultureInfo.GetCultureInfo("de-DE");
        private static readonly TimeSpan DiscordOptionsFreshFor = TimeSpan.FromSeconds(30);

        private static readonly int[] TrailRanges = [5, 15, 30, 60];
        private static readonly TimeSpan DisplayStateTtl = TimeSpan.FromSeconds(45);
        internal static readonly string[] EnvironmentSections = ["Weather", "DayCycle"];
        private static readonly GridLength Star = new(1, GridUnitType.Star);
        public static readonly TimeSpan StaffMirrorInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan TicketQueueFreshFor = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan TeamInboxFreshFor = TimeSpan.FromSeconds(20);
        private static readonly string[] AllowedHostSuffixes =
        [
            "aldadex.eu", "steamcommunity.com", "discord.com"
        ];

        /// <summary>
        /// Controls are created by field initializers, which run before any constructor body, so
        /// InitializeComponent only has to arrange and wire them.
        /// </summary>
        private Border _shell = new();
        private ColumnDefinition _railColumn = new() { Width = GridLength.Auto };
        private Border _rail = new();
        private Border _railLogo = new();
        private ScrollViewer _railScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private StackPanel _navTabs = new();
        /// <summary>
        /// Each tab's Tag holds a tab name, and those are the same strings _tab is compared with
        /// further down, such as "Players" and "Map".
        /// </summary>
        private Button _playersTab = new() { Tag = "Players" };
        private Button _mapTab = new() { Tag = "Map" };
        private Button _garageTab = new() { Tag = "Garage" };
        private Button _walletTab = new() { Tag = "Wallet" };
        private Button _supportTab = new() { Tag = "Support" };
        private Button _serverTab = new() { Tag = "Server" };
        private Button _shopTab = new() { Tag = "Shop" };
        private Button _teamTab = new() { Tag = "Team" };
        private Button _rolesTab = new() { Tag = "Roles" };
        private Button _webAdminTab = new() { Tag = "WebAdmin" };
        private Grid _headerBar = new();
        private StackPanel _headerTitle = new();
        private TextBlock _product = new();
        private TextBlock _header = new();
        private TextBlock _role = new();
        private Border _onlineChip = new();
        private TextBlock _onlineChipText = new();
        private Border _sessionChip = new();
        private Ellipse _sessionDot = new() { Width = 8, Height = 8 };
        private TextBlock _sessionText = new();
        private Button _paletteField = new();
        private TextBlock _paletteFieldKey = new();
        private TextBlock _paletteFieldText = new();
        private Button _paletteIcon = new();
        private Button _refresh = new();
        private TextBlock _refreshLabel = new();
        private Button _hotkey = new();
        private Button _close = new();
        private ColumnDefinition _listColumn = new() { Width = GridLength.Auto };
        private Border _listPane = new();
        private TextBox _search = new();
        /// <summary>
        /// With hit testing off, clicks pass through the hint to the TextBox that shares its Grid
        /// cell.
        /// </summary>
        private TextBlock _searchHint = new() { IsHitTestVisible = false };
        private Border _overlayFilterHost = new();
        private TextBlock _count = new();
        private ListBox _players = new();
        private TextBlock _empty = new() { Visibility = Visibility.Collapsed };
        private Border _detailPane = new();
        private ScrollViewer _detailScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private StackPanel _detail = new();
        private Border _webAdminPane = new() { Visibility = Visibility.Collapsed };
        private Button _webBack = new();
        private Button _webForward = new();
        private Button _webRefresh = new();
        private Button _webHome = new();
        private TextBlock _webTitle = new();
        private Button _webOpenPlayer = new();
        private Button _webResetSession = new();
        private WebView2 _webAdminBrowser = new();
        private Border _webAdminError = new() { Visibility = Visibility.Collapsed };
        private TextBlock _webAdminErrorText = new() { TextWrapping = TextWrapping.Wrap };
        private Button _webRetry = new();
        private Button _webHomeFallback = new();
        private TextBlock _status = new();
        private TextBlock _closeHint = new();
        /// <summary>
        /// The palette layer starts collapsed and is added after the shell in the root grid, so
        /// once shown it draws on top of everything else.
        /// </summary>
        private Grid _paletteLayer = new() { Visibility = Visibility.Collapsed };
        private Border _paletteBackdrop = new();
        private Border _palette = new();
        private TextBox _paletteQuery = new();
        private TextBlock _paletteQueryHint = new() { IsHitTestVisible = false };
        private TextBlock _paletteFooter = new();
        private ScrollViewer _paletteScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private StackPanel _paletteResults = new();

        /// <summary>
        /// Wires each handler and nests every element, then sets Content to a root grid holding the
        /// shell and the palette layer. A second call would add elements that already have a parent
        /// to panels again, which WPF rejects. FindResource throws when the row template resource
        /// cannot be found.
        /// </summary>
        public void InitializeComponent()
        {
            var railHeader = new Border { Child = _railLogo };
            railHeader.MouseLeftButtonDown += DragHeader;
            foreach (var tab in new[]
                     {
                         _playersTab, _mapTab, _garageTab, _walletTab, _supportTab,
                         _serverTab, _shopTab, _teamTab, _rolesTab, _webAdminTab
                     })
            {
                tab.Click += TabClicked;
                _navTabs.Children.Add(tab);
            }
            _railScroll.Content = _navTabs;
            var railBody = new DockPanel();
            DockPanel.SetDock(railHeader, Dock.Top);
            railBody.Children.Add(railHeader);
            railBody.Children.Add(_railScroll);
            _rail.Child = railBody;

            _headerTitle.Children.Add(_product);
            _headerTitle.Children.Add(_header);
            _headerTitle.Children.Add(_role);
            _onlineChip.Child = _onlineChipText;
            var session = new StackPanel { Orientation = Orientation.Horizontal };
            session.Children.Add(_sessionDot);
            session.Children.Add(_sessionText);
            _sessionChip.Child = session;
            var paletteFieldContent = new StackPanel { Orientation = Orientation.Horizontal };
            paletteFieldContent.Children.Add(_paletteFieldText);
            paletteFieldContent.Children.Add(_paletteFieldKey);
            _paletteField.Content = paletteFieldContent;
            _paletteField.Click += PaletteFieldClicked;
            _paletteIcon.Click += PaletteFieldClicked;
            _refresh.Content = _refreshLabel;
            _refresh.Click += RefreshClicked;
            _hotkey.Click += HotkeyClicked;
            _close.Click += CloseClicked;
            _hotkey.Content = Glyph("\uE765");
            _close.Content = Glyph("\uE8BB");
            _paletteIcon.Content = Glyph("\uE721");
            _webBack.Content = Glyph("\uE72B");
            _webForward.Content = Glyph("\uE72A");
            _webRefresh.Content = Glyph("\uE72C");
            _webHome.Content = Glyph("\uE80F");
            var headerChips = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            headerChips.Children.Add(_onlineChip);
            headerChips.Children.Add(_sessionChip);
            var headerTools = new StackPanel { Orientation = Orientation.Horizontal };
            headerTools.Children.Add(_hotkey);
            headerTools.Children.Add(_close);
            // Title | chips | palette field | palette icon | refresh | hotkey + close (UpdatePaletteFieldMode reads 0, 3-5).
            foreach (var width in new[] { GridLength.Auto, Star, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
                _headerBar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            var column = 0;
            foreach (var part in new UIElement[] { _headerTitle, headerChips, _paletteField, _paletteIcon, _refresh, headerTools })
            {
                Grid.SetColumn(part, column++);
                _headerBar.Children.Add(part);
            }
            _headerBar.MouseLeftButtonDown += DragHeader;

            var searchBox = new Grid();
            searchBox.Children.Add(_search);
            searchBox.Children.Add(_searchHint);
            _players.ItemTemplate = (DataTemplate)FindResource("AdminPlayerRowTemplate");
            var playerList = new Grid();
            playerList.Children.Add(_players);
            playerList.Children.Add(_empty);
            var listBody = new DockPanel();
            foreach (var top in new UIElement[] { searchBox, _overlayFilterHost, _count })
            {
                DockPanel.SetDock(top, Dock.Top);
                listBody.Children.Add(top);
            }
            listBody.Children.Add(playerList);
            _listPane.Child = listBody;

            _detailScroll.Content = _detail;
            _detailPane.Child = _detailScroll;

            _webBack.Click += WebBack_Click;
            _webForward.Click += WebForward_Click;
            _webRefresh.Click += WebRefresh_Click;
            _webHome.Click += WebHome_Click;
            _webOpenPlayer.Click += WebOpenPlayer_Click;
            _webResetSession.Click += WebResetSession_Click;
            _webRetry.Click += WebRetry_Click;
            _webHomeFallback.Click += WebHome_Click;
            var webNav = new StackPanel { Orientation = Orientation.Horizontal };
            webNav.Children.Add(_webBack);
            webNav.Children.Add(_webForward);
            webNav.Children.Add(_webRefresh);
            webNav.Children.Add(_webHome);
            var webActions = new StackPanel { Orientation = Orientation.Horizontal };
            webActions.Children.Add(_webOpenPlayer);
            webActions.Children.Add(_webResetSession);
            var webToolbar = new DockPanel();
            DockPanel.SetDock(webNav, Dock.Left);
            DockPanel.SetDock(webActions, Dock.Right);
            webToolbar.Children.Add(webNav);
            webToolbar.Children.Add(webActions);
            webToolbar.Children.Add(_webTitle);
            var errorButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            errorButtons.Children.Add(_webRetry);
            errorButtons.Children.Add(_webHomeFallback);
            var errorBody = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            errorBody.Children.Add(_webAdminErrorText);
            errorBody.Children.Add(errorButtons);
            _webAdminError.Child = errorBody;
            var webBody = new Grid();
            webBody.Children.Add(_webAdminBrowser);
            webBody.Children.Add(_webAdminError);
            var webPane = new DockPanel();
            DockPanel.SetDock(webToolbar, Dock.Top);
            webPane.Children.Add(webToolbar);
            webPane.Children.Add(webBody);
            _webAdminPane.Child = webPane;

            var body = new Grid();
            body.ColumnDefinitions.Add(_listColumn);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = Star });
            Grid.SetColumn(_detailPane, 1);
            Grid.SetColumnSpan(_webAdminPane, 2);
            body.Children.Add(_listPane);
            body.Children.Add(_detailPane);
            body.Children.Add(_webAdminPane);

            var footer = new DockPanel();
            DockPanel.SetDock(_closeHint, Dock.Right);
            footer.Children.Add(_closeHint);
            footer.Children.Add(_status);

            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = Star });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(body, 1);
            Grid.SetRow(footer, 2);
            content.Children.Add(_headerBar);
            content.Children.Add(body);
            content.Children.Add(footer);

            var shellGrid = new Grid();
            shellGrid.ColumnDefinitions.Add(_railColumn);
            shellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star });
            Grid.SetColumn(content, 1);
            shellGrid.Children.Add(_rail);
            shellGrid.Children.Add(content);
            _shell.Child = shellGrid;

            _paletteBackdrop.MouseLeftButtonDown += PaletteBackdropClicked;
            var queryBox = new Grid();
            queryBox.Children.Add(_paletteQuery);
            queryBox.Children.Add(_paletteQueryHint);
            _paletteScroll.Content = _paletteResults;
            var paletteBody = new DockPanel();
            DockPanel.SetDock(queryBox, Dock.Top);
            DockPanel.SetDock(_paletteFooter, Dock.Bottom);
            paletteBody.Children.Add(queryBox);
            paletteBody.Children.Add(_paletteFooter);
            paletteBody.Children.Add(_paletteScroll);
            _palette.Child = paletteBody;
            _paletteLayer.Children.Add(_paletteBackdrop);
            _paletteLayer.Children.Add(_palette);

            var root = new Grid();
            root.Children.Add(_shell);
            root.Children.Add(_paletteLayer);
            Content = root;
        }

        private async Task SlayFromWheelAsync(string steamId)
        {
            // When the player is not in _data or has a blank name, the Steam id is shown in the
            // dialog instead.
            var player = _data.FirstOrDefault(p => p.SteamId == steamId);
            var name = player is not null && !string.IsNullOrWhiteSpace(player.Name) ? player.Name : steamId;
            if (!ConfirmDialogWindow.Ask(this, AdminText.SlayConfirmTitle,
                    Loc.F("Wheel_Admin_SlayConfirmText", new object[] { name, steamId }),
                    AdminText.SlayConfirmButton, AdminText.Cancel))
                return;
            // These checks run after the modal dialog because the selection or permissions can
            // change while it is open. Order matters: the target is checked first, then wheel
            // availability, then the capability guard, and any failure stops the write.
            if (!StillTarget(steamId) || !StillAllowed("admin.player.slay", steamId) || !Guard(AdminCapability.SlayPlayer))
                return;
            var result = await AdminSessionHost.SlayPlayerAsync(steamId, "", _closed.Token);
            await ReportWriteResultAsync(result, steamId, null, null);
        }

        private bool StillTarget(string steamId)
        {
            // All three must hold: the wheel is usable, the selection is still this player, and
            // the player is still in the loaded list. Otherwise a status notice explains why
            // nothing happened.
            if (CanUseWheel && Selected == steamId && _data.Any(p => p.SteamId == steamId)) return true;
            Notice(Loc.T("Wheel_Admin_TargetChanged"));
            return false;
        }

        private bool StillAllowed(string id, string steamId)
        {
            // Only the second item of the availability tuple decides this.
            if (AdminWheelAvailability(id, steamId).Item2) return true;
            Notice(Loc.T("Wheel_Admin_NotAvailable"));
            return false;
        }

        /// <summary>
        /// Overwrites the status line, so a later notice replaces an earlier one.
        /// </summary>
        private void Notice(string text) => _status.Text = text;

        private void BringPanelToFront()
        {
            // The window is restored from minimized first so that Show and Activate make it
            // visible rather than activating it while minimized.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        private void ScrollDetailTop()
        {
            _detailScroll.ScrollToTop();
        }

        private void ApplyPendingWheelAnchor()
        {
            // Runs only on the Players tab once an anchor for the pending key exists. The pending
            // key is cleared only when that anchor is found, so a later call can still apply it.
            var pending = _pendingWheelAnchor;
            if (pending is null || _tab != "Players") return;
            if (!_wheelAnchors.TryGetValue(pending, out var anchor)) return;
            _pendingWheelAnchor = null;
            // Loaded priority lets layout of freshly rendered content finish before BringIntoView.
            // The parent then fades from 0.55 to full opacity over 420 ms.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                anchor.BringIntoView();
                if (anchor.Parent is FrameworkElement parent)
                    parent.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new CubicEase() });
            }));
        }

        private async void OnPolicyRefreshTimer(object? sender, EventArgs e) =>
            await RecheckOwnerModeAccessAsync();

        /// <summary>
        /// Returns early with no session host. A failed refresh is swallowed so the staff mirror
        /// sync below still runs on every tick.
        /// </summary>
        private async void OnAccessTimerTick(object? sender, EventArgs e)
        {
            var host = AdminSessionHost;
            if (host is null) return;
            try { await host.RefreshAccessAsync(force: false, _closed.Token); }
            catch { }

            await SyncStaffMirrorAsync();
        }

        private void OnAccessChanged(object? sender, EventArgs e)
        {
            // Ignores change events from any object other than the current session host. The work
            // is posted to the dispatcher at Background priority through the parameterless
            // overload.
            if (!ReferenceEquals(sender, AdminSessionHost)) return;
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnAccessChanged));
        }

        private void RefreshSelectedTabIfOpen()
        {
            // Re-renders only while the window is open, a bundle player is set, and the tab is
            // Players or Garage.
            if (!_closed.IsCancellationRequested && _bundleSteamId is not null
                && _tab is "Players" or "Garage")
                RenderTab();
        }

        /// <summary>
        /// Every field other than Health or Hunger maps to the thirst box.
        /// </summary>
        private static TextBox VitalBox(VitalField field, ref VitalBoxSet a) => field switch
        {
            VitalField.Health => a.healthBox,
            VitalField.Hunger => a.hungerBox,
            _ => a.thirstBox
        };

        private struct VitalBoxSet
        {
            public TextBox healthBox, hungerBox, thirstBox;
        }

        private static TextBox VitalBoxFor(VitalField field, TextBox healthBox, TextBox hungerBox, TextBox thirstBox)
        {
            // Packs the three boxes into the struct so the same switch in VitalBox serves both
            // forms.
            var boxes = new VitalBoxSet { healthBox = healthBox, hungerBox = hungerBox, thirstBox = thirstBox };
            return VitalBox(field, ref boxes);
        }

        private void OnPanelKeyDown(object? sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);
            var source = e.OriginalSource as DependencyObject;
            // Only keys the palette consumed are marked handled, so every other key keeps routing.
            if (HandlePaletteKey(key, Keyboard.Modifiers, source, e.IsRepeat)) e.Handled = true;
        }

        private void OnPaletteQueryChanged(object sender, TextChangedEventArgs e)
        {
            _paletteQueryHint.Visibility = string.IsNullOrEmpty(_paletteQuery.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Results are rebuilt only while the palette is open; the hint follows the text either
            // way.
            if (PaletteOpen) RenderPaletteResults();
        }

        /// <summary>
        /// All three size events lead to the same layout decision.
        /// </summary>
        private void OnPaletteResize(object sender, SizeChangedEventArgs e) => UpdatePaletteFieldMode();
        private void OnPaletteFieldResize(object sender, SizeChangedEventArgs e) => UpdatePaletteFieldMode();
        private void OnPaletteFieldRootResize(object sender, SizeChangedEventArgs e) => UpdatePaletteFieldMode();

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            _searchHint.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Stopping and starting restarts the interval, so a burst of keystrokes inside it
            // leads to a single Filter call after typing pauses.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void OnSearchTimer(object? sender, EventArgs e)
        {
            // Stopped first so the timer acts as a one-shot.
            _searchTimer.Stop();
            Filter();
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Bumping the version and cancelling the in-flight bundle load lets late results for
            // the previous player be told apart. The cached bundle is restored before rendering so
            // the detail pane shows whatever is already known.
            _selectionVersion++;
            _bundleCts?.Cancel();
            RestoreBundleFromCache();
            ShowSelection(); UpdateControls();
            if (_tab == "Map") { OnAdminMapSelectionChanged(); return; }
            // The Map tab bypasses the debounce, and a null selection leaves the timer stopped.
            _selectDebounce.Stop(); if (Selected is not null) _selectDebounce.Start();
        }

        private void OnSelectDebounceTimer(object? sender, EventArgs e)
        {
            _selectDebounce.Stop();
            // The tab can change while the debounce runs.
            if (_tab == "Map") return;
            // The cached bundle's time, or null when there is none, goes to NeedsLoad with the
            // current time. A load runs only when NeedsLoad asks for one.
            if (Selected is not null
                && Alvefen.Overlay.Services.AldaDexAdmin.AdminRequestRules.NeedsLoad(
                    _bundles.TryGetValue(Selected, out var cached)
                        ? cached.At : null,
                    DateTimeOffset.UtcNow, false))
                RunAuto(LoadPlayerBundle);
        }

        private void OnSessionChanged(object? sender, EventArgs e) => UpdateControls();

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => ApplyResponsiveLayout();

        private void OnClosed(object? sender, EventArgs e)
        {
            // The static LanguageChanged event is unhooked so it no longer references the closed
            // window. Cancelling _closed first lets pending awaits see the close before timers
            // stop and data is cleared.
            Loc.LanguageChanged -= OnLanguageChanged;
            _closed.Cancel(); _lockTimer.Stop(); _searchTimer.Stop(); _accessTimer.Stop(); Clear(); DisposeWebAdmin();
            SyncAdminWheel();
        }

        private void LoadBundleClicked() => RunAuto(LoadPlayerBundle);

        private void OnPersonaDataChanged()
        {
            var settled = !_closed.IsCancellationRequested
                && _tab is "Players" or "Garage" or "Wallet";
            if (settled) RenderTab();
        }

        private void ScrollThreadToEnd()
        {
            _threadScroll.ScrollToEnd();
        }

        private void OpenGarageDevice(string mode)
        {
            // Picking the mode already shown returns without re-rendering.
            if (_garageMode == mode) return;
            _garageMode = mode;
            RenderTab();
        }

        private void CloseGarageAdmin()
        {
            _garageAdminFor = null;
            RenderTab();
        }

        /// <summary>Renders a stored value for the box, scaled by the unit factor and rounded.</summary>
        internal static string MetresShown(double? v, double factor = 1.0) =>
            v is { } number ? Math.Round(number * factor).ToString(CultureInfo.InvariantCulture) : "";

        internal static bool TryReadMetres(string? text, out double? value)
        {
            value = null;
            // Blank input succeeds with a null value, meaning nothing entered. Only unparseable
            // text returns false.
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Commas become dots, so "12,5" reads as 12.5 and "1,234" reads as 1.234, not 1234.
            if (!double.TryParse(
                    text.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
                return false;
            value = typed;
            return true;
        }

        /// <summary>
        /// The value to send for an edit: nothing when no value was entered or when it rounds back to
        /// the stored value under the unit factor.
        /// </summary>
        internal static double? MetresEdit(double? entered, double? current, double factor = 1.0)
        {
            if (entered is not { } value) return null;
            // The entered value is compared in shown units. Example with factor 1: current 10.4
            // shows as 10, so entering 10 gives |10 − 10| < 0.5 and returns null, while entering
            // 11 returns 11.
            if (current.HasValue && Math.Abs(Math.Round(current.Value * factor) - value) < 0.5) return null;
            return value;
        }

        private void StopMapTimer(object? sender, EventArgs e)
        {
            _mapTimer.Stop();
        }

        private async Task ReloadAdminTrailAsync()
        {
            // The redraw happens only if the Map tab is still active once the trail has loaded.
            await LoadAdminTrailAsync();
            if (_tab == "Map") DrawAdminMap();
        }

        private bool IsPolicyRole(StaffRolePolicyDto r) => r.RoleId == _policyRoleId;

        private void ShowServerMaintenance()
        {
            // The group is set before the section is shown because ShowServerSection renders for
            // the current _serverGroup.
            _serverGroup = "Maintenance";
            ShowServerSection();
        }

        private void ShowServerAnnouncements()
        {
            _serverGroup = "Communication";
            ShowServerSection();
        }

        private void SummaryAnnouncements()
        {
            // With nothing cached, both the count text and the badge are null. Example: 3
            // announcements with 2 enabled format as 2 of 3 with an Online badge, and 0 enabled
            // gives a Disabled badge.
            var announcements = Cached<AnnouncementsPageState>("announcements");
            var enabled = announcements?.Announcements.Count(a => a.Enabled) ?? 0;
            SummaryLine(AdminText.ServerTexts.Announcements,
                announcements is null
                    ? null
                    : string.Format(AdminText.ServerTexts.ActiveOfTotal, enabled, announcements.Announcements.Count),
                announcements is null
                    ? null
                    : enabled > 0 ? BadgeKind.Online : BadgeKind.Disabled);
        }

        private void OpenTicketWeb()
        {
            // The ticket detail is cleared before the load starts so the pane renders without the
            // previous ticket's detail.
            _ticketDetailFor = null;
            BeginTicketLoad(_selectedTicket);
            RenderThreadPane();
        }

        private void ScrollThreadToBottom()
        {
            _threadScroll.ScrollToEnd();
        }

        private void ScrollInboxToBottom()
        {
            _threadScroll.ScrollToEnd();
        }

        /// <summary>The admin wheel's target for the availability checks below.</summary>
        private struct WheelPlanScope
        {
            public string? steamId;
        }

        /// <summary>
        /// The first item means show the action, the second means enabled, and the third is an
        /// optional hint. An allowed tab yields shown and enabled.
        /// </summary>
        private (bool, bool, string?) PlanForTab(string tab, ref WheelPlanScope a)
        {
            if (!IsTabAllowed(tab)) return (false, false, null);
            return (true, true, null);
        }

        private (bool, bool, string?) PlanForGroup(string group, ref WheelPlanScope a)
        {
            // Requires both the Server tab and the group to be visible.
            if (!IsTabAllowed("Server") || !GroupVisible(group, null))
                return (false, false, null);
            return (true, true, null);
        }

        private (bool, bool, string?) PlanForAnyOf(AdminCapability[] any, ref WheelPlanScope a)
        {
            if (!IsTabAllowed("Players") || AdminSessionHost is null || !App.AldaDexAdminWritesEnabled)
                return (false, false, null);
            // The capability set is trusted only when it was loaded for this target. For another
            // player, any-of plans stay shown and enabled.
            if (_capabilitiesSteamId == a.steamId && !any.Any(Has))
                return (false, false, null);
            return (true, true, null);
        }

        private (bool, bool, string?) PlanForCapability(AdminCapability capability, ref WheelPlanScope a)
        {
            if (!IsTabAllowed("Players") || AdminSessionHost is null || !App.AldaDexAdminWritesEnabled)
                return (false, false, null);
            // Here a mismatched target gives shown but disabled with a checking hint, unlike the
            // any-of plan above, which enables it.
            if (_capabilitiesSteamId != a.steamId)
                return (true, false, Loc.T("Wheel_Hint_Checking"));
            // Capabilities are known for this target, so a missing one hides the action.
            if (!Has(capability))
                return (false, false, null);
            return (true, true, null);
        }
}
