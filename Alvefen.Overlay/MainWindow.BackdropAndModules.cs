/*
 * Builds the Expanded skin's layered backdrop and a separate storage scene from one cached
 * photograph plus frozen gradient brushes, and connects entitlement-driven feature modules to the
 * overlay window. Each module pairs entitlement keys with activate and deactivate actions that
 * show or hide tabs, enable hotkeys, and start or stop voice and support polling. A
 * FeatureModuleHost syncs these modules whenever the shared registry changes, and those changes
 * are marshalled onto the UI thread. A timer polls entitlements by revision and falls back to a
 * grace check when the server cannot confirm them. Garage helpers read capacity and rules from the
 * server's storage JSON, and they turn refused writes into cooldown countdowns, issue lines or
 * exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Interop;
using System.Windows.Threading;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Alvefen.Overlay.Preferences;
using Alvefen.Contracts;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMediaColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfPanel = System.Windows.Controls.Panel;
using WpfBrush = System.Windows.Media.Brush;
using WpfPoint = System.Windows.Point;
#pragma warning disable CS0168, CS0219, CS0169, CS0414, SA1131, SA1133

namespace Alvefen.Overlay
{
    public partial class MainWindow
    {
        /// <summary>
        /// The Expanded skin's scene photograph. Resolved once and cached; null when the
        /// asset is missing or will not load, in which case the flat navy Grid remains.
        /// </summary>
        internal static ImageSource ExpandedBackdropPicture()
        {
            // The loaded flag is set before the attempt, so a missing or unreadable asset is tried
            // once per process; later calls return the cached null and callers keep the navy fill.
            if (_expandedBackdropLoaded) return _expandedBackdropSource;
            _expandedBackdropLoaded = true;
            try
            {
                var path = ExpandedBackdrop.AssetPath;
                if (!File.Exists(path))
                {
                    OverlayRuntimeLog.Lifetime(ExpandedBackdropTag,
                        "asset missing — navy fallback");
                    return null;
                }
                // OnLoad decodes the whole file during EndInit so the file is not held open, and
                // Freeze makes the image immutable so one instance can back the brushes of both
                // the Expanded layer and every storage scene.
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                _expandedBackdropSource = image;
            }
            catch (Exception ex)
            {
                // Any decode or URI failure lands here; the cache holds null and the loaded flag
                // stays set, so no retry happens.
                OverlayRuntimeLog.Lifetime(ExpandedBackdropTag,
                    $"asset unreadable ({ex.GetType().Name}) — navy fallback");
                _expandedBackdropSource = null;
            }
            return _expandedBackdropSource;
        }

        // Applies the current skin look. The backdrop lives inside the central panel, so
        // it never reaches the browser surface beneath the overlay.
        // The standalone skin editor keeps the backdrop hidden.
        private void ApplyExpandedBackdrop()
        {
            // The standalone editor only hides a layer that already exists and never calls
            // EnsureExpandedBackdrop, so no layer is ever inserted into its center panel.
            if (_standaloneSkinEditor)
            {
                if (_expandedBackdrop != null)
                {
                    _expandedBackdrop.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // Null here means CenterPanel's child is not a Grid; the look is then left untouched.
            var backdrop = EnsureExpandedBackdrop();
            if (backdrop == null) return;
            backdrop.Visibility = Visibility.Visible;
            // The preview intensity and the saved setting are combined first, then Look turns that
            // one value into the pair of opacities for the photo and the tint.
            var (imageOpacity, tintOpacity) = ExpandedBackdrop.Look(
                EffectiveBackgroundIntensity(_previewBackgroundIntensity, App.Settings.ExpandedBackgroundIntensity));
            // The image border exists only when the picture loaded, so with the navy fallback only
            // the tint opacity changes.
            if (_expandedBackdropImage != null)
            {
                _expandedBackdropImage.Opacity = imageOpacity;
            }
            if (_expandedBackdropTint != null)
            {
                _expandedBackdropTint.Opacity = tintOpacity;
            }
        }

        private Grid EnsureExpandedBackdrop()
        {
            // The layer is built once per window; repeated ApplyExpandedBackdrop calls reuse it
            // and only change opacities.
            if (_expandedBackdrop != null) return _expandedBackdrop;
            if (CenterPanel.Child is not Grid host) return null;
            var corner = new CornerRadius(PlayerMapLabelSize);
            var layer = new Grid
            {
                IsHitTestVisible = false,
                Focusable = false,
                Tag = ExpandedBackdropTag,
                SnapsToDevicePixels = true,
            };
            // Spanning every row makes the layer cover the whole host; Math.Max keeps the span at
            // 1 for a Grid with no row definitions, where Count is 0.
            Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
            // Children draw in insertion order: base fill, photo, tint, vignette, then header and
            // footer shade, so the tint above the photo dims it as its opacity rises.
            layer.Children.Add(new Border
            {
                CornerRadius = corner,
                Background = Frozen(new SolidColorBrush(WpfMediaColor.FromRgb(4, 10, 17))),
            });
            var picture = ExpandedBackdropPicture();
            if (picture != null)
            {
                var pictureBrush = new ImageBrush(picture)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                };
                // The photo border is kept in a field so ApplyExpandedBackdrop can change its
                // opacity later.
                _expandedBackdropImage = new Border { CornerRadius = corner, Background = Frozen(pictureBrush) };
                layer.Children.Add(_expandedBackdropImage);
            }
            // The tint is also kept in a field; it is created even without a picture so intensity
            // still has something to act on.
            _expandedBackdropTint = new Border
            {
                CornerRadius = corner,
                Background = Frozen(new SolidColorBrush(WpfMediaColor.FromRgb(5, 13, 22))),
            };
            layer.Children.Add(_expandedBackdropTint);
            layer.Children.Add(new Border { CornerRadius = corner, Background = Vignette() });
            layer.Children.Add(new Border { CornerRadius = corner, Background = HeaderAndFooterShade() });
            // Inserting at index 0 puts the layer first in the host's children so everything else
            // draws over it, and IsHitTestVisible false lets clicks fall through to those
            // controls.
            host.Children.Insert(0, layer);
            _expandedBackdrop = layer;
            return layer;
        }

        private static WpfBrush Vignette()
        {
            // Both the center and the first stop come from StorageSceneTintOpacity; inside that
            // stop the brush is fully transparent, and it darkens to a near-black at alpha 140 at
            // the edge of the 0.75 by 0.85 ellipse, measured relative to the element's bounds.
            var brush = new RadialGradientBrush
            {
                Center = new WpfPoint(0.5, StorageSceneTintOpacity),
                GradientOrigin = new WpfPoint(0.5, StorageSceneTintOpacity),
                RadiusX = 0.75,
                RadiusY = 0.85,
            };
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(0, 0, 0, 0), StorageSceneTintOpacity));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(140, 2, 5, 9), 1.0));
            return Frozen(brush);
        }

        private static WpfBrush HeaderAndFooterShade()
        {
            // A top-to-bottom gradient darkens only the edges: alpha 179 at the top falls to 89 at
            // 0.16 and to 0 at 0.34, stays clear until 0.78, then rises to 115 at the bottom. At
            // 0.25, halfway between 0.16 and 0.34, interpolation gives about 44.
            var brush = new LinearGradientBrush
            {
                StartPoint = new WpfPoint(0.5, 0.0),
                EndPoint = new WpfPoint(0.5, 1.0),
            };
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(179, 4, 10, 17), 0.0));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(89, 4, 10, 17), 0.16));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(0, 4, 10, 17), 0.34));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(0, 4, 10, 17), 0.78));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(115, 4, 10, 17), 1.0));
            return Frozen(brush);
        }

        /// <summary>
        /// Unlike the Expanded backdrop, a fresh Grid is returned on every call with a fixed 13
        /// corner radius, and only the cached picture is shared between calls.
        /// </summary>
        internal static UIElement StorageSceneBackdrop()
        {
            var corner = new CornerRadius(13);
            var scene = new Grid
            {
                IsHitTestVisible = false,
                Focusable = false,
                Tag = StorageSceneTag,
                SnapsToDevicePixels = true,
            };
            scene.Children.Add(new Border
            {
                CornerRadius = corner,
                Background = Frozen(new SolidColorBrush(WpfMediaColor.FromRgb(4, 10, 17))),
            });
            // With no picture the photo layer is skipped, leaving the base fill under the tint,
            // light, fog and vignette.
            var picture = ExpandedBackdropPicture();
            if (picture != null)
            {
                // Bottom alignment keeps the lower part of the photo in view when UniformToFill
                // crops it.
                var pictureBrush = new ImageBrush(picture)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Bottom,
                };
                // Opacities here are fixed at creation because no reference to these borders is
                // kept for later adjustment.
                scene.Children.Add(new Border
                {
                    CornerRadius = corner,
                    Background = Frozen(pictureBrush),
                    Opacity = StorageScenePictureOpacity,
                });
            }
            scene.Children.Add(new Border
            {
                CornerRadius = corner,
                Background = Frozen(new SolidColorBrush(WpfMediaColor.FromRgb(5, 13, 22))),
                Opacity = StorageSceneTintOpacity,
            });
            // The key light and ground fog sit above the tint, so the tint does not dim them; the
            // vignette goes last and darkens the edges over everything.
            scene.Children.Add(new Border { CornerRadius = corner, Background = SceneKeyLight() });
            scene.Children.Add(new Border { CornerRadius = corner, Background = SceneGroundFog() });
            scene.Children.Add(new Border { CornerRadius = corner, Background = Vignette() });
            return scene;
        }

        private static WpfBrush SceneKeyLight()
        {
            // This radial glow is offset slightly upward: the origin is at 0.42 and the center at
            // 0.48. Its alpha goes from 64 at the origin to 20 at 0.55 and reaches 0 at the rim,
            // and RadiusY comes from StorageScenePictureOpacity.
            var brush = new RadialGradientBrush
            {
                Center = new WpfPoint(0.5, 0.48),
                GradientOrigin = new WpfPoint(0.5, 0.42),
                RadiusX = 0.5,
                RadiusY = StorageScenePictureOpacity,
            };
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(64, 63, 184, 196), 0.0));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(20, 42, 140, 154), 0.55));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(0, 42, 140, 154), 1.0));
            return Frozen(brush);
        }

        private static WpfBrush SceneGroundFog()
        {
            // The fog is transparent above 0.55, reaches alpha 31 at 0.82 and 56 at the bottom
            // edge, so only the lower part of the scene is lifted.
            var brush = new LinearGradientBrush
            {
                StartPoint = new WpfPoint(0.5, 0.0),
                EndPoint = new WpfPoint(0.5, 1.0),
            };
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(0, 127, 166, 174), 0.55));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(31, 127, 166, 174), 0.82));
            brush.GradientStops.Add(new GradientStop(WpfMediaColor.FromArgb(56, 108, 146, 154), 1.0));
            return Frozen(brush);
        }

        private static T Frozen<T>(T freezable) where T : Freezable
        {
            // A freezable with unfreezable parts reports CanFreeze false and is returned unfrozen;
            // once frozen, a brush can no longer be changed, so any later change needs a new
            // brush.
            if (freezable.CanFreeze)
            {
                freezable.Freeze();
            }
            return freezable;
        }

        /// <summary>
        /// A server owner always passes, and a null policy list counts as unrestricted; otherwise
        /// "tab:Shop" must be present, so a non-owner holding only "tab:Quests" is refused.
        /// </summary>
        internal static bool MayManageExtrasMirror(OverlayAdminAccessDto access) =>
            access.IsServerOwner || access.PolicyKeys == null || access.PolicyKeys.Contains("tab:Shop");
        private async Task PushExtrasMirrorAsync(AldaDexAccessProbe probe, OverlayAdminAccessDto context, CancellationToken ct)
        {
            // A push needs the API client, a non-blank AldaDex server id and shop permission;
            // without any of them the method returns quietly.
            if (App.AlvefenApi is null || string.IsNullOrWhiteSpace(context.AldaDexServerId) || !MayManageExtrasMirror(context)) return;
            try
            {
                // Only an Allowed outcome that carries both the growth and the carcass parts goes
                // on to a push.
                var (outcome, growth, carcass) = await probe.ReadExtrasShopConfigAsync(context.AldaDexServerId, context.ServerId, ct);
                if (outcome != AdminGateOutcome.Allowed || growth is null || carcass is null) return;
                var update = new ExtrasMirrorUpdateDto(context.AldaDexServerId, growth, carcass);
                // The update's signature and the current time decide, per ServerId, whether this
                // payload still needs sending, so an unchanged config is normally skipped.
                if (!ExtrasMirrorSync.ShouldPush(context.ServerId, ExtrasMirrorSync.Signature(update), DateTimeOffset.UtcNow)) return;
                // A rejected push forgets the signature, so the next pass may try again.
                var result = await App.AlvefenApi.UpdateExtrasMirrorAsync(update, CancellationToken.None);
                if (result.Error is not null) ExtrasMirrorSync.Forget(context.ServerId);
                OverlayRuntimeLog.Lifetime("dino-extras", result.Error is null ? "mirror stored" : $"mirror rejected code={result.Error.Code}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Other failures are only logged, so a mirror outage never breaks the caller;
                // cancellation is rethrown just above.
                OverlayRuntimeLog.Lifetime("dino-extras", $"mirror unavailable: {ex.Message}");
            }
        }

        // ─── Modules ──────────────────────────────────────────────────────
        // Modules own all work — sockets, mods, shell buttons — for their
        // entitlement scope, and release it when the entitlement disappears.
        internal IReadOnlyList<IOverlayFeatureModule> CreateFeatureModules()
        {
            // Each entry gives a name, its entitlement keys, and activate and deactivate actions.
            // The shop lists three keys, which match FeatureHotkeyAllowed, where any one of them
            // allows the shop tab. Tab deactivations pass their tab key so that a tab being viewed
            // falls back to the dashboard.
            var modules = new List<IOverlayFeatureModule>
            {
                new DelegateModule("voice",
                    ["voice"],
                    ActivateVoiceModule,
                    DeactivateVoiceModule),
                new DelegateModule("garage",
                    ["garage"],
                    () => ShowTab(StorageTab, true),
                    () => ShowTab(StorageTab, false, "storage")),
                new DelegateModule("shop",
                    ["dino_shop", "skin", "extras"],
                    () => ShowTab(ShopTab, true),
                    () => ShowTab(ShopTab, false, "shop")),
                new DelegateModule("skin-editor",
                    ["skin"],
                    () => SetFeatureHotkey(2, true),
                    DeactivateSkinEditorModule),
                new DelegateModule("support",
                    ["support"],
                    ActivateSupportModule,
                    DeactivateSupportModule),
                new DelegateModule("quests",
                    ["quests"],
                    () => ShowTab(QuestsTab, true),
                    () => ShowTab(QuestsTab, false, "quests")),
                new DelegateModule("groups",
                    ["groups"],
                    ActivateGroupsModule,
                    DeactivateGroupsModule),
            };
            return modules;
        }

        private void StartFeatureModules()
        {
            // Standalone editors never host modules, and the flag keeps the subscriptions and
            // timer hooks from being added twice to one window.
            if (_standaloneSkinEditor || _featuresHooked) return;
            _featuresHooked = true;
            // Module failures go to the callback and are logged with the module and message.
            _featureHost = new FeatureModuleHost(
                OverlayFeatureRegistry.Current,
                CreateFeatureModules(),
                (module, ex) => OverlayRuntimeLog.Lifetime(
                    "features", $"module failed: {module}: {ex.Message}"));
            // Handlers attach after the host exists, so a registry change raised right away still
            // finds _featureHost.
            OverlayFeatureRegistry.Current.Changed += OnFeaturesChanged;
            OverlayFeatureRegistry.Current.RevisionObserved += OnEntitlementRevisionObserved;
            _featureHost.Sync();
            // Entitlements can change while the pilot is already open. A grace
            // deadline also needs a clock, because time passing alone is what
            // decides when a partitioned pilot stops trusting its own list.
            _entitlementTimer.Interval = EntitlementCheckInterval;
            // The Tick handler does not wait for earlier ticks; overlap with a running reload is
            // skipped by the flag check in CheckEntitlementsAsync.
            _entitlementTimer.Tick += async (_, _) => await CheckEntitlementsAsync();
            _entitlementTimer.Start();
            // The registry outlives the window, so unsubscribing on close stops it from calling
            // into a closed window; the timer is stopped too.
            Closed += (_, _) =>
            {
                _entitlementTimer.Stop();
                OverlayFeatureRegistry.Current.Changed -= OnFeaturesChanged;
                OverlayFeatureRegistry.Current.RevisionObserved -= OnEntitlementRevisionObserved;
            };
        }

        /// <summary>
        /// This is a no-op before StartFeatureModules has run and in standalone editors, where no
        /// host is created.
        /// </summary>
        private void SyncFeatureModules() => _featureHost?.Sync();

        private void OnFeaturesChanged(FeatureChange change)
        {
            // Modules react on the UI thread, like every other overlay surface.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncFeatureModules();
                ApplyLicenseStateFromExternal();
                RenderCurrentTab();
            }));
        }

        // The realtime view saw a new revision, but only as a number — fetch and
        // apply the grants.
        private void OnEntitlementRevisionObserved(string revision)
        {
            // The reload runs on the UI thread; a revision seen while another reload runs is
            // dropped by its running flag rather than queued.
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                await ReloadEntitlementsAsync();
            }));
        }

        private async Task ReloadEntitlementsAsync()
        {
            // Overlapping calls return immediately; the flag is cleared in finally, so a failure
            // never leaves reloads blocked.
            if (_entitlementRefreshRunning || App.AlvefenApi == null) { return; }
            _entitlementRefreshRunning = true;
            try
            {
                var result = await App.RefreshLicenseStateAsync(CancellationToken.None);
                // When there is no active server, the registry is cleared and branding and license
                // state are not reapplied.
                if (result.Status == BootstrapFetchStatus.NoActiveServer)
                {
                    await OnActiveServerLostAsync();
                    return;
                }
                // A result without bootstrap data cannot confirm the grants, so only the grace
                // deadline is checked against the current time; with data, the server-lost
                // tracking is told the server is back.
                if (result.Bootstrap == null)
                {
                    OverlayFeatureRegistry.Current.CheckGrace(DateTimeOffset.UtcNow);
                }
                else
                {
                    _serverLost.OnServerConfirmed();
                }
                ApplyBrandingFromExternal();
                ApplyLicenseStateFromExternal();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Only network, timeout and invalid-operation failures are absorbed here, and each
                // one counts as an unconfirmed pass; other exception types propagate.
                OverlayFeatureRegistry.Current.CheckGrace(DateTimeOffset.UtcNow);
            }
            finally
            {
                _entitlementRefreshRunning = false;
            }
        }

        private async Task CheckEntitlementsAsync()
        {
            // Skipped while a reload runs, because its result will supersede this check.
            if (App.AlvefenApi == null || _entitlementRefreshRunning)
            {
                return;
            }

            try
            {
                // The current revision is sent so the server can answer NotModified; only the
                // status element of the reply is used.
                var status = (await App.AlvefenApi.GetEntitlementsAsync(
                    OverlayFeatureRegistry.Current.Revision, CancellationToken.None)).Item1;
                // NotModified means the held list is still current, so it is confirmed at the
                // current time.
                if (status == HttpStatusCode.NotModified)
                {
                    OverlayFeatureRegistry.Current.Confirm(DateTimeOffset.UtcNow);
                    _serverLost.OnServerConfirmed();
                    return;
                }
                // OK means the grants changed and a full reload follows.
                if (status == HttpStatusCode.OK)
                {
                    await ReloadEntitlementsAsync();
                    return;
                }
                // Conflict is handled the same way as a reload that finds no active server.
                if (status == HttpStatusCode.Conflict)
                {
                    await OnActiveServerLostAsync();
                    return;
                }
                // Any other status, for example 500, leaves the grants unconfirmed and only the
                // grace deadline is checked.
                OverlayFeatureRegistry.Current.CheckGrace(DateTimeOffset.UtcNow);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                OverlayFeatureRegistry.Current.CheckGrace(DateTimeOffset.UtcNow);
            }
        }

        private async Task OnActiveServerLostAsync()
        {
            // The grants are cleared first, and application-level handling runs only when
            // OnNoActiveServer returns true.
            OverlayFeatureRegistry.Current.Clear();
            if (_serverLost.OnNoActiveServer())
            {
                await App.HandleActiveServerLostAsync();
            }
        }

        // Shop, storage and quests are operations, not only tabs: their hotkeys
        // follow their module.
        private void ShowTab(FrameworkElement tab, bool visible, string tabKey = null)
        {
            // The hotkey follows the tab whose button matches it in HotkeyRules.TabKeys; a tab
            // with no matching key only changes visibility.
            tab.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            var key = Alvefen.Overlay.Preferences.HotkeyRules.TabKeys.FirstOrDefault(
                k => TabButtonOf(k) == tab);
            if (key != null)
            {
                _hotkeys?.SetTabEnabled(key, visible);
            }
            // Only a hide that carries a tab key can move the view, and only when that tab is
            // current. For example, hiding ShopTab while _tab is "shop" switches to the dashboard
            // and re-renders.
            if (!visible && tabKey != null && _tab == tabKey)
            {
                _tab = "dashboard";
                HighlightTabs();
                RenderCurrentTab();
            }
        }

        private void ActivateVoiceModule()
        {
            // Hotkey 6 is enabled and voice started, but a connection is only opened when the
            // VoiceEnabled setting is on; widgets are then resynced from settings.
            SetFeatureHotkey(6, true);
            StartVoice();
            if (App.Settings.VoiceEnabled)
            {
                App.Voice?.ConnectAsync();
            }
            SyncGenericWidgetsFromSettings();
        }

        private void DeactivateVoiceModule()
        {
            // The disconnect is not awaited, so the widget, sidebar card and hotkey are hidden
            // without waiting for it.
            App.Voice?.DisconnectAsync(persist: false);
            ApplyWidgetWindowVisible("voice", false);
            VoiceOnlineSidebarCard.Visibility = Visibility.Collapsed;
            SetFeatureHotkey(6, false);
        }

        private void DeactivateSkinEditorModule()
        {
            SetFeatureHotkey(2, false);
            // Standalone editors hold unsaved work. Closing them discards it.
            foreach (var window in System.Windows.Application.Current.Windows.OfType<MainWindow>()
                .Where(w => w._standaloneSkinEditor).ToList())
            {
                window.Close();
            }
        }

        private void ActivateSupportModule()
        {
            SupportHeaderButton.Visibility = Visibility.Visible;
            EnsureSupportPolling();
        }

        private void DeactivateSupportModule()
        {
            // The timer is stopped and dropped so that a later activation does not find the old
            // one.
            _supportTimer?.Stop();
            _supportTimer = null;
            CloseSupportPanelNow();
            SupportHeaderButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This does nothing until _hotkeys exists.
        /// </summary>
        private void SetFeatureHotkey(int id, bool enabled) => _hotkeys?.SetEnabled(id, enabled);

        /// <summary>
        /// The capability gate from <see cref="OverlayFeatureRegistry"/> for a hotkey id.
        /// </summary>
        internal static bool FeatureHotkeyAllowed(int id) => id switch
        {
            2 => OverlayFeatureRegistry.Current.Has("skin"),
            6 => OverlayFeatureRegistry.Current.Has("voice"),
            8 => App.OverlayWindow?._adminWindow is { CanUseWheel: true },
            30 or 31 => App.OverlayWindow?.WydalanieHotkeysAvailable ?? false,
            _ => Services.HotkeyService.TabForId(id) switch
            {
                "storage" => OverlayFeatureRegistry.Current.Has("garage"),
                "shop" => new[] { "dino_shop", "skin", "extras" }.Any(OverlayFeatureRegistry.Current.Has),
                "quests" => OverlayFeatureRegistry.Current.Has("quests"),
                "groups" => OverlayFeatureRegistry.Current.Has("groups"),
                _ => true,
            },
        };

        // ─── Garage presentation ────────────────────────────────────────
        // The garage view shows the capacity numbers and rules the server sends.

        private (int Used, int Max)? GarageCapacity()
        {
            // A missing "capacity", "used" or "max" gives null and the caller shows the plain
            // total; {"capacity":{"used":3,"max":10}} gives (3, 10).
            var capacity = _storage?["capacity"];
            if (capacity == null) return null;
            if (capacity["used"]?.GetValue<int>() is not { } used) return null;
            if (capacity["max"]?.GetValue<int>() is not { } max) return null;
            return (used, max);
        }

        private int? GarageRule(string name)
        {
            // Zero or negative values count as no rule, so a rule of 0 reads as null.
            var value = _storage?["rules"]?[name]?.GetValue<int>();
            return value is > 0 ? value : null;
        }

        private string GarageTotalText(int count)
        {
            // Without capacity, a count of 4 uses Ov_Garage_Total; with max 10 it uses
            // Ov_Garage_TotalOf with 4 and 10.
            if (GarageCapacity() is not { } capacity)
            {
                return Loc.F("Ov_Garage_Total", count);
            }
            return Loc.F("Ov_Garage_TotalOf", count, capacity.Max);
        }

        // A full garage is explained with its numbers. Other refusal text still
        // comes from the server decision.
        private static string GarageDecisionText(GarageActionDecision decision, (int Used, int Max)? capacity) =>
            decision.Code == "garage_full" && capacity is { } value
                ? Loc.F("Ov_Garage_FullTooltip", value.Used, value.Max)
                : GarageErrorText.DecisionText(decision);

        // ─── Garage refusal tracking ────────────────────────────────────────
        // A refused action is transient. Without this the panel could not say what
        // just happened.

        /// <summary>
        /// Raised on the UI thread while a garage cooldown counts down.
        /// </summary>
        private event Action? GarageCooldownTicked;

        /// <summary>
        /// Cooldowns are keyed by the current user and server ids, so one pair's countdown does not
        /// show for another.
        /// </summary>
        private static string GarageCooldownScope() =>
            NotificationCenter.ScopeKey(App.ServerContext.User?.Id, App.ServerContext.Server?.Id);

        private int GarageCooldownRemaining() => _garageCooldown.RemainingSeconds(GarageCooldownScope());

        private Exception GarageWriteFailure(ApiError error, GarageAction action, Func<string, string>? wrapMessage = null)
        {
            // The order matters: a cooldown wins, then known refusal text, and only unknown errors
            // become an InvalidOperationException. GarageReportedException means the user has
            // already been told.
            if (TryStartGarageCooldown(error, action)) return new GarageReportedException();
            var text = GarageErrorText.Describe(error);
            if (text != null)
            {
                // Errors that IsStillRunning recognizes are shown as non-error notices.
                ShowGarageIssue(action, text, !GarageErrorText.IsStillRunning(error));
                return new GarageReportedException();
            }

            var message = AlvefenErrorText.Describe(error);
            // wrapMessage lets the caller add context around the described error text.
            return new InvalidOperationException(wrapMessage == null ? message : wrapMessage(message));
        }

        private bool TryStartGarageCooldown(ApiError error, GarageAction action)
        {
            // This returns false, with no side effects, when the error carries no cooldown
            // seconds.
            if (GarageCooldownState.CooldownSeconds(error) is not { } seconds) return false;
            var kind = GarageCooldownState.KindOf(error);
            _garageCooldown.Start(GarageCooldownScope(), seconds, kind);
            _garageIssue = null;   // the countdown replaces the refusal line
            OverlayRuntimeLog.Live("garage-cooldown", $"started seconds={seconds} kind={kind}");
            // A toast is shown only while the window is loaded and visible; it prefers the
            // described error and otherwise shows the cooldown duration.
            if (IsLoaded && IsVisible)
                ToastWindow.ShowMessage(this, $"{GarageErrorText.ActionLabel(action)}: {GarageErrorText.Describe(error) ?? Loc.F("Ov_Garage_CooldownToast", GarageErrorText.Duration(seconds))}", true);

            // One Background-priority timer per window, created lazily, ticks every second into
            // OnGarageCooldownTick.
            if (_garageCooldownTimer == null)
            {
                _garageCooldownTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(1),
                };
                _garageCooldownTimer.Tick += OnGarageCooldownTick;
            }
            // Stopping before starting restarts the interval, so a new cooldown's first tick comes
            // a full second later.
            _garageCooldownTimer.Stop();
            _garageCooldownTimer.Start();
            // Only a storage tab that is being shown needs re-rendering to show the countdown.
            if (_tab == "storage") RenderCurrentTab();
            return true;
        }

        private void ShowGarageIssue(GarageAction action, string text, bool isError = true)
        {
            // The issue records its scope, action, text and time, and it stays until a cooldown or
            // ClearGarageIssue clears it.
            _garageIssue = (GarageCooldownScope(), action, text, DateTimeOffset.UtcNow);
            OverlayRuntimeLog.Live("garage-refused", $"action={action}");
            if (IsLoaded && IsVisible)
            {
                ToastWindow.ShowMessage(this, GarageErrorText.ActionLabel(action) + ": " + text, isError);
            }
            if (_tab == "storage") RenderCurrentTab();
        }

        private void ClearGarageIssue()
        {
            _garageIssue = null;
        }
    }
}
