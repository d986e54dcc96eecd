/*
 * Handles tab switching and the live map tab of the main window. It reads effect flags from
 * loosely shaped JSON and turns effect keys into display names. Switching tabs clears the cached
 * state of the tabs being left, re-renders the chosen tab and pauses the 3D previews that are not
 * on screen. The map card is a fixed-size host of stacked layers, panned and zoomed through one
 * scale and one translate transform. It is rebuilt only when marked stale or incomplete and is
 * otherwise moved back into the content panel. The teleport sidebar is redrawn only when its
 * signature changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;
using WpfPath = System.Windows.Shapes.Path;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides recursively whether an effect value counts as active. For an object, it recurses
    /// into the node JsonFx.FirstNode returns for the listed keys, so {"stacks": 3} becomes 3,
    /// which is active, and {"stacks": 0} is inactive. An object with none of those keys is
    /// inactive. A non-empty array is active whatever it holds. A scalar is read as a boolean, then
    /// as a number that must be above zero, and then as any non-blank text other than the listed
    /// negative words.
    /// </summary>
    private static bool EffectValueIsActive(JsonNode? node)
    {
        if (node is null)
        {
            return false;
        }

        if (node is JsonObject obj)
        {
            // Only the single node returned here is checked, so a nested object is followed one
            // level deeper by the recursive call.
            var nested = JsonFx.FirstNode(obj, "active", "enabled", "isActive", "value", "stacks", "level", "duration");
            return nested is not null && EffectValueIsActive(nested);
        }

        if (node is JsonArray arr)
        {
            return arr.Count > 0;
        }

        var text = JsonFx.Str(node).Trim();
        if (bool.TryParse(text, out var parsedBool))
        {
            return parsedBool;
        }

        // Parsing with the invariant culture keeps "0.5" numeric whatever the user's locale is, so
        // it gives 0.5 > 0 and counts as active.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedNumber))
        {
            return parsedNumber > 0;
        }

        return !string.IsNullOrWhiteSpace(text)
            && !text.Equals("none", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("inactive", StringComparison.OrdinalIgnoreCase)
            && !text.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Known keys are matched case-insensitively after trimming and map to localized names. Any
    /// other key keeps its original casing: underscores become spaces and a space goes between a
    /// lowercase letter and the uppercase letter after it. For example, "ColdStressed" becomes
    /// "Cold Stressed", while "HPRegen" stays unchanged because it has no lowercase-uppercase pair.
    /// </summary>
    private static string FriendlyEffectName(string key)
    {
        var normalized = key.Trim();
        return normalized.ToLowerInvariant() switch
        {
            "isbleeding" or "bleeding" => Loc.T("Ov_Effect_Bleeding"),
            "vomitsickness" or "issick" => Loc.T("Ov_Effect_VomitSickness"),
            "isvomiting" => Loc.T("Ov_Effect_Vomiting"),
            "headfractured" => Loc.T("Ov_Effect_HeadFracture"),
            "bodyfractured" or "isfractured" => Loc.T("Ov_Effect_BodyFracture"),
            "legsfractured" => Loc.T("Ov_Effect_LegFracture"),
            "venom" or "isvenomed" => Loc.T("Ov_Effect_Venom"),
            "ispoisoned" => Loc.T("Ov_Effect_Poisoned"),
            _ => System.Text.RegularExpressions.Regex.Replace(normalized.Replace("_", " "), "([a-z])([A-Z])", "$1 $2").Trim()
        };
    }


    /// <summary>
    /// Draws whichever tab _tab names, and any unknown value falls back to the dashboard. The
    /// pinned dashboard host is hidden only for the listed non-dashboard tabs. For "dashboard" and
    /// for unknown values, the host is left as it is.
    /// </summary>
    private void RenderCurrentTab()
    {
        HighlightTabs();
        MainScroll.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        if (_tab is "storage" or "shop" or "map" or "skin" or "quests" or "groups")
        {
            ShowDashboardPinnedHost(false);
        }

        if (_tab == "dashboard") RenderDashboard();
        else if (_tab == "storage") RenderStorage();
        else if (_tab == "shop") RenderShop(false);
        else if (_tab == "map") RenderMapTab();
        else if (_tab == "skin") RenderSkin();
        else if (_tab == "quests") RenderQuestsTab();
        else if (_tab == "groups") RenderGroupsTab();
        else RenderDashboard();
    }

    /// <summary>
    /// The order matters here. The per-tab caches are reset first, so the render below rebuilds the
    /// right parts. Sidebar mode, highlights and content come next. Mutations and effects are drawn
    /// only for the dashboard and storage tabs, and the viewer pause state is synced after the new
    /// _tab is in place.
    /// </summary>
    private void SetTab(string tab)
    {
        OverlayRuntimeLog.Live("UI TAB", tab);
        _tab = tab;
        if (tab != "shop")
        {
            // Clearing the header key makes the shop header redraw when the shop tab is next
            // shown.
            _shopHeaderRenderedFor = null;
        }

        if (tab != "map")
        {
            // Leaving the map marks the card as stale, so every return to the map tab rebuilds the
            // card and its transforms.
            _mapCardBuilt = false;
        }

        if (tab != "quests")
        {
            _questsSignature = null;
        }

        if (tab != "groups")
        {
            _groupsSignature = null;
        }
        else
        {
            // Force a fresh fetch when entering the tab.
            _groupsLastFetchedAt = null;
        }

        // The map tab reads this flag only while rebuilding the card. It centres the view on the
        // player once and then clears the flag.
        _mapTabJustOpened = tab == "map";
        if (tab == "storage")
        {
            // Entering storage clears the last garage fetch time, so the next refresh reloads the
            // garage data.
            _garageLastFetchedAt = null;
        }

        ApplySidebarMode();
        HighlightTabs();
        RenderCurrentTab();

        if (_tab is "dashboard" or "storage")
        {
            RenderMutationsAndEffects();
        }

        SyncDino3DViewerActivity();
        RefreshAllAsync(false);
    }

    /// <summary>
    /// Each viewer runs only while its tab is the current one, and the skin preview also needs the
    /// shop's skin section in expanded view.
    /// </summary>
    private void SyncDino3DViewerActivity()
    {
        // Each tab gets its own preview so viewers can pause independently.
        SetDinoViewerActive(_dashboardDinoViewer, _tab == "dashboard");
        SetDinoViewerActive(_storageDinoViewer, _tab == "storage");
        SetDinoViewerActive(_skinDinoViewer, _tab == "skin");
        SetDinoViewerActive(_skinPreviewViewer, _tab == "shop" && _shopSection == "skin" && IsExpandedView);

        // Counts the viewers still running after the sync. Null and disposed viewers are skipped,
        // and the log reports rendererPaused=true only when the count is zero.
        var running = new[] { _dashboardDinoViewer, _storageDinoViewer, _skinDinoViewer, _skinPreviewViewer }
            .Count(v => v is not null && !v.IsPaused && !v.IsDisposed);
        OverlayRuntimeLog.Live("perf-renderer", $"PERF rendererPaused={running == 0} running={running} tab={_tab}");
    }

    /// <summary>
    /// All four conditions must hold, so a minimized window or an inactive gate stops a viewer even
    /// on its own tab.
    /// </summary>
    private bool DinoViewerShouldRun(bool activeTab) =>
        activeTab && IsVisible && WindowState != WindowState.Minimized && IsGateActive;

    private void HighlightTabs()
    {
        SetTabVisual(DashboardTab, _tab == "dashboard");
        SetTabVisual(StorageTab, _tab == "storage");
        SetTabVisual(ShopTab, _tab == "shop");
        SetTabVisual(MapTab, _tab == "map");
        SetTabVisual(QuestsTab, _tab == "quests");
        SetTabVisual(GroupsTab, _tab == "groups");
    }

    /// <summary>
    /// The active tab is marked only through Tag ("Active" or null), and any Effect on the button
    /// is cleared in both cases.
    /// </summary>
    private void SetTabVisual(System.Windows.Controls.Button button, bool active)
    {
        button.Tag = active ? "Active" : null;
        button.Effect = null;
    }

    // ==================================================================
    // MAP TAB
    // ==================================================================
    private void RenderMapTab()
    {
        // The whole content panel is emptied on every render. The cached map card is added back
        // further down instead of being rebuilt.
        ContentRoot.Children.Clear();

        var teleports = _teleportLocations?.Locations ?? Array.Empty<TeleportLocationDto>();
        var showLiveMap = true;
        _playerMapMinZoom = 1d;
        // The minimum zoom is fixed at 1, and the maximum is raised to at least the minimum, so
        // the zoom range is never inverted.
        _playerMapMaxZoom = Math.Max(_playerMapMinZoom, PlayerMapMaxZoom);

        // Header row: title block on the left, live status chip on the right.
        var markerRow = new Grid { Margin = new Thickness(4, 2, 4, 12) };
        markerRow.ColumnDefinitions.Add(new ColumnDefinition()); // * - text block, flexes
        markerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // chip, as wide as it needs to be
        var textBlock = new StackPanel();
        textBlock.Children.Add(new TextBlock { Text = "GATEWAY", Foreground = Brush("#E9FBFF"), FontSize = 23, FontWeight = FontWeights.Black });
        textBlock.Children.Add(new TextBlock { Text = Loc.T("Ov_Map_ChooseDestination"), Foreground = Brush("#7896A3"), FontSize = 12, Margin = new Thickness(1, 1, 0, 0) });
        markerRow.Children.Add(textBlock); // column 0 (left)

        // The online state sets the chip's colour and text, and it is passed to the sidebar, where
        // it decides whether a teleport row can run.
        var pilotOnline = IsPlayerOnline();
        var onlineChip = new Border
        {
            Background = Brush("#14203127"),
            BorderBrush = Brush(pilotOnline ? "#4963FFA0" : "#49FFB020"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = (pilotOnline ? $"●  {Loc.T("Ov_Badge_Live")}" : $"○  {Loc.T("Ov_Badge_Offline")}"),
                Foreground = Brush(pilotOnline ? "#63FFA0" : "#FFB020"),
                FontSize = PlayerMapLabelSize,
                FontWeight = FontWeights.Black
            }
        };
        // Column 0 is star-sized and column 1 is Auto, so the chip sits at the right edge at its
        // natural width.
        Grid.SetColumn(onlineChip, 1);
        markerRow.Children.Add(onlineChip); // column 1 (right, pushed by Width Auto+flex)
        ContentRoot.Children.Add(markerRow);

        var controls = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var trailToggle = new Button
        {
            Content = Loc.T(_showTrail ? "Ov_Map_TrailOn" : "Ov_Map_TrailOff"),
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The trail setting is changed only in memory. The trail layer is redrawn right away if
        // the card exists.
        trailToggle.Click += (_, _) =>
        {
            _showTrail = !_showTrail;
            trailToggle.Content = Loc.T(_showTrail ? "Ov_Map_TrailOn" : "Ov_Map_TrailOff");
            if (_trailCanvas is not null)
            {
                DrawTrailLayer(_trailCanvas);
            }
        };
        controls.Children.Add(trailToggle);

        var poisToggle = new Button
        {
            Content = Loc.T(_showAldaDexPois ? "Ov_Map_PoisOn" : "Ov_Map_PoisOff"),
            Height = 32,
            Padding = new Thickness(10, 0, 10, 0)
        };
        // Unlike the trail toggle, this one saves the setting and also updates the mini map, as
        // well as redrawing the point-of-interest layer.
        poisToggle.Click += (_, _) =>
        {
            _showAldaDexPois = !_showAldaDexPois;
            poisToggle.Content = Loc.T(_showAldaDexPois ? "Ov_Map_PoisOn" : "Ov_Map_PoisOff");
            App.Settings.MapShowAldaDexPois = _showAldaDexPois;
            App.SaveSettings();
            if (_aldaDexPoiCanvas is not null)
            {
                DrawAldaDexPois(_aldaDexPoiCanvas);
            }
            UpdateMiniMap(evenIfHidden: false);
        };
        controls.Children.Add(poisToggle);

        ContentRoot.Children.Add(controls);

        if (showLiveMap)
        {
            // The card is rebuilt when it is marked stale or when any cached piece the later code
            // needs is missing.
            if (!_mapCardBuilt || _mapCard is null || _mapHost is null
                || _mapScaleTransform is null || _mapTranslateTransform is null
                || _mapMarkerCanvas is null)
            {
                var mapCard = Card();
                mapCard.Padding = new Thickness(0);
                mapCard.MinHeight = MapCardMinHeight;
                mapCard.Height = MapCardMinHeight;
                mapCard.Margin = new Thickness(0, 0, 7, 10);
                mapCard.BorderBrush = Brush("#3850F6FF");
                mapCard.CornerRadius = new CornerRadius(18);
                mapCard.ClipToBounds = true;
                mapCard.SizeChanged += (_, e) =>
                {
                    if (e.NewSize.Width <= 0)
                    {
                        return;
                    }

                    // The height follows the width times 1.0021794871794871, clamped between the
                    // card's min and max heights. For example, a width of 600 gives about 601.3
                    // before clamping. The 0.5 tolerance stops small rounding changes from
                    // resizing the card again and firing this handler in a loop.
                    var desired = Math.Clamp(e.NewSize.Width * 1.0021794871794871, MapCardMinHeight, MapCardMaxHeight);
                    if (Math.Abs(mapCard.Height - desired) > 0.5)
                    {
                        mapCard.Height = desired;
                    }
                };

                var map = new Grid
                {
                    ClipToBounds = true,
                    Focusable = true,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // The host keeps the image's native size with its origin at the top left. A map
                // point at (px, py) in host units therefore appears at px * zoom + offsetX and py
                // * zoom + offsetY.
                var mapHost = new Grid
                {
                    Width = MapImageWidth,
                    Height = MapImageHeight,
                    RenderTransformOrigin = new Point(0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                var mapScale = new System.Windows.Media.ScaleTransform(_playerMapZoom, _playerMapZoom);
                var mapTranslate = new System.Windows.Media.TranslateTransform(_playerMapOffsetX, _playerMapOffsetY);
                // Scale is applied before translate, so the offsets are in unscaled host units and
                // are not multiplied by the zoom.
                var mapGroup = new System.Windows.Media.TransformGroup();
                mapGroup.Children.Add(mapScale);
                mapGroup.Children.Add(mapTranslate);
                mapHost.RenderTransform = mapGroup;
                if (_mapTabJustOpened)
                {
                    _mapTabJustOpened = false;
                    // Since the minimum zoom is 1, this gives 1 unless the maximum were below 1.
                    var initialZoom = Math.Clamp(1d, _playerMapMinZoom, _playerMapMaxZoom);
                    _playerMapZoom = initialZoom;
                    var initialSelf = SelfWorldPositionForMap();
                    if (initialSelf.HasValue)
                    {
                        var (selfX, selfZ, isGateway) = initialSelf.Value;
                        // The gateway flag chooses which projection turns the world position into
                        // percentages of the map.
                        var pvInitial = isGateway
                            ? ProjectGatewayMapToPercent(selfX, selfZ)
                            : ProjectPlayerMapToPercent(selfX, selfZ);
                        if (pvInitial.HasValue)
                        {
                            var (pctX, pctZ) = pvInitial.Value;
                            // Places the player's point at (500, 501.0897435897436) in host units.
                            // For example, pctX 25 at zoom 1 gives an offset of 500 - 0.25 *
                            // MapImageWidth. If there is no position or the projection fails, the
                            // earlier offsets stay in place.
                            _playerMapOffsetX = 500 - ((pctX / 100.0) * MapImageWidth * _playerMapZoom);
                            _playerMapOffsetY = 501.0897435897436 - ((pctZ / 100.0) * MapImageHeight * _playerMapZoom);
                        }
                    }
                    mapScale.ScaleX = _playerMapZoom;
                    mapScale.ScaleY = _playerMapZoom;
                    mapTranslate.X = _playerMapOffsetX;
                    mapTranslate.Y = _playerMapOffsetY;
                }

                var image = new System.Windows.Controls.Image
                {
                    Source = _gatewayBasemapImage,
                    Stretch = Stretch.Fill,
                    Opacity = 0.96
                };

                var statusText = new TextBlock
                {
                    Foreground = Brush("#7896A3"),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Width = 960,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(20, 481.0897435897436, 20, 0),
                    Visibility = Visibility.Collapsed
                };

                // Trail and point-of-interest canvases sit below the marker
                // canvas so the markers stay clickable.
                var trailCanvas = new Canvas
                {
                    IsHitTestVisible = false,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                var aldaDexPoiCanvas = new Canvas
                {
                    IsHitTestVisible = true,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                var markerCanvas = new Canvas
                {
                    IsHitTestVisible = true,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                var freshwaterHost = new System.Windows.Controls.Image
                {
                    Source = _freshwaterImage,
                    Stretch = Stretch.Fill,
                    Opacity = 0.55,
                    IsHitTestVisible = false
                };
                // Later children draw on top, which gives this order from bottom to top: basemap,
                // freshwater, status text, trail, points of interest, markers.
                mapHost.Children.Add(image);
                mapHost.Children.Add(freshwaterHost);
                mapHost.Children.Add(statusText);
                mapHost.Children.Add(trailCanvas);
                mapHost.Children.Add(aldaDexPoiCanvas);
                mapHost.Children.Add(markerCanvas);

                _mapImageControl = image;
                _basemapStatusText = statusText;
                _freshwaterImageControl = freshwaterHost;
                _trailCanvas = trailCanvas;
                _aldaDexPoiCanvas = aldaDexPoiCanvas;

                // These apply whatever images are already loaded. A missing image starts a load
                // that is not awaited, and that load is expected to refresh the controls stored
                // above.
                RefreshGatewayBasemapVisual();
                RefreshGatewayFreshwaterVisual();

                if (_gatewayBasemapImage is null)
                {
                    _ = EnsureGatewayBasemapAsync();
                }

                if (_freshwaterImage is null)
                {
                    _ = EnsureGatewayFreshwaterAsync();
                }

                // The Viewbox scales the fixed-size host uniformly to fit the card, so the
                // transforms work in host units and do not depend on the card's size.
                map.Children.Add(new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Child = mapHost
                });

                // This gradient tint is drawn over the map but ignores hit testing, so clicks and
                // drags still reach the map grid.
                map.Children.Add(new Border
                {
                    IsHitTestVisible = false,
                    Background = new LinearGradientBrush(Color.FromArgb((byte)4, (byte)48, (byte)247, (byte)255), Color.FromArgb((byte)65, (byte)5, (byte)16, (byte)24), 90)
                });

                var hintChip = new Border
                {
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10),
                    Padding = new Thickness(9, 5, 9, 5),
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("#D9051018"),
                    BorderBrush = Brush("#3650F6FF"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = MapHintText(),
                        Foreground = Brush("#B9D3DD"),
                        FontSize = 9,
                        FontWeight = FontWeights.Bold
                    }
                };
                map.Children.Add(hintChip);

                var zoomButtons = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10, 40, 10, 0),
                    Orientation = System.Windows.Controls.Orientation.Horizontal
                };
                var meButton = MapControlButton(Loc.T("AdminMap_MeButton"), "#50F6FF", Loc.T("Ov_Map_CenterOnMe"));
                meButton.Click += (_, _) =>
                    CenterPlayerMapOnSelf(mapHost, mapScale, mapTranslate);
                var resetButton = MapControlButton("1:1", "#63FFA0", Loc.T("Ov_Map_Reset"));
                resetButton.Click += (_, _) => ResetPlayerMap(mapHost, mapScale, mapTranslate);
                zoomButtons.Children.Add(meButton);
                zoomButtons.Children.Add(resetButton);
                map.Children.Add(zoomButtons);

                // These handlers capture this build's host and transforms, which is why the cached
                // fields below must be replaced together whenever the card is rebuilt.
                map.MouseWheel += (_, e) => PlayerMapWheel(e, mapHost, mapScale, mapTranslate);
                map.MouseLeftButtonDown += (_, e) => PlayerMapDragStart(e, mapHost);
                map.MouseMove += (_, e) => PlayerMapDragMove(e, mapHost, mapTranslate);
                map.MouseLeftButtonUp += (_, e) => PlayerMapDragEnd(e, mapHost);
                map.MouseLeave += (_, e) => PlayerMapDragEnd(e, mapHost);
                // At zoom 1.001 or less, any resize puts the translation back to zero, so an
                // unzoomed map always sits at the top left.
                map.SizeChanged += (_, _) =>
                {
                    if (_playerMapZoom <= 1.001)
                    {
                        if (_playerMapOffsetX != 0 || _playerMapOffsetY != 0)
                        {
                            _playerMapOffsetX = 0;
                            _playerMapOffsetY = 0;
                            mapTranslate.X = 0;
                            mapTranslate.Y = 0;
                        }
                    }
                };

                // Both layers are redrawn when loaded and whenever their size changes, because
                // their content is positioned from the canvas size.
                trailCanvas.Loaded += (_, _) => DrawTrailLayer(trailCanvas);
                trailCanvas.SizeChanged += (_, _) => DrawTrailLayer(trailCanvas);
                aldaDexPoiCanvas.Loaded += (_, _) => DrawAldaDexPois(aldaDexPoiCanvas);
                aldaDexPoiCanvas.SizeChanged += (_, _) => DrawAldaDexPois(aldaDexPoiCanvas);

                mapCard.Child = map;
                _mapCard = mapCard;
                _mapHost = mapHost;
                _mapScaleTransform = mapScale;
                _mapTranslateTransform = mapTranslate;
                _mapMarkerCanvas = markerCanvas;
                // The card is marked as built only after every cached piece has been assigned, so
                // the rebuild check above can trust these fields.
                _mapCardBuilt = true;
            }

            // The null-forgiving operator is used because the rebuild branch guarantees the marker
            // canvas is set. An empty list is passed here.
            DrawPlayerMapMarkers(_mapMarkerCanvas!, new List<JsonNode?>());
            if (_trailCanvas is not null)
            {
                DrawTrailLayer(_trailCanvas);
            }

            // A WPF element can have only one parent, so the card is detached from any panel still
            // holding it before it is added again.
            if (_mapCard.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(_mapCard);
            }

            ContentRoot.Children.Add(_mapCard);
            RenderLocationsSidebar(teleports, pilotOnline);
        }
        else
        {
            _mapCardBuilt = false;
            ContentRoot.Children.Add(LiveMapDisabledCard());
            RenderLocationsSidebar(teleports, pilotOnline);
        }

        RefreshMapDebugTeleportText();
        // Refresh once more after layout has settled.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => RefreshMapDebugTeleportText());
    }

    /// <summary>
    /// Skips the redraw when the signature is unchanged and the list already has rows. Otherwise it
    /// rebuilds the list, showing a message when the provider is not configured or no locations are
    /// available.
    /// </summary>
    private void RenderLocationsSidebar(
        IReadOnlyList<TeleportLocationDto> teleportLocations,
        bool online)
    {
        var signature = TeleportSidebarSignature(teleportLocations, online);
        if (signature == _teleportSidebarSignature && LocationsList.Children.Count > 0)
        {
            return;
        }

        _teleportSidebarSignature = signature;
        LocationsList.Children.Clear();
        _teleportSidebar = LocationsList;
        LocationsCountText.Text = teleportLocations.Count.ToString(CultureInfo.InvariantCulture);

        // When the provider is not configured, the message wins over any rows, but the count text
        // above has already been set.
        if (_teleportLocations is { ProviderConfigured: false })
        {
            LocationsList.Children.Add(Muted(Loc.T("Ov_Map_NoDestinations")));
            return;
        }

        if (teleportLocations.Count == 0)
        {
            // A null location result means the data has not arrived yet, so a loading message is
            // shown. A loaded but empty result shows the no-destinations message.
            LocationsList.Children.Add(Muted(Loc.T(_teleportLocations is null ? "Ov_Common_LoadingShort" : "Ov_Map_NoDestinations")));
            return;
        }

        foreach (var item in teleportLocations.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            var itemId = item.Id;
            // A blank name is shown as "Teleport". Sorting uses the raw names case-insensitively,
            // so "alpha" and "Alpha" sort together.
            var itemName = string.IsNullOrWhiteSpace(item.Name) ? "Teleport" : item.Name;
            // A row can run only when the player is online, the location has an id and no teleport
            // is pending for that same id.
            var canRun = online && !string.IsNullOrWhiteSpace(itemId) && _teleportPendingId != itemId;
            LocationsList.Children.Add(LocationsRow(itemId, itemName, canRun));
        }
    }
}
