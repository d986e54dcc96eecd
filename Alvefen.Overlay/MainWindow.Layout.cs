/*
 * Builds the window's whole visual tree in code and keeps references to the elements other members
 * update. InitializeComponent lays out a five-column root grid: left sidebar, left toggle,
 * star-sized center, right toggle and right sidebar. It then layers the offline panel, invisible
 * resize thumbs and the lock, pre-join and grace layers across all five columns, most of them
 * starting collapsed. LayoutStack and LayoutAt are the helpers it uses to stack children and place
 * them in grid columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Each element field starts as null! and is assigned only in InitializeComponent, so that
    /// method must run before any code reads these fields.
    /// </summary>
    internal Grid RootGrid = null!;
    internal ScaleTransform RootScale = null!;
    /// <summary>
    /// Only CenterCol is star-sized, so the center takes whatever width the auto-sized sidebars and
    /// toggle columns leave.
    /// </summary>
    internal ColumnDefinition LeftCol = null!;
    internal ColumnDefinition LeftToggleCol = null!;
    internal ColumnDefinition CenterCol = null!;
    internal ColumnDefinition RightToggleCol = null!;
    internal ColumnDefinition RightCol = null!;
    internal StackPanel LeftPanel = null!;
    internal Border PlayerCard = null!;
    internal Image SidebarLogoImage = null!;
    internal TextBlock SidebarBrandText = null!;
    internal Image AvatarImage = null!;
    internal TextBlock NameText = null!;
    internal TextBlock DiscordSmallText = null!;
    internal TextBlock ServerText = null!;
    internal TextBlock SidebarBalanceText = null!;
    internal Border PrimeSidebarCard = null!;
    internal TextBlock PrimeCountText = null!;
    internal ProgressBar PrimeBar = null!;
    internal StackPanel PrimeList = null!;
    internal Border LocationsSidebarCard = null!;
    internal TextBlock LocationsCountText = null!;
    internal StackPanel LocationsList = null!;
    internal Button LeftToggle = null!;
    internal Border CenterPanel = null!;
    internal DockPanel HeaderBrand = null!;
    internal Border EditionBadge = null!;
    internal TextBlock EditionBadgeText = null!;
    internal TextBlock WordmarkText = null!;
    internal StackPanel HeaderActions = null!;
    internal Button VoiceButton = null!;
    internal Button SupportHeaderButton = null!;
    internal Border SupportHeaderBadge = null!;
    internal TextBlock SupportHeaderBadgeText = null!;
    internal Button NotificationBellButton = null!;
    internal Border NotificationBellBadge = null!;
    internal TextBlock NotificationBellBadgeText = null!;
    internal Button LayoutModeButton = null!;
    internal StackPanel HeaderWindowControls = null!;
    internal Button DashboardTab = null!;
    internal Button StorageTab = null!;
    internal Button ShopTab = null!;
    internal Button MapTab = null!;
    internal Button QuestsTab = null!;
    internal Button GroupsTab = null!;
    internal Grid CenterContentArea = null!;
    internal StackPanel DashboardPinnedHost = null!;
    /// <summary>
    /// MainScroll, DashboardPinnedHost and OwnerPreviewBanner share one cell of CenterContentArea;
    /// the latter two are added later and so draw over the scrolling content.
    /// </summary>
    internal ScrollViewer MainScroll = null!;
    internal StackPanel ContentRoot = null!;
    internal Border OwnerPreviewBanner = null!;
    /// <summary>
    /// Placed relative to the bell button; StaysOpen is false, so a click outside the popup closes
    /// it.
    /// </summary>
    internal Popup NotificationCenterPopup = null!;
    internal Border NotificationCenterPanel = null!;
    /// <summary>
    /// Opens over CenterPanel, with the scrim and the right-aligned panel stacked in one host grid;
    /// SupportPanelSlide is the panel's render transform.
    /// </summary>
    internal Popup SupportPanelPopup = null!;
    internal Grid SupportPanelHost = null!;
    internal Border SupportPanelScrim = null!;
    internal Border SupportPanel = null!;
    internal TranslateTransform SupportPanelSlide = null!;
    internal Button RightToggle = null!;
    internal StackPanel RightPanel = null!;
    internal StackPanel MutationEffectsSidebar = null!;
    internal TextBlock MutHeader = null!;
    internal StackPanel MutationList = null!;
    internal StackPanel EffectsList = null!;
    internal Border NutrientsSidebarCard = null!;
    internal StackPanel NutrientsSidebarList = null!;
    internal Border VoiceOnlineSidebarCard = null!;
    internal StackPanel VoiceOnlineList = null!;
    internal Border ServerLimitsPanel = null!;
    internal Border OfflinePanel = null!;
    internal TextBlock OfflineCountdownText = null!;
    /// <summary>
    /// Collapsed at start and spans all five columns; it is added after the resize thumbs, so once
    /// visible it also covers them.
    /// </summary>
    internal Grid LicenseLockOverlay = null!;
    internal TextBlock LicenseLockServerText = null!;
    internal TextBlock LicenseLockMessageText = null!;
    internal TextBlock LicenseLockDetailText = null!;
    internal Button LicenseLockRetryButton = null!;
    internal Button LicenseLockSwitchServerButton = null!;
    internal Grid PreJoinOverlay = null!;
    internal Image PreJoinLogoImage = null!;
    internal TextBlock PreJoinBrandText = null!;
    internal TextBlock PreJoinTitleText = null!;
    internal TextBlock PreJoinBodyText = null!;
    internal TextBlock PreJoinCountdownText = null!;
    internal Button PreJoinRetryButton = null!;
    internal Button PreJoinLoginButton = null!;
    internal Button PreJoinMinimizeButton = null!;
    internal Border GraceBanner = null!;
    internal TextBlock GraceBannerText = null!;

    /// <summary>
    /// Builds each region, attaches its handlers and adds it to RootGrid in a fixed order,
    /// assigning Content last. Later grid children draw on top, so the offline panel, eight resize
    /// thumbs, license lock, pre-join overlay and grace banner stack in that order over the
    /// sidebars and center. In the center DockPanel the drag area and tabs dock to the top, and
    /// CenterContentArea, added last, fills the rest. The pre-join header reuses the drag handler,
    /// so the window can be dragged from there too.
    /// </summary>
    public void InitializeComponent()
    {
        RootScale = new ScaleTransform();
        LeftCol = new ColumnDefinition { Width = GridLength.Auto };
        LeftToggleCol = new ColumnDefinition { Width = GridLength.Auto };
        CenterCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        RightToggleCol = new ColumnDefinition { Width = GridLength.Auto };
        RightCol = new ColumnDefinition { Width = GridLength.Auto };
        RootGrid = new Grid { LayoutTransform = RootScale };
        RootGrid.ColumnDefinitions.Add(LeftCol);
        RootGrid.ColumnDefinitions.Add(LeftToggleCol);
        RootGrid.ColumnDefinitions.Add(CenterCol);
        RootGrid.ColumnDefinitions.Add(RightToggleCol);
        RootGrid.ColumnDefinitions.Add(RightCol);

        // Left sidebar
        SidebarLogoImage = new Image();
        SidebarBrandText = new TextBlock();
        AvatarImage = new Image();
        NameText = new TextBlock();
        DiscordSmallText = new TextBlock();
        ServerText = new TextBlock();
        SidebarBalanceText = new TextBlock();
        PlayerCard = new Border
        {
            Child = LayoutStack(Orientation.Vertical, SidebarLogoImage, SidebarBrandText, AvatarImage,
                NameText, DiscordSmallText, ServerText, SidebarBalanceText),
        };
        PrimeCountText = new TextBlock();
        PrimeBar = new ProgressBar();
        PrimeList = new StackPanel();
        PrimeSidebarCard = new Border { Child = LayoutStack(Orientation.Vertical, PrimeCountText, PrimeBar, PrimeList) };
        LocationsCountText = new TextBlock();
        LocationsList = new StackPanel();
        LocationsSidebarCard = new Border { Child = LayoutStack(Orientation.Vertical, LocationsCountText, LocationsList) };
        LeftPanel = LayoutStack(Orientation.Vertical, PlayerCard, PrimeSidebarCard, LocationsSidebarCard);
        RootGrid.Children.Add(LayoutAt(LeftPanel, 0));

        LeftToggle = new Button();
        LeftToggle.Click += LeftToggle_Click;
        RootGrid.Children.Add(LayoutAt(LeftToggle, 1));

        // Header
        EditionBadgeText = new TextBlock();
        EditionBadge = new Border { Child = EditionBadgeText };
        WordmarkText = new TextBlock();
        HeaderBrand = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        HeaderBrand.Children.Add(EditionBadge);
        HeaderBrand.Children.Add(WordmarkText);

        VoiceButton = new Button();
        VoiceButton.Click += Voice_Click;
        SupportHeaderBadgeText = new TextBlock();
        SupportHeaderBadge = new Border { Child = SupportHeaderBadgeText };
        SupportHeaderButton = new Button { Content = SupportHeaderBadge };
        SupportHeaderButton.Click += SupportHeader_Click;
        NotificationBellBadgeText = new TextBlock();
        NotificationBellBadge = new Border { Child = NotificationBellBadgeText };
        NotificationBellButton = new Button { Content = NotificationBellBadge };
        NotificationBellButton.Click += NotificationBell_Click;
        LayoutModeButton = new Button();
        LayoutModeButton.Click += LayoutMode_Click;
        var updateButton = new Button();
        updateButton.Click += Update_Click;
        var settingsButton = new Button();
        settingsButton.Click += Settings_Click;
        HeaderActions = LayoutStack(Orientation.Horizontal, VoiceButton, SupportHeaderButton,
            NotificationBellButton, LayoutModeButton, updateButton, settingsButton);

        var minimizeButton = new Button();
        minimizeButton.Click += Minimize_Click;
        var closeButton = new Button();
        closeButton.Click += Close_Click;
        HeaderWindowControls = LayoutStack(Orientation.Horizontal, minimizeButton, closeButton);

        var headerRight = LayoutStack(Orientation.Horizontal, HeaderActions, HeaderWindowControls);
        headerRight.HorizontalAlignment = HorizontalAlignment.Right;
        var dragArea = new Grid();
        dragArea.MouseLeftButtonDown += DragArea_MouseLeftButtonDown;
        dragArea.Children.Add(HeaderBrand);
        dragArea.Children.Add(headerRight);

        // Tabs
        DashboardTab = new Button();
        DashboardTab.Click += Dashboard_Click;
        StorageTab = new Button();
        StorageTab.Click += Storage_Click;
        ShopTab = new Button();
        ShopTab.Click += Shop_Click;
        MapTab = new Button();
        MapTab.Click += Map_Click;
        QuestsTab = new Button();
        QuestsTab.Click += Quests_Click;
        GroupsTab = new Button();
        GroupsTab.Click += Groups_Click;
        var tabs = LayoutStack(Orientation.Horizontal, DashboardTab, StorageTab, ShopTab, MapTab, QuestsTab, GroupsTab);

        // Content
        DashboardPinnedHost = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        DashboardPinnedHost.PreviewMouseWheel += DashboardPinnedHost_PreviewMouseWheel;
        ContentRoot = new StackPanel();
        MainScroll = new ScrollViewer { Content = ContentRoot, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        OwnerPreviewBanner = new Border { VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        CenterContentArea = new Grid();
        CenterContentArea.SizeChanged += CenterContentArea_SizeChanged;
        CenterContentArea.Children.Add(MainScroll);
        CenterContentArea.Children.Add(DashboardPinnedHost);
        CenterContentArea.Children.Add(OwnerPreviewBanner);

        var centerLayout = new DockPanel();
        DockPanel.SetDock(dragArea, Dock.Top);
        centerLayout.Children.Add(dragArea);
        DockPanel.SetDock(tabs, Dock.Top);
        centerLayout.Children.Add(tabs);
        centerLayout.Children.Add(CenterContentArea);
        CenterPanel = new Border { Child = centerLayout };
        RootGrid.Children.Add(LayoutAt(CenterPanel, 2));

        // Popups
        NotificationCenterPanel = new Border();
        NotificationCenterPopup = new Popup
        {
            Child = NotificationCenterPanel,
            PlacementTarget = NotificationBellButton,
            AllowsTransparency = true,
            StaysOpen = false,
        };
        RootGrid.Children.Add(LayoutAt(NotificationCenterPopup, 2));

        SupportPanelScrim = new Border();
        SupportPanelScrim.MouseLeftButtonDown += SupportPanelScrim_MouseLeftButtonDown;
        SupportPanelSlide = new TranslateTransform();
        SupportPanel = new Border { RenderTransform = SupportPanelSlide, HorizontalAlignment = HorizontalAlignment.Right };
        SupportPanel.PreviewKeyDown += SupportPanel_PreviewKeyDown;
        SupportPanelHost = new Grid();
        SupportPanelHost.Children.Add(SupportPanelScrim);
        SupportPanelHost.Children.Add(SupportPanel);
        SupportPanelPopup = new Popup
        {
            Child = SupportPanelHost,
            PlacementTarget = CenterPanel,
            AllowsTransparency = true,
        };
        RootGrid.Children.Add(LayoutAt(SupportPanelPopup, 2));

        RightToggle = new Button();
        RightToggle.Click += RightToggle_Click;
        RootGrid.Children.Add(LayoutAt(RightToggle, 3));

        // Right sidebar
        MutHeader = new TextBlock();
        MutationList = new StackPanel();
        EffectsList = new StackPanel();
        MutationEffectsSidebar = LayoutStack(Orientation.Vertical, MutHeader, MutationList, EffectsList);
        NutrientsSidebarList = new StackPanel();
        NutrientsSidebarCard = new Border { Child = NutrientsSidebarList };
        VoiceOnlineList = new StackPanel();
        VoiceOnlineSidebarCard = new Border { Child = VoiceOnlineList };
        ServerLimitsPanel = new Border();
        RightPanel = LayoutStack(Orientation.Vertical, MutationEffectsSidebar, NutrientsSidebarCard,
            VoiceOnlineSidebarCard, ServerLimitsPanel);
        RootGrid.Children.Add(LayoutAt(RightPanel, 4));

        OfflineCountdownText = new TextBlock();
        OfflinePanel = new Border { Child = OfflineCountdownText, Visibility = Visibility.Collapsed };
        RootGrid.Children.Add(LayoutAt(OfflinePanel, 0, 5));

        // Edge resize thumbs
        AddEdgeResizeThumb(HorizontalAlignment.Left, VerticalAlignment.Stretch, Cursors.SizeWE);
        AddEdgeResizeThumb(HorizontalAlignment.Right, VerticalAlignment.Stretch, Cursors.SizeWE);
        AddEdgeResizeThumb(HorizontalAlignment.Stretch, VerticalAlignment.Top, Cursors.SizeNS);
        AddEdgeResizeThumb(HorizontalAlignment.Stretch, VerticalAlignment.Bottom, Cursors.SizeNS);
        AddEdgeResizeThumb(HorizontalAlignment.Left, VerticalAlignment.Top, Cursors.SizeNWSE);
        AddEdgeResizeThumb(HorizontalAlignment.Right, VerticalAlignment.Top, Cursors.SizeNESW);
        AddEdgeResizeThumb(HorizontalAlignment.Left, VerticalAlignment.Bottom, Cursors.SizeNESW);
        AddEdgeResizeThumb(HorizontalAlignment.Right, VerticalAlignment.Bottom, Cursors.SizeNWSE);

        // License lock
        LicenseLockServerText = new TextBlock();
        LicenseLockMessageText = new TextBlock();
        LicenseLockDetailText = new TextBlock();
        LicenseLockRetryButton = new Button();
        LicenseLockRetryButton.Click += LicenseLockRetry_Click;
        LicenseLockSwitchServerButton = new Button();
        LicenseLockSwitchServerButton.Click += LicenseLockSwitchServer_Click;
        LicenseLockOverlay = new Grid { Visibility = Visibility.Collapsed };
        LicenseLockOverlay.Children.Add(LayoutStack(Orientation.Vertical, LicenseLockServerText, LicenseLockMessageText,
            LicenseLockDetailText, LicenseLockRetryButton, LicenseLockSwitchServerButton));
        RootGrid.Children.Add(LayoutAt(LicenseLockOverlay, 0, 5));

        // Pre-join
        PreJoinLogoImage = new Image();
        PreJoinBrandText = new TextBlock();
        var preJoinHeader = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Child = LayoutStack(Orientation.Horizontal, PreJoinLogoImage, PreJoinBrandText),
        };
        preJoinHeader.MouseLeftButtonDown += DragArea_MouseLeftButtonDown;
        PreJoinTitleText = new TextBlock();
        PreJoinBodyText = new TextBlock();
        PreJoinCountdownText = new TextBlock();
        PreJoinRetryButton = new Button();
        PreJoinRetryButton.Click += PreJoinRetry_Click;
        PreJoinLoginButton = new Button();
        PreJoinLoginButton.Click += PreJoinLogin_Click;
        PreJoinMinimizeButton = new Button();
        PreJoinMinimizeButton.Click += PreJoinMinimize_Click;
        var preJoinBody = LayoutStack(Orientation.Vertical, PreJoinTitleText, PreJoinBodyText, PreJoinCountdownText,
            PreJoinRetryButton, PreJoinLoginButton, PreJoinMinimizeButton);
        preJoinBody.VerticalAlignment = VerticalAlignment.Center;
        PreJoinOverlay = new Grid { Visibility = Visibility.Collapsed };
        PreJoinOverlay.Children.Add(preJoinHeader);
        PreJoinOverlay.Children.Add(preJoinBody);
        RootGrid.Children.Add(LayoutAt(PreJoinOverlay, 0, 5));

        GraceBannerText = new TextBlock();
        GraceBanner = new Border
        {
            Child = GraceBannerText,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        RootGrid.Children.Add(LayoutAt(GraceBanner, 0, 5));

        Content = RootGrid;
    }

    /// <summary>
    /// Adds an invisible Thumb along one edge or corner. Each non-stretched axis gets a size of 6,
    /// so left and right edges are 6 wide and full height, top and bottom are 6 high and full
    /// width, and corners are 6 by 6. Opacity 0 keeps the thumb hit-testable, and every thumb
    /// shares the same pair of drag handlers.
    /// </summary>
    private void AddEdgeResizeThumb(HorizontalAlignment horizontal, VerticalAlignment vertical, System.Windows.Input.Cursor cursor)
    {
        var thumb = new Thumb
        {
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Cursor = cursor,
            Opacity = 0,
        };
        if (horizontal != HorizontalAlignment.Stretch)
        {
            thumb.Width = 6;
        }

        if (vertical != VerticalAlignment.Stretch)
        {
            thumb.Height = 6;
        }

        thumb.DragDelta += EdgeResizeThumb_DragDelta;
        thumb.DragCompleted += EdgeResizeThumb_DragCompleted;
        // Spans all five columns so the thumb sits at the window's outer edge rather than inside a
        // single column.
        RootGrid.Children.Add(LayoutAt(thumb, 0, 5));
    }

    /// <summary>
    /// Adds children in argument order, which becomes their top-to-bottom or left-to-right order.
    /// Children.Add throws for an element that already has a parent, so each element can be passed
    /// only once.
    /// </summary>
    private static StackPanel LayoutStack(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Sets the column and span on element and returns it as its own type, so the call can be
    /// nested inside Children.Add; span defaults to 1, and a span of 5 from column 0 covers every
    /// column.
    /// </summary>
    private static T LayoutAt<T>(T element, int column, int span = 1) where T : UIElement
    {
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, span);
        return element;
    }
}
