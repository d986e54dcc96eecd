/*
 * Builds the skin editor's code export panel and the shop's skin preview, drives the floating
 * status HUD, and runs the support panel's polling. SyncStatusHud creates the overlay once and
 * gives it layout from App.Settings.StatusHudItems, values from CurrentStatusHudValues and the
 * edit mode. CurrentStatusHudValues collects a live reading, the game agent's vitals and buffered
 * player data, and HudVitalsPriority.Compose chooses among them. Dragging or resetting an item
 * writes its offset to settings, saves, and raises StatusHudLayoutChanged so the expanded HUD can
 * repaint. A five-second timer triggers support loads, each gated by its own interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Alvefen.Contracts;
using Keys = System.Windows.Forms.Keys;
using Comparer = System.Collections.Comparer;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Expanded;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.SkinCodes;
using Alvefen.Overlay.Services.Live;
using Alvefen.Overlay.StatusHud;
using Alvefen.Overlay.UpdateCore;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>The skin-editor "Export code" panel: the AldaDex code for the current editor state.</summary>
    private void BuildExportPanel(StackPanel content, SkinEditorModel model)
    {
        // The hint is added first so it still shows when validation fails and the method returns
        // early.
        content.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_ExportHint"),
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 8)
        });
        // ValidationError returns a localization key or null; on a key only the warning is shown,
        // so the `!` unwraps in the export call below are reached only after validation has
        // passed.
        var error = SkinCodeExporter.ValidationError(
            model.Species, model.Female, model.Colors(), model.Variation, model.Pattern, model.Theme);
        if (error != null)
        {
            content.Children.Add(new TextBlock
            {
                Text = Loc.T(error), Foreground = (Brush)FindResource("NxWarning"), TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // The code string is built once here and captured by the copy button, so later edits to
        // the model show up only when the panel is rebuilt.
        var code = SkinCodeExporter.ToAldaDexJson(
            model.Species, model.Female!.Value, model.Colors(), model.Variation!.Value, model.Pattern!.Value, model.Theme!.Value);
        var textBox = new TextBox
        {
            Text = code, IsReadOnly = true, Height = 220, TextWrapping = TextWrapping.Wrap,
            FontFamily = new("Consolas"), FontSize = 10.5, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetAutomationId(textBox, "SkinExportCode");
        content.Children.Add(textBox);
        var copy = SkinButton(Loc.T("Skin_CopyCode"), "SkinExportCopy", () =>
        {
            try
            {
                // Clipboard.SetText can throw when the clipboard is held elsewhere; the catch
                // turns that into an error toast carrying the exception message instead of letting
                // it escape the click handler.
                System.Windows.Clipboard.SetText(code);
                UpdateShopStatus("Skin_CopyCopied");
            }
            catch (Exception ex)
            {
                ToastWindow.ShowMessage(this, Loc.T("Skin_CopyFailed") + " " + ex.Message, error: true);
            }
        }, true);
        copy.Margin = new(0, 8, 0, 0);
        content.Children.Add(copy);
        content.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_ExportFormatNote"),
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 6, 0, 0)
        });
    }

    /// <summary>
    /// One viewer is created lazily and reused by every preview; interactivity and the fps cap are
    /// set only at creation, so a later change to Dino3DFps does not reach an existing viewer
    /// through this method.
    /// </summary>
    private Dino3DViewerControl GetSkinPreviewViewer()
    {
        if (_skinPreviewViewer != null) return _skinPreviewViewer;
        _skinPreviewViewer = new Dino3DViewerControl();
        _skinPreviewViewer.SetInteractive(true);
        _skinPreviewViewer.SetMaxFps(App.Settings.Dino3DFps);
        return _skinPreviewViewer;
    }

    /// <summary>The raised 3D preview for a shop skin: the real skin re-keyed onto the dino's native slots.</summary>
    private FrameworkElement SkinPreviewBlock(ShopSkinDto skin)
    {
        var root = new StackPanel();
        // PaletteFor yields the palette and a miss reason; with no palette only the flat picture
        // is shown, and a species mismatch gets its own note instead of the generic hint.
        var (palette, miss) = SkinPreviewRules.PaletteFor(skin, _skinPalettes);
        if (palette == null)
        {
            root.Children.Add(Xui.DinoPreview(SkinPicture(skin), skin.Species, 220));
            root.Children.Add(PreviewNote(Loc.T(miss == SkinPreviewRules.Miss.SpeciesMismatch
                ? "Shop_PreviewSpeciesMismatch" : "Shop_SkinPreviewHint")));
            return root;
        }

        // Species is trimmed and null becomes "" so the registry and default-count lookups get a
        // usable key.
        string species = skin.Species?.Trim() ?? "";
        var entry = DinoAssetRegistry.Find(species);
        var colors = SkinPalette.FromRegionDictionary(palette.Colors);
        // GamePatterns combines the palette's PatternMax with a per-species default (0 when the
        // species is unlisted); PreviewPatterns then caps that by what the 3D asset holds (0
        // without an asset), so game can exceed preview.
        int game = SkinPreviewRules.GamePatterns(
            palette.PatternMax, SkinDefaults.PatternCount.TryGetValue(species, out int fb) ? fb : 0);
        int preview = SkinPreviewRules.PreviewPatterns(
            game, entry == null ? 0 : DinoAssetRegistry.PatternCount(entry));

        // A palette exists but some other miss was reported, so only the colors are shown:
        // picture, swatches and a colors-only note.
        if (miss != SkinPreviewRules.Miss.None)
        {
            root.Children.Add(Xui.DinoPreview(SkinPicture(skin), skin.Species, 200));
            root.Children.Add(PaletteSwatches(palette.Colors));
            root.Children.Add(PreviewNote(Loc.T("Shop_PreviewColorsOnly")));
            return root;
        }

        // 3D needs the 3D mode, a registered asset, and either an active gate or an existing
        // viewer, so a shop preview outside the gate does not create the viewer.
        if (!DinoAs3D || entry == null || (!IsGateActive && _skinPreviewViewer == null))
        {
            root.Children.Add(Xui.DinoPreview(SkinPicture(skin), skin.Species, 200));
            root.Children.Add(PaletteSwatches(palette.Colors));
            root.Children.Add(PreviewNote(Loc.T("Shop_PreviewColorsOnly")));
            return root;
        }

        // The pattern last picked for this skin id is restored, defaulting to 0, and ClampPattern
        // keeps it within the preview count.
        int pattern = SkinPreviewRules.ClampPattern(
            _skinPreviewPattern.TryGetValue(skin.ShopSkinId, out var kept) ? kept : 0, preview);
        // The host border is created once and reused; a WPF element can have only one parent, so
        // it is removed from its previous panel before being added to this root.
        var host = _skinPreviewHost ??= new Border
        {
            Height = 260, CornerRadius = new(WidgetStackGap), ClipToBounds = true
        };
        host.Background = NxBrush("NxExpandedPreviewGlow");
        if (host.Parent is Panel prev) prev.Children.Remove(host);
        var viewer = GetSkinPreviewViewer();
        Dino3DViewerHost.Attach(viewer, host);
        // The returned task is discarded, so the block is returned and laid out while the model is
        // still loading.
        _ = Dino3DViewerHost.ApplyAsync(viewer,
            new Dino3DViewState(species, null, colors, Dino3DViewSource.ShopPreview, false, pattern),
            Loc.T("Shop_SkinPreviewHint"));
        SyncDino3DViewerActivity();
        root.Children.Add(host);

        // Pattern indexes are 0-based and the label is 1-based: index 0 shows as pattern 1.
        var label = new TextBlock
        {
            Text = Loc.F("Shop_PreviewPatternLabel", pattern + 1),
            FontFamily = NxFont, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = NxBrush("NxTextSecondary"), Margin = new(0, 8, 0, 4)
        };
        root.Children.Add(label);
        // A picker appears only when more than one pattern can be previewed.
        if (preview > 1)
        {
            var picker = new WrapPanel();
            for (int index = 0; index < preview; index++)
            {
                // A `for` loop variable is shared by every iteration's closure, so this copy is
                // needed; without it every button would select the final value of index.
                int current = index;
                var option = new Button
                {
                    Content = (current + 1).ToString(Loc.Culture),
                    Style = Nx("NxExpandedTabStyle"),
                    Padding = new(10, 4, 10, 6),
                    Tag = current == pattern ? "Active" : null
                };
                AutomationProperties.SetAutomationId(option, $"SkinPreviewPattern_{current + 1}");
                option.Click += (_, _) =>
                {
                    // The choice is stored per skin id so a rebuilt block restores it; SetLook
                    // recolors the shared viewer in place instead of reapplying the whole state,
                    // then the label and the single "Active" tag follow the clicked button.
                    _skinPreviewPattern[skin.ShopSkinId] = current;
                    viewer.SetLook(colors, current);
                    label.Text = Loc.F("Shop_PreviewPatternLabel", current + 1);
                    foreach (var child in picker.Children.OfType<Button>())
                        child.Tag = ReferenceEquals(child, option) ? "Active" : null;
                };
                picker.Children.Add(option);
            }
            root.Children.Add(picker);
        }
        // For example game 8 and preview 3 produce a note built from 4 and 8, covering the
        // patterns that exist in game but not in the preview.
        if (game > preview)
            root.Children.Add(PreviewNote(Loc.F("Shop_PreviewMorePatterns", preview + 1, game)));
        return root;
    }

    private TextBlock PreviewNote(string text)
    {
        return new TextBlock
        {
            Text = text, FontFamily = NxFont, FontSize = PlayerMapLabelSize,
            Foreground = NxBrush("NxTextMuted"), TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 6, 0, 0)
        };
    }

    /// <summary>
    /// Swatches follow SkinEditorModel.Regions order rather than dictionary order; regions absent
    /// from the palette are skipped, and a hex string BrushConverter cannot parse throws and is
    /// swallowed, dropping only that swatch.
    /// </summary>
    private WrapPanel PaletteSwatches(IReadOnlyDictionary<string, string> colors)
    {
        var row = new WrapPanel { Margin = new(0, 8, 0, 0) };
        foreach (var (region, _) in SkinEditorModel.Regions)
        {
            if (!colors.TryGetValue(region, out var hex)) continue;
            try
            {
                row.Children.Add(new Border
                {
                    Width = 18, Height = 18, CornerRadius = new(4), Margin = new(0, 0, 5, 5),
                    BorderBrush = NxBrush("NxBorderStrong"), BorderThickness = new(1),
                    Background = (Brush)new BrushConverter().ConvertFromString(hex)!,
                    ToolTip = region + ": " + hex
                });
            }
            catch { }
        }
        return row;
    }

    /// <summary>
    /// The status HUD window is wanted only during the in-game gate (so it rides the game lifecycle exactly like
    /// the dino widget) or while the expanded HUD's Widgets tab is editing — never in the tray, never at menus.
    /// </summary>
    private bool StatusHudWanted =>
        !_standaloneSkinEditor
        && App.Settings.StatusHudEnabled
        && (IsGateActive || _widgetsLayoutEditMode);

    /// <summary>
    /// Visible only, not merely created: a hidden overlay counts as not shown.
    /// </summary>
    internal bool StatusHudShown => _statusHud is { IsVisible: true };

    /// <summary>
    /// Each call reapplies layout, values and edit mode from current settings, so it serves as the
    /// single refresh after any HUD setting changes; when the HUD is no longer wanted, edit mode is
    /// switched off before hiding.
    /// </summary>
    private void SyncStatusHud()
    {
        if (StatusHudWanted)
        {
            if (_statusHud == null)
            {
                // The label callback maps an item name to its localization key under the
                // "Settings_StatusHud_Item_" prefix.
                _statusHud = new StatusHudOverlay(item => Loc.T("Settings_StatusHud_Item_" + item));
                _statusHud.ItemMoved += SaveStatusHudItemOffset;
                HookStatusHudDisplayChanges();
            }
            _statusHud.ApplyLayout(App.Settings.StatusHudSize, App.Settings.StatusHudShowValues,
                App.Settings.StatusHudItems);
            _statusHud.Update(CurrentStatusHudValues());
            _statusHud.SetEditMode(_widgetsLayoutEditMode);
            if (!_statusHud.IsVisible) _statusHud.Show();
        }
        else if (_statusHud is { IsVisible: true })
        {
            _statusHud.SetEditMode(false);
            _statusHud.Hide();
        }

        // Bottom alert cards lift above the status bar while it is showing, so they never collide.
        UpdateToastLift();
        ApplyOverlayMeCadence();
    }

    /// <summary>
    /// Refreshes values only, and only while the overlay is visible; layout and edit mode are left
    /// to SyncStatusHud.
    /// </summary>
    private void UpdateStatusHud()
    {
        if (_statusHud is { IsVisible: true })
            _statusHud.Update(CurrentStatusHudValues());
    }

    internal StatusHudValues CurrentStatusHudValues()
    {
        var player = _currentPlayer.Current;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A live tuple gives percentages; when there is no tuple but the live model is fresh and
        // reports no dino, the result is None (known absent), which differs from null (no
        // information).
        HudVitalsPercent? read = LiveHudVitals() is var (hh, hu, ht, hs, hw)
            ? new HudVitalsPercent(hh, hu, ht, hs, hw)
            : _liveModel.IsFresh(LiveClock()) && !_liveModel.Present ? HudVitalsPercent.None : null;
        // A game reading needs both a value and its UpdatedAt timestamp; a value without Present
        // becomes None carrying that timestamp.
        HudVitalsReading? gameView = player.GameVitals?.Value is { } g && player.GameVitals.UpdatedAt is { } g0
            ? new HudVitalsReading(
                g.Present
                    ? new HudVitalsPercent(
                        GamePercent(g.Health, "health"),
                        GamePercent(g.Hunger, "hunger"),
                        GamePercent(g.Thirst, "thirst"),
                        GamePercent(g.Stamina, "stamina"),
                        GamePercent(g.Growth, "growth"))
                    : HudVitalsPercent.None,
                g0)
            : null;
        // No dino anywhere → nothing to show (stale readings included, so bars never freeze on screen).
        if (read == null && player.GameVitals?.Value is not { Present: true }
            && player.Presence == DinoPresence.NoActiveDino)
            return StatusHudValues.Empty;
        // Fall back to the dino dump only when no other vitals source has arrived, so cold-start bars still fill.
        var snapshot = player.Vitals is { HasValue: true } ? player.Vitals.Value : null;
        // The dino dump is read only when the snapshot, the live reading and the game view are all
        // missing.
        var cur = snapshot == null && read == null && gameView == null ? CurrentDino() : null;
        // Returns null when none of the paths exist in cur; otherwise takes the first number found
        // (0 as fallback), converts it from a fraction using paths[0] as the field name, and
        // clamps it.
        double? Percent(string[] paths)
        {
            return JsonFx.FirstNode(cur, paths) is null
                ? null
                : VitalPercent.Clamp(VitalPercent.OfFraction(JsonFx.FirstNumber(cur, 0, paths), paths[0]));
        }
        // Stamina always comes from its own player field, whether or not a snapshot exists.
        double? stamina = player.Stamina is { HasValue: true, Value: { } staminaValue } ? staminaValue.Percent : null;
        var nutrition = player.LiveNutrition is { HasValue: true } ? player.LiveNutrition : null;
        var buffered = new HudVitalsPercent(
            snapshot != null ? snapshot.Health : Percent(["health", "vitals.health", "token.health"]),
            snapshot != null ? snapshot.Hunger : Percent(["hunger", "vitals.hunger", "token.hunger"]),
            snapshot != null ? snapshot.Thirst : Percent(["thirst", "vitals.thirst", "token.thirst"]),
            stamina,
            snapshot != null ? snapshot.Growth : cur != null ? GrowthPercentOrNull(cur) : null);
        // Collects the timestamps of the buffered sources actually used: the vitals time with a
        // snapshot, the player time when the dump was read, and the stamina time. It returns the
        // earliest, or now when none apply. Vitals at 10:00:00 and stamina at 10:00:03 give
        // 10:00:00.
        DateTimeOffset? LatestBufferedAge()
        {
            var timestamps = new[]
            {
                snapshot == null ? cur == null ? null : player.PlayerUpdatedAt : player.Vitals?.UpdatedAt,
                stamina == null ? null : player.Stamina.UpdatedAt
            }.Where(t => t is { }).Select(t => t!.Value).ToArray();
            return timestamps.Length == 0 ? now : timestamps.Min();
        }
        StatusHudNutrients buffNutrients = LiveNutrients.ForHud(nutrition?.Value);
        // Source selection and staleness rules live in Compose; this method only assembles its
        // inputs, including whether the nutrition data is marked Stale.
        var composed = HudVitalsPriority.Compose(new HudVitalsSources(
            read,
            gameView,
            new HudVitalsReading(buffered, LatestBufferedAge() ?? now),
            buffNutrients,
            nutrition?.UpdatedAt,
            nutrition?.Status == LiveDataStatus.Stale), now);
        // now was captured once, so this second call sees the same timestamps; the logged age is
        // now minus the earliest buffered timestamp, or 0 when there is none.
        LogHudVitalsSource(composed, now - (LatestBufferedAge() ?? now));
        return composed;
    }

    /// <summary>
    /// The "agent." prefix is the field name handed to OfFraction for game-sourced values.
    /// </summary>
    private static double? GamePercent(double? fraction, string field) =>
        VitalPercent.Clamp(VitalPercent.OfFraction(fraction, "agent." + field));

    /// <summary>
    /// Logs only when source or staleness changes, so refreshes that report the same combination
    /// write nothing.
    /// </summary>
    private void LogHudVitalsSource(StatusHudValues values, TimeSpan fallbackAge)
    {
        var key = (values.VitalsSource, values.VitalsStale, values.NutrientsStale);
        if (key == _hudVitalsLogged) return;
        _hudVitalsLogged = key;
        const string subsystem = "HUD-VITALS";
        OverlayRuntimeLog.Live(subsystem, $"source={values.VitalsSource ?? "-"} stale={values.VitalsStale} nutrientsStale={values.NutrientsStale} fallbackAgeMs={fallbackAge.TotalMilliseconds:0}");
    }

    /// <summary>Persists one item's drag offset and refreshes every surface that must know the new geometry.</summary>
    private void SaveStatusHudItemOffset(string item, Vector offset)
    {
        // An item dragged for the first time gets a new settings entry; offsets are rounded to two
        // decimals (12.34567 becomes 12.35) before the save and the layout event.
        if (!App.Settings.StatusHudItems.TryGetValue(item, out var state))
            App.Settings.StatusHudItems[item] = state = new StatusHudItemState();
        state.X = Math.Round(offset.X, 2);
        state.Y = Math.Round(offset.Y, 2);
        App.SaveSettings();
        StatusHudLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires on every layout change (resize, reorder, drag) so the expanded HUD can repaint.</summary>
    public event EventHandler? StatusHudLayoutChanged;

    /// <summary>Current offset of one item from its auto-computed slot, for the Widgets page readout.</summary>
    public Vector StatusHudItemOffset(string item) =>
        App.Settings.StatusHudItems.TryGetValue(item, out var state) ? new(state.X, state.Y) : default;

    /// <summary>Repaints the status HUD under a checkbox toggle without saving — checkboxes save on close only.</summary>
    public void PreviewStatusHudVisibility(IReadOnlyDictionary<string, bool> visible)
    {
        // Without an overlay there is nothing to repaint; settings are never touched here.
        if (_statusHud == null) return;
        // The preview repaints visibility only — carry the current slot offsets through untouched, so a
        // stray Toggled event can never wipe a dragged position. A missing entry means visible:
        // hidden-by-default needs an explicit false.
        var items = StatusHudItems.Keys.ToDictionary(
            k => k,
            k => new StatusHudItemState
            {
                Visible = !visible.TryGetValue(k, out var show) || show,
                X = StatusHudItemOffset(k).X,
                Y = StatusHudItemOffset(k).Y
            });
        // The temporary dictionary is keyed by StatusHudItems, so items absent from settings still
        // get an entry at offset 0,0, and App.Settings keeps its saved visibility.
        _statusHud.ApplyLayout(App.Settings.StatusHudSize, App.Settings.StatusHudShowValues, items);
    }

    /// <summary>True once the item has been dragged off its layout slot.</summary>
    public bool IsStatusHudItemMoved(string item) =>
        App.Settings.StatusHudItems.TryGetValue(item, out var state)
        && (Math.Abs(state.X) > 0.01 || Math.Abs(state.Y) > 0.01);

    /// <summary>Snaps one item back to its layout slot.</summary>
    public void ResetStatusHudItem(string item)
    {
        // An item with no entry has nothing to reset, but settings are still saved, the HUD synced
        // and the event raised.
        if (App.Settings.StatusHudItems.TryGetValue(item, out var state))
        {
            state.X = 0;
            state.Y = 0;
        }
        App.SaveSettings();
        SyncStatusHud();
        StatusHudLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Snaps every item back to its layout slot.</summary>
    public void ResetStatusHudPositions()
    {
        // Only offsets are zeroed; each item's Visible flag is kept.
        foreach (var state in App.Settings.StatusHudItems.Values)
        {
            state.X = 0;
            state.Y = 0;
        }
        App.SaveSettings();
        SyncStatusHud();
        StatusHudLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>How far bottom alert cards lift above the bottom edge, clear of the words-up status bar.</summary>
    private void UpdateToastLift()
    {
        // The lift depends on whether the overlay is visible, the screen it sits on and the
        // configured HUD size.
        ToastWindow.BottomLift = StatusHudLayout.ToastLift(
            _statusHud is { IsVisible: true }, StatusHudOverlay.Screen(), App.Settings.StatusHudSize);
    }

    /// <summary>Repositions the HUD when the display configuration changes (resolution, monitor swap).</summary>
    private void HookStatusHudDisplayChanges()
    {
        // The flag stops a second subscription if this is reached again. Reposition is posted to
        // the window's dispatcher so it runs on the UI thread whichever thread raises the event.
        // Because SystemEvents is static, the handler is removed on Closed so the static event
        // does not keep the window alive.
        if (_statusHudDisplayHooked) return;
        _statusHudDisplayHooked = true;
        EventHandler handler = (_, _) => Dispatcher.BeginInvoke(() => _statusHud?.Reposition());
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += handler;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= handler;
    }

    /// <summary>Starts the 5-second Alvefen Support poll; later calls are no-ops.</summary>
    private void EnsureSupportPolling()
    {
        // The timer is created once; this guard turns repeat calls into no-ops.
        if (_supportTimer != null) return;
        _supportTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        _supportTimer.Tick += async (_, _) => await SupportTickAsync();
        _supportTimer.Start();
        // The language hook is attached once and marshals onto the UI thread to refresh the badge
        // and, when open, the panel.
        if (!_supportLanguageHooked)
        {
            _supportLanguageHooked = true;
            Loc.LanguageChanged += () => Dispatcher.Invoke(() =>
            {
                UpdateSupportBadge();
                if (_supportPanelOpen) RenderSupportPanel(true);
            });
        }
        // Runs a first tick at once instead of waiting five seconds for the timer.
        _ = SupportTickAsync();
    }

    private async Task SupportTickAsync()
    {
        // No polling without an API client, or while the window is hidden or minimized.
        if (App.AlvefenApi == null || !IsVisible || WindowState == WindowState.Minimized) return;
        var now = DateTime.UtcNow;
        var tasks = new List<Task>();
        // The tick is only a heartbeat: each load runs when its own interval has passed since its
        // timestamp. An open panel refreshes the list and the selected thread, skipping the thread
        // while a reply is being written; a closed panel refreshes only the unread count.
        if (_supportPanelOpen)
        {
            if (now - _supportListAt >= SupportListInterval) tasks.Add(LoadSupportListAsync());
            if (_supportSelectedId != null && !_supportComposing && now - _supportDetailAt >= SupportDetailInterval)
                tasks.Add(LoadSupportDetailAsync(_supportSelectedId));
        }
        else if (now - _supportUnreadAt >= SupportUnreadInterval)
        {
            tasks.Add(LoadSupportUnreadAsync());
        }
        // Loads that are due run concurrently, and the tick completes when all of them finish.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Tears the expanded window's Alvefen Support panel down the instant the window hides, minimizes, or
    /// closes, so a poll in flight can't draw stale content reattached to a hidden window.
    /// </summary>
    private void InitializeSupportPanel()
    {
        // The standalone skin editor has no support panel, so none of these handlers are attached.
        if (_standaloneSkinEditor)
            return;
        // The anchored panel rides the window: a move or resize recomputes its spot.
        LocationChanged += (_, _) => { if (_supportPanelOpen) PlaceSupportPanel(); };
        SizeChanged += (_, _) => { if (_supportPanelOpen) PlaceSupportPanel(); };
        CenterPanel!.SizeChanged += (_, _) => { if (_supportPanelOpen) PlaceSupportPanel(); };
        // Hiding, minimizing and closing each close the panel at once, so a load still running
        // cannot redraw it onto a hidden window.
        IsVisibleChanged += (_, _) => { if (!IsVisible) CloseSupportPanelNow(); };
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) CloseSupportPanelNow(); };
        Closed += (_, _) => CloseSupportPanelNow();
    }

    /// <summary>
    /// The header toggles the panel between open and closed.
    /// </summary>
    private void SupportHeader_Click(object sender, RoutedEventArgs e) => SetSupportPanelOpen(!_supportPanelOpen);
}
