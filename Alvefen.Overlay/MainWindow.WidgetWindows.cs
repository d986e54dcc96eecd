/*
 * Keeps the HUD's small widget windows and the minimap in step with saved settings and live data,
 * and turns a MainWindow into the standalone skin editor. Open widgets live in the _widgets
 * dictionary, keyed by their GenericWidgetDefinitions key. A window's Closed handler removes its
 * own entry, so the dictionary only ever holds open windows, and _miniMap is likewise set to null
 * when that window closes. Settings decide which windows should exist; IsGateActive decides
 * whether they may be shown. UpdateWidgets then re-applies opacity and rebuilds each open widget's
 * content from _dashboard JSON and the current player.
 */
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Alvefen.Contracts;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>Restore persisted mini windows after the HUD has loaded (main window or skin editor).</summary>
    public void ApplyPersistedPanelVisibility()
    {
        // A key with no saved layout counts as hidden, so widgets start closed until a layout
        // marks them visible.
        foreach (var def in GenericWidgetDefinitions)
        {
            var visible = App.Settings.WidgetLayouts.TryGetValue(def.Key, out var layout) && layout.Visible;
            ApplyWidgetWindowVisible(def.Key, visible);
        }

        ApplyMiniMapWindowVisible(App.Settings.MiniMapVisible);
        SyncStatusHud();
    }

    /// <summary>
    /// Opening does nothing if the window is already open, so repeated calls are harmless. Closing
    /// only acts on a window that is open.
    /// </summary>
    void ApplyWidgetWindowVisible(string key, bool visible)
    {
        if (visible)
        {
            if (_widgets.ContainsKey(key))
                return;
            if (key == "groups" && !IsGroupsFeatureUsable())
                return;
            var def = GenericWidgetDefinitions.FirstOrDefault(d => d.Key == key);
            // An unknown key makes FirstOrDefault return the default entry, whose Key is null, so
            // nothing is created.
            if (def.Key is null)
                return;
            // The definition's position in the array is passed to DefaultStackOffset to choose the
            // window's default placement.
            var defIndex = Array.FindIndex(GenericWidgetDefinitions, d => d.Key == key);
            // The last argument is true only for the prime and groups widgets, the same two whose
            // height is fitted to content in RefreshWidgetContent.
            var win = new MiniWidgetWindow(key, Loc.T(def.Title), def.W, def.H, DefaultStackOffset(defIndex), key is "prime" or "groups");
            // A fresh groups window clears _groupsWidgetSignature, so a signature from an earlier
            // groups window does not carry over.
            if (key == "groups")
                _groupsWidgetSignature = null;
            // This handler is what removes the entry, both when the user closes the window and
            // when the else branch below calls Close.
            win.Closed += (_, _) => _widgets.Remove(key);
            _widgets[key] = win;
            // While the gate is inactive the window is still created and registered, but it is not
            // shown.
            if (IsGateActive)
                win.Show();
            ApplyWidgetInteraction(win);
            RefreshWidgetContent(key);
        }
        else if (_widgets.TryGetValue(key, out var win))
        {
            win.Close();
        }
    }

    /// <summary>
    /// Unlike ApplyWidgetWindowVisible, this sync also keeps the voice widget closed when its
    /// feature is unusable. SetWidgetVisible is called only where the wanted state and the open
    /// state differ.
    /// </summary>
    void SyncGenericWidgetsFromSettings()
    {
        foreach (var (key, _, _, _) in GenericWidgetDefinitions)
        {
            var wantsOpen = App.Settings.WidgetLayouts.TryGetValue(key, out var layout)
                            && layout.Visible
                            && !(key == "groups" && !IsGroupsFeatureUsable())
                            && !(key == "voice" && !IsVoiceFeatureUsable());
            var isOpen = _widgets.ContainsKey(key);
            if (wantsOpen != isOpen)
                SetWidgetVisible(key, wantsOpen);
        }
    }


    void UpdateWidgets()
    {
        // The global opacity is clamped to 0.55–1.0 and then multiplied by each widget's own
        // opacity, clamped to 0.2–1.0. For example, a PanelOpacity of 0.4 becomes 0.55; with a
        // layout opacity of 0.3 the product is 0.165, which is raised to 0.2.
        var opacity = Math.Clamp(App.Settings.PanelOpacity, 0.55, 1.0);
        _miniMap?.ApplyOpacity(opacity);
        foreach (var (key, _, _, _) in GenericWidgetDefinitions)
        {
            if (!_widgets.TryGetValue(key, out var window))
                continue;
            // GetOrCreateWidgetLayout may add a layout entry for an open widget that has none yet.
            var layout = GetOrCreateWidgetLayout(key);
            window.ApplyOpacity(Math.Clamp(layout.Opacity * opacity, 0.2, 1.0));
            RefreshWidgetContent(key);
        }

        UpdateStatusHud();
    }

    void RefreshWidgetContent(string key)
    {
        if (!_widgets.TryGetValue(key, out var window))
            return;
        // A key with no case here leaves the window's content untouched.
        switch (key)
        {
            case "mutations":
                RenderMutationsWidget(window, window.ContentHost);
                break;
            case "prime":
                RenderPrimeWidget(window.ContentHost);
                window.FitHeightToContent();
                break;
            case "navigation":
                RenderNavigationWidget(window.ContentHost);
                break;
            case "voice":
                RenderVoiceWidget(window.ContentHost);
                break;
            case "groups":
                RenderGroupsWidget(window);
                window.FitHeightToContent();
                break;
        }
    }

    void RenderMutationsWidget(MiniWidgetWindow window, StackPanel host)
    {
        host.Children.Clear();
        // The presentation builds the body through three factories: section labels, one bulleted
        // line per mutation, and an empty-state message.
        var presentation = LiveMutationPresentation.From(_currentPlayer.Current);
        // Titolo con count (es. "MUTAZIONI (3)"). Fallback al titolo base
        // se il count non e' disponibile.
        window.SetTitle(presentation.Count is int n
            ? Loc.F("Ov_Widget_MutationsCount", n)
            : Loc.T("Widget_Mutations"));
        presentation.Render(
            host,
            label => new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = WidgetVisuals.Brush("#8096A3"),
                Margin = new Thickness(0, 6, 0, 2)
            },
            name => new TextBlock
            {
                Text = "• " + name,
                Foreground = WidgetVisuals.Brush("#E9FBFF"),
                FontSize = PlayerMapLabelSize,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name,
                Margin = new Thickness(0, 1, 0, 1)
            },
            message => WidgetVisuals.EmptyState(message));
    }

    void RenderPrimeWidget(StackPanel host)
    {
        host.Children.Clear();
        // The candidate paths are only used to test whether any prime data is present. The widget
        // content itself comes from ResolvePrimeGoals.
        var primeNode = JsonFx.FirstNode(_dashboard,
            "prime",
            "primeProgress",
            "tasks.prime",
            "player.prime",
            "player.primeProgress",
            "player.tasks.prime",
            "account.prime",
            "account.primeProgress",
            "progress.prime",
            "quests.prime",
            "missions.prime");
        var hasPrimeData = primeNode is not null || _currentPlayer.Current.Prime is not null;
        if (!hasPrimeData)
        {
            host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Ov_Widget_NoPrimeProgress")));
            return;
        }

        FillPrimeWidget(host, ResolvePrimeGoals());
    }

    /// <summary>
    /// Prime progress: header text, progress bar and one line per goal.
    /// </summary>
    internal static void FillPrimeWidget(StackPanel host, PrimeGoals goals)
    {
        // Completed falls back to DoneFlags. Total falls back to the row count, but never less
        // than 10: with 3 rows and no Total it is 10, and with 12 rows it is 12.
        var progress = PrimeProgress.Format(goals.Completed ?? goals.DoneFlags,
            goals.Total ?? Math.Max(10, goals.Rows.Count));
        host.Children.Add(new TextBlock
        {
            Text = progress.Text,
            Foreground = WidgetVisuals.Brush("#E9FBFF"),
            FontSize = 15,
            FontWeight = FontWeights.Black,
            ToolTip = goals.CountMismatch ? Loc.F("Prime_CountMismatch", goals.DoneFlags) : null
        });
        // The bar gets null instead of a percentage when the total is not positive. Otherwise the
        // value is clamped to 0–100.
        host.Children.Add(WidgetVisuals.BareBar(
            progress.Total > 0 ? Math.Clamp(progress.Completed / progress.Total * 100, 0, 100) : null,
            "#63FFA0"));
        foreach (var row in goals.Rows)
        {
            var line = PrimeGoalLine(row, "", PlayerMapLabelSize, true, 2);
            line.Margin = new Thickness(0, 4, 0, 0);
            host.Children.Add(line);
        }
        // When goals have no state of their own, a hint is appended below the goal lines.
        if (!goals.HasPerGoalState)
            host.Children.Add(PrimeNoStateHint(10.5));
    }

    void RenderNavigationWidget(StackPanel host)
    {
        host.Children.Clear();
        var dino = CurrentDino();
        if (dino is null)
        {
            host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Ov_Widget_NoLiveDino")));
            return;
        }

        // This is the first non-empty string among the candidate paths, or "" when none match.
        var mapName = JsonFx.FirstString(_dashboard, "",
            "Gateway",
            "mapName",
            "server.mapName",
            "current.locationName",
            "current.mapName",
            "map");
        // Presence is checked through the nodes because FirstNumber below falls back to 0, which
        // could not be told apart from a real coordinate of zero. All three axes must be present.
        var hasPosition = JsonFx.FirstNode(dino, "x", "location.x", "position.x", "coords.x") is not null
                          && JsonFx.FirstNode(dino, "y", "location.y", "position.y", "coords.y") is not null
                          && JsonFx.FirstNode(dino, "z", "location.z", "position.z", "coords.z") is not null;
        // The map name header is added before the position check, so it still appears when the
        // position is missing.
        if (!string.IsNullOrWhiteSpace(mapName))
            host.Children.Add(new TextBlock
            {
                Text = "➤  " + mapName,
                Foreground = WidgetVisuals.Brush("#E9FBFF"),
                FontSize = 13,
                FontWeight = FontWeights.Black,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        if (!hasPosition)
        {
            host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Ov_Widget_NoPosition")));
            return;
        }

        var x = JsonFx.FirstNumber(dino, 0, "x", "location.x", "position.x", "coords.x");
        var y = JsonFx.FirstNumber(dino, 0, "y", "location.y", "position.y", "coords.y");
        var z = JsonFx.FirstNumber(dino, 0, "z", "location.z", "position.z", "coords.z");
        // Coordinates are shown without decimals; for example, 1234.6 is shown as 1235.
        host.Children.Add(new TextBlock
        {
            Text = $"{x:0} / {y:0} / {z:0}",
            Foreground = WidgetVisuals.Brush("#72F7FF"),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 0)
        });
    }

    /// <summary>
    /// Leaving edit mode forces WidgetsLocked to true and saves settings once. Entering edit mode
    /// leaves the lock flag as it is. The minimap, the widgets and the status HUD are then
    /// re-synced.
    /// </summary>
    public void SetWidgetsLayoutEditMode(bool enabled)
    {
        _widgetsLayoutEditMode = enabled;
        if (!enabled && !App.Settings.WidgetsLocked)
        {
            App.Settings.WidgetsLocked = true;
            App.SaveSettings();
        }

        SyncMiniMapInteraction();
        SyncWidgetInteraction();
        SyncStatusHud();
    }

    public bool IsWidgetsLayoutEditModeActive => _widgetsLayoutEditMode;

    public bool IsMiniMapOpen => _miniMap?.IsVisible ?? false;

    public bool IsGenericWidgetOpen(string key) => _widgets.ContainsKey(key);

    /// <summary>Applica la dimensione persistita alla finestra viva (se esiste già).</summary>
    public void ApplyMiniMapSize(double size) => _miniMap?.ApplySizeSetting(size);

    public void ApplyMiniMapRotation(bool rotateWithHeading) => _miniMap?.SetRotateWithHeading(rotateWithHeading);

    /// <summary>
    /// The scale is the saved width divided by the default width, rounded to the nearest 0.05. With
    /// def.W = 200, a width of 263 gives 1.315, which is 26.3 steps and rounds to 26, so 1.30. An
    /// unknown key or a non-positive default width returns 1.0, which avoids dividing by zero.
    /// </summary>
    public double CurrentWidgetScale(string key)
    {
        var def = GenericWidgetDefinitions.FirstOrDefault(d => d.Key == key);
        if (def.Key is null || def.W <= 0)
            return 1.0;

        var width = App.Settings.WidgetLayouts.TryGetValue(key, out var layout) && layout.Width > 0
            ? layout.Width
            : def.W;
        return Math.Round(width / def.W / 0.05) * 0.05;
    }

    internal static IReadOnlyList<string> GenericWidgetKeys =>
        GenericWidgetDefinitions.Select(d => d.Key).ToArray();

    public bool? OverlayConnected => _overlayConnected;

    public bool? WebsiteSessionStored => _overlayAuthDiagnostics?.WebsiteSessionStored;

    public bool IsOverlayConnectInFlight => _overlayConnectInFlight;

    public Task ReconnectAldaDexAsync() => ConnectAldaDexOverlayAsync();

    public Task SignInPlayerAsync() => ConnectAldaDexOverlayAsync();

    /// <summary>
    /// An open window handles the scale itself through ApplyScale. For a closed widget, the scale
    /// is clamped to 0.7–1.6 and stored as the layout size. For example, a scale of 2 with def.W =
    /// 200 stores a width of 320, which CurrentWidgetScale later reads back as 1.6.
    /// </summary>
    public void ApplyGenericWidgetScale(string key, double scale)
    {
        if (_widgets.TryGetValue(key, out var window))
        {
            window.ApplyScale(scale);
            return;
        }

        var def = GenericWidgetDefinitions.FirstOrDefault(d => d.Key == key);
        if (def.Key is null)
            return;

        var clamped = Math.Clamp(scale, 0.7, 1.6);
        var layout = GetOrCreateWidgetLayout(key);
        layout.Width = def.W * clamped;
        layout.Height = def.H * clamped;
        App.SaveSettings();
    }

    /// <summary>
    /// Unlike SetWidgetsLayoutEditMode, this locks interaction directly instead of re-syncing it.
    /// </summary>
    public void LockAllWidgets()
    {
        _widgetsLayoutEditMode = false;
        if (!App.Settings.WidgetsLocked)
        {
            App.Settings.WidgetsLocked = true;
            App.SaveSettings();
        }

        LockAllWidgetInteraction();
        SyncStatusHud();
    }

    public void ResetAllWidgetPositions()
    {
        _miniMap?.ResetPosition();
        // Only widgets that are currently open are reset; closed ones keep their saved positions.
        foreach (var window in _widgets.Values)
            window.ResetPosition();
        ResetStatusHudPositions();
    }

    public void ResetWidgetPosition(string key)
    {
        // "minimap" is not in GenericWidgetDefinitions, so it is handled here before the lookup in
        // _widgets.
        if (key == "minimap")
        {
            _miniMap?.ResetPosition();
            return;
        }

        if (_widgets.TryGetValue(key, out var window))
            window.ResetPosition();
    }

    /// <summary>
    /// Apertura standalone dello Skin Editor: una finestra HUD dedicata, solo scheda Skin.
    /// Se c'è già la richiude.
    /// </summary>
    void OpenSkinEditorWindow()
    {
        // Calling this again while the editor is open closes it, which makes the call a toggle.
        if (_skinEditorWindow is not null)
        {
            _skinEditorWindow.Close();
            return;
        }

        if (!IsSkinFeatureUsable())
        {
            ToastWindow.ShowMessage(this, Loc.T("Skin_FeatureUnavailable"), false);
            return;
        }

        OverlayRuntimeLog.PlayerAuth(
            $"skin-editor open website={App.PlayerWebsite.State} canSetSkin={App.PlayerWebsite.CanSetSkin?.ToString() ?? "unknown"}");
        // Refresh immediato dell'entitlement all'apertura.
        App.PlayerWebsite.RefreshEntitlementAsync(force: true);
        // The editor is a second MainWindow in standalone mode with this window as its parent. The
        // entitlement refresh just before this is not awaited, so the editor opens without waiting
        // for it. Clearing the field on Closed lets the next call open a new editor.
        _skinEditorWindow = new MainWindow(standaloneSkinEditor: true, skinParent: this);
        _skinEditorWindow.Closed += (_, _) => _skinEditorWindow = null;
        _skinEditorWindow.Show();
        _skinEditorWindow.Activate();
    }

    /// <summary>
    /// Trasforma questa finestra nello Skin Editor standalone (HUD visibile, nessun gioco richiesto):
    /// si azzerano le colonne laterali, si nascondono i pulsanti superflui e si mostra solo la scheda "skin".
    /// </summary>
    void ConfigureStandaloneSkinEditor()
    {
        Title = Loc.T("Skin_WindowTitle");
        MinWidth = SkinWindowWidth(sideOpen: false);
        MinHeight = 560;
        Width = SkinWindowWidth(sideOpen: false);
        // The height is capped at 780 and at 40 below the screen work area.
        Height = Math.Min(780, SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.NoResize;
        // A background with an alpha of 1 is almost invisible, but unlike a null background it
        // keeps the grid hit-testable.
        RootGrid.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        RootGrid.IsHitTestVisible = true;
        Focusable = true;

        // The side panels are collapsed and their columns set to zero width, so the star-sized
        // center column fills the whole window.
        LeftPanel.Visibility = Visibility.Collapsed;
        LeftToggle.Visibility = Visibility.Collapsed;
        RightToggle.Visibility = Visibility.Collapsed;
        RightPanel.Visibility = Visibility.Collapsed;
        LeftCol.Width = new GridLength(0);
        LeftToggleCol.Width = new GridLength(0);
        RightToggleCol.Width = new GridLength(0);
        RightCol.Width = new GridLength(0);
        CenterCol.Width = new GridLength(1, GridUnitType.Star);
        CenterPanel.Background = Brushes.Transparent;
        CenterPanel.BorderThickness = new Thickness(0);
        FontFamily = new FontFamily("Segoe UI");

        // CenterPanel contiene una Grid a piu' righe: nell'editor standalone le prime due righe spariscono.
        if (CenterPanel.Child is Grid innerGrid && innerGrid.RowDefinitions.Count > 1)
        {
            // The first two rows are given zero height. Children placed in row 1 are also
            // collapsed, so they cannot overflow into view.
            innerGrid.RowDefinitions[0].Height = new GridLength(0);
            innerGrid.RowDefinitions[1].Height = new GridLength(0);
            foreach (UIElement child in innerGrid.Children.OfType<FrameworkElement>().Where(c => Grid.GetRow(c) == 1))
                child.Visibility = Visibility.Collapsed;
        }

        // Nasconde i pulsanti che non servono nell'editor.
        WordmarkText.Text = "";
        // ToList takes a snapshot of the buttons before any change. VoiceButton is matched by
        // reference, and the other buttons by their AutomationId.
        foreach (var b in VisualDescendants<Button>(CenterPanel).ToList())
        {
            var name = AutomationProperties.GetAutomationId(b);
            if (b == VoiceButton || name == "UpdaterButton"
                || name == "SettingsButton" || name == "MinimizeButton" || name == "CloseButton")
                b.Visibility = Visibility.Collapsed;
        }

        // Width is set again after restoring the saved bounds, so the editor's width always comes
        // from SkinWindowWidth.
        RestoreStandaloneSkinBounds();
        Width = SkinWindowWidth(sideOpen: false);
        // Se lo stato del sito cambia mentre l'editor e' aperto, la scheda mostra lo stato aggiornato.
        Action websiteChanged = () => OnStandaloneSkinWebsiteStateChanged();
        // The handler is removed on Closed, so the shared PlayerWebsite does not keep a closed
        // editor alive or call into it.
        App.PlayerWebsite.StateChanged += websiteChanged;
        Closed += (_, _) => App.PlayerWebsite.StateChanged -= websiteChanged;
        // Revalida periodicamente l'entitlement finche' l'editor e' aperto.
        var entitlementTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The DispatcherTimer ticks every 15 seconds on the UI thread and refreshes without
        // forcing. The returned task is discarded, and the timer stops when the window closes.
        entitlementTimer.Tick += (_, _) => _ = App.PlayerWebsite.RefreshEntitlementAsync(false);
        entitlementTimer.Start();
        Closed += (_, _) => entitlementTimer.Stop();

        // The tab is set before RenderCurrentTab so that the first render draws the skin tab.
        _tab = "skin";
        RenderCurrentTab();
        Loaded += async (_, _) =>
        {
            OnStandaloneSkinWebsiteStateChanged();
            // The state is applied once as soon as the window loads, and again after yielding at
            // Loaded priority, once pending layout work has run.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);
            OnStandaloneSkinWebsiteStateChanged();
        };
    }


    public void ToggleMiniMap()
    {
        if (!IsGateActive)
        {
            ToastWindow.ShowMessage(this, Loc.T("PreJoin_MiniMapBlocked"), false);
            return;
        }

        // The saved flag is read back from the minimap's actual state, not from the requested one.
        // If opening is refused, MiniMapVisible stays false.
        ApplyMiniMapWindowVisible(!IsMiniMapOpen);
        App.Settings.MiniMapVisible = IsMiniMapOpen;
        App.SaveSettings();
    }

    void ApplyMiniMapWindowVisible(bool visible)
    {
        if (!visible)
        {
            // The minimap is hidden rather than closed, so the same window instance is reused the
            // next time it is shown.
            if (_miniMap is { } open && open.IsVisible)
                _miniMap.Hide();
            return;
        }

        // Opening needs an active gate and a minimap that is not already visible.
        if (!IsGateActive || IsMiniMapOpen)
            return;

        if (_miniMap is null)
        {
            _miniMap = new MiniMapWindow();
            _miniMap.Closed += (_, _) => _miniMap = null;
        }

        // Content is pushed before Show with evenIfHidden, so the window has data when it first
        // appears. A second update runs after the edit mode has been applied.
        UpdateMiniMap(evenIfHidden: true);
        _miniMap.Show();
        SyncMiniMapInteraction();
        UpdateMiniMap();
    }

    void SyncMiniMapInteraction()
    {
        var interactive = WidgetsShouldBeInteractive();
        _miniMap?.SetEditMode(interactive);
    }

    void UpdateMiniMap(bool evenIfHidden = false)
    {
        // Updates to a hidden minimap are skipped unless the caller forces them.
        if (_miniMap is null || (!evenIfHidden && !_miniMap.IsVisible))
            return;
        // A basemap load starts only when none is loaded, none is in flight and more than 60
        // seconds have passed since the last failure. The call is not awaited.
        if (_gatewayBasemapImage is null
            && !_gatewayBasemapLoadInFlight
            && DateTime.UtcNow - _gatewayBasemapFailedAt > TimeSpan.FromSeconds(60))
            EnsureGatewayBasemapAsync();

        var online = IsPlayerOnline();
        var (selfWorldMaybe, selfHeadingMaybe, selfWorldSource) = MiniMapSelfSample();

        // Layers stay empty unless the self position is usable for the map, which is the tuple's
        // third item.
        MiniMapLayers layers = MiniMapLayers.Empty;
        if (SelfWorldPositionForMap() is (_, _, true))
        {
            // Trail segments with fewer than two points are dropped, since they cannot form a
            // line. Each point is projected into map percent coordinates.
            IReadOnlyList<IReadOnlyList<(double, double)>> trail = _trail.Segments
                .Where(seg => seg.Count >= 2)
                .Select(seg => seg
                    .Select(p => ProjectGatewayMapToPercent(p.X, p.Y))
                    .ToList())
                .ToList();
            // The POI layer is shown only when `_showAldaDexPois` is on and an overlay map is loaded.
            IReadOnlyList<MiniMapPoi> pois = !_showAldaDexPois || _overlayMap is null
                ? Array.Empty<MiniMapPoi>()
                : OverlayPoiProjector.Project(_overlayMap)
                    .Where(p => p.WorldPoints.Count > 0)
                    .Select(p =>
                    {
                        // The Where above ensures every POI has at least one point, so pts[0] can
                        // serve as its anchor. Point POIs pass a null outline; polygons are closed
                        // and other shapes stay open.
                        var pts = p.WorldPoints
                            .Select(wp => ProjectGatewayMapToPercent(wp.x, wp.y))
                            .ToList();
                        return new MiniMapPoi(
                            pts[0].PercentX,
                            pts[0].PercentZ,
                            p.Color,
                            p.Name,
                            p.Kind == ProjectedPoiKind.Point ? null : pts,
                            Closed: p.Kind == ProjectedPoiKind.Polygon);
                    })
                    .ToList();
            layers = new MiniMapLayers(_freshwaterImage, _showTrail, trail, pois);
        }

        // The basemap, self sample and layers are passed in one call, even when the layers are
        // empty.
        _miniMap.UpdateState(online, selfWorldMaybe, selfHeadingMaybe, GatewayBasemapImage(), layers, selfWorldSource);
    }
}
