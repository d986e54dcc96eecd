/*
 * Builds the Storage (garage) tab's visuals and actions, and reacts to branding, license,
 * server-switch and wallet changes for the main overlay window. Stored dinos arrive as loose JSON,
 * and fields are read through lists of alternative key paths. GarageStateForRules gathers the live
 * dino, online state and capacity into one state that GarageActionRules judges for Pack, Unpack
 * and Swap, and the garage feature mode can also disable those buttons. The license handlers
 * switch between a grace banner and a full lock overlay. From the lock screen the user can retry
 * or move to another usable server. Wallet refreshes use sequence numbers so that a late reply
 * cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfPoint = System.Windows.Point;
using WpfCursor = System.Windows.Input.Cursor;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    // A physical garage row is anonymous: species + growth % + gender + mutation count.
    private string StorageItemTitle(JsonNode item)
    {
        // Tries each species key in order, with "Dino" as the fallback argument, so rows from
        // different payload shapes still get a title. Only the number of mutations reaches the
        // title, never their names.
        var species = SanitizeText(JsonFx.FirstString(item, "Dino",
            "species", "Species", "class", "Class", "dinoClass", "DinoClass",
            "respawnClass", "RespawnClass", "name", "Name",
            "token.species", "token.class", "snapshot.species", "entry.species"));
        var growth = VitalPercent.Format(GrowthPercentOrNull(item));
        // The gender paths cover lower-case, capitalised and nested token spellings; "-" is the
        // fallback when none is present.
        var gender = JsonFx.FirstString(item, "-",
            "gender", "sex", "Gender", "Sex", "token.gender", "token.sex");
        var mutations = AlvefenGarageAdapter.MutationNames(item);
        return $"{species} · {growth} · {GenderLabel(gender)} · {AlvefenGarageAdapter.MutationLabel(mutations.Count)}";
    }

    /// <summary>
    /// Matching trims and lower-cases the value, but unmatched values come back exactly as given. "
    /// Male " becomes the localized male label, while "unknown" or "-" are shown unchanged.
    /// </summary>
    private static string GenderLabel(string gender) => gender.Trim().ToLowerInvariant() switch
    {
        "male" => Loc.T("Gender_Male"),
        "female" => Loc.T("Gender_Female"),
        var other => gender,
    };

    private Button PackCurrentDinoButton()
    {
        // Two separate gates apply: the garage feature must be in live mode, and the rules must
        // allow Pack. The button is enabled only when both pass.
        var writeUsable = IsGarageWriteFeatureUsable();
        // Pack concerns the live dino rather than a stored row, so no species is passed and the id
        // flag is fixed to true.
        var decision = GarageActionRules.Evaluate(GarageAction.Pack, GarageStateForRules(), null, true);
        var allowed = decision.Allowed && writeUsable;
        var btn = new Button { Content = Loc.T("Ov_Garage_PackButton"), Height = 36, IsEnabled = allowed };
        // The tooltip explains the first failing gate. The feature-mode reason comes before the
        // rule decision, and the normal pack hint shows only when both gates pass.
        btn.ToolTip = !writeUsable ? (object)GarageWriteUnavailableReason()
            : !decision.Allowed ? (object)GarageDecisionText(decision, GarageCapacity())
            : (object)Loc.T("Ov_Garage_PackTooltip");
        btn.Click += async (_, __) =>
        {
            // Packing asks for explicit confirmation first.
            if (ConfirmDialogWindow.Ask(this,
                    Loc.T("Ov_Garage_PackConfirmTitle"), Loc.T("Ov_Garage_PackConfirm"),
                    Loc.T("Ov_Garage_PackAction"), Loc.T("Common_Cancel")))
                await SafeAction(ParkCurrentDinoAsync);
        };
        // Cooldown handling is attached last, after the rule-based enabled state and tooltip have
        // been set.
        ApplyGarageCooldown(btn, GarageAction.Pack);
        return btn;
    }

    // The Storage tab's own persistent 3D viewer (lazy). Read-only.
    private Dino3D.Dino3DViewerControl GetStorageDinoViewer()
    {
        // Built once and kept in a field, so each selection in the Storage tab reuses the same 3D
        // control instead of creating a new renderer.
        if (_storageDinoViewer != null) return _storageDinoViewer;
        _storageDinoViewer = new Dino3D.Dino3DViewerControl();
        _storageDinoViewer.SetInteractive(false);   // orbit input off
        FitReadOnlyViewerToHost(_storageDinoViewer);
        _storageDinoViewer.SetSceneBackdrop(StorageSceneBackdrop());
        // Apply the FPS cap before the first frame is pumped.
        _storageDinoViewer.SetMaxFps(App.Settings.Dino3DFps);
        // Don't animate while the Storage tab is not the visible one.
        if (!DinoViewerShouldRun(_tab == "storage")) _storageDinoViewer.Pause();
        return _storageDinoViewer;
    }

    // Details card for a stored dino: actions, viewer, name/growth line and vitals.
    private Border StorageDetailsCard(JsonNode item)
    {
        // Uses the same species key list as StorageItemTitle, so the card header matches the list
        // row.
        var species = SanitizeText(JsonFx.FirstString(item, "Dino",
            "species", "Species",
            "class", "Class",
            "dinoClass", "DinoClass",
            "respawnClass", "RespawnClass",
            "name", "Name",
            "token.species", "token.class",
            "snapshot.species", "entry.species"));
        // The empty-string fallback marks a row with no usable id. The Unpack and Swap rules
        // receive that as a false "has id" flag.
        var id = JsonFx.FirstString(item, "",
            "id", "entryId", "garageId", "tokenId", "dinoId", "uid", "uuid");
        var card = Card();
        var stack = new StackPanel();

        var current = CurrentDino();
        var currentSpecies = JsonFx.FirstString(current, "-", "species", "class", "dinoClass");
        var currentHealth = PercentValue(JsonFx.FirstNumber(current, 0, "health", "vitals.health"));
        var write = IsGarageWriteFeatureUsable();
        var rulesState = GarageStateForRules();
        // The rules are evaluated against the selected row's species and id, while the live dino's
        // species and health come from the shared rule state.
        var storeDecision = GarageActionRules.Evaluate(GarageAction.Unpack, rulesState, species, !string.IsNullOrWhiteSpace(id));
        var swapDecision = GarageActionRules.Evaluate(GarageAction.Swap, rulesState, species, !string.IsNullOrWhiteSpace(id));
        // Pack/Unpack/Swap in one equal-width row, the cooldown line directly above.
        var actions = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 3,
            Margin = new Thickness(0, 0, 0, 10) };
        var packBtn = PackCurrentDinoButton();             // ① pack now
        packBtn.Margin = new Thickness(0, 0, 6, 0);
        // The Unpack tooltip checks in a different order from Pack: feature mode first, then the
        // normal hint when allowed, and otherwise the rule failure text naming both the live and
        // stored species.
        var storeAllowed = storeDecision.Allowed && write;
        var unpackBtn = new Button { Content = Loc.T("Ov_Garage_UnpackButton"), Height = 36, Margin = new Thickness(0, 0, 6, 0), IsEnabled = storeAllowed };
        unpackBtn.ToolTip = !write ? (object)GarageWriteUnavailableReason()
            : storeAllowed ? (object)Loc.T("Ov_Garage_UnpackTooltip")
            : (object)GarageErrorText.DecisionText(storeDecision, currentSpecies, species);
        // The handler captures id and species as they were when the card was built, so a click
        // acts on the row this card shows.
        unpackBtn.Click += async (_, _) => await SafeAction(() => RestoreGarageDinoAsync(id));        // ② unpack
        var swapBtn = new Button { Content = Loc.T("Ov_Garage_SwapButton"), Height = 36, IsEnabled = swapDecision.Allowed && write };
        swapBtn.ToolTip = !write ? (object)GarageWriteUnavailableReason()
            : swapDecision.Allowed
                ? Loc.F("Ov_Garage_SwapTooltip", species)
                : GarageErrorText.DecisionText(swapDecision, currentSpecies, species);
        swapBtn.Click += async (_, _) => await SafeAction(() => SwapGarageDinoAsync(id, species));   // ③ swap
        ApplyGarageCooldown(unpackBtn, GarageAction.Unpack);
        ApplyGarageCooldown(swapBtn, GarageAction.Swap);

        // The cooldown line is added to the stack before the button row so it sits directly above
        // the buttons.
        stack.Children.Add(GarageCooldownLine());          // cooldown — directly above
        actions.Children.Add(packBtn);
        actions.Children.Add(unpackBtn);
        actions.Children.Add(swapBtn);
        stack.Children.Add(actions);

        var gender = JsonFx.FirstString(item, "-", "gender", "sex", "Gender", "Sex", "token.gender", "token.sex");
        var viewer = new Border
        {
            Height = 230,
            BorderBrush = Brush("#3850F6FF"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), ClipToBounds = true
        };
        // When 3D display is off, a static visual fills the same bordered box, so the layout does
        // not change.
        if (DinoAs3D)
        {
            // One shared viewer per tab; a selection change re-renders the same instance.
            var v = GetStorageDinoViewer();
            Dino3D.Dino3DViewerHost.Attach(v, viewer);
            // A "-" gender, which is the missing-value fallback, is passed as null so the viewer
            // does not receive a placeholder as a real gender.
            var storageView = new Dino3D.Dino3DViewState(species,
                gender == "-" ? null : gender,
                Dino3D.SkinPalette.Default, Dino3D.Dino3DViewSource.Storage, false);
            Dino3D.Dino3DViewerHost.ApplyAsync(v, storageView,
                Loc.T("Ov_Garage_NoDinoSelected"));
        }
        else
        {
            viewer.Child = StaticDinoVisual(species, Loc.T("Ov_Garage_NoDinoSelected"));
        }
        stack.Children.Add(viewer);

        stack.Children.Add(new TextBlock { Text = species, Foreground = Brush("#27F5FF"), FontSize = 21, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        var growth = GrowthPercentOrNull(item);
        // A stage field in the item wins. Otherwise growth decides: 100 or more gives the adult
        // label, and anything below, or a missing growth (null compared with 100 is false), gives
        // the survivor label.
        var stage = JsonFx.FirstString(item, Loc.T(growth >= 100 ? "Ov_Stage_Adult" : "Ov_Stage_Survivor"),
            "stage", "growthStage", "token.stage");
        stack.Children.Add(new TextBlock { Text = $"{GenderLabel(gender)}  ·  {stage}  ·  {Loc.T("Dash_Growth")} {VitalPercent.Format(GrowthPercentOrNull(item))}", Foreground = Brush("#B79CFF"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 10) });
        // Vitals are always visible.
        stack.Children.Add(LiveSection("♥  " + Loc.T("Dash_Vitals").ToUpper(Loc.Culture)));
        var vitalGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        // NaN serves as the "missing" marker. A vital absent from every path is rendered as a row
        // with no value rather than as 0%. The first path, prefixed with "garage.", is passed
        // along with the raw value.
        void VitalFraction(string label, string color, params string[] paths)
        {
            var raw = JsonFx.FirstNumber(item, double.NaN, paths);
            AddDashVitalRow(label, color, double.IsNaN(raw) ? null : VitalPercent.OfFraction(raw, "garage." + paths[0]), vitalGrid);
        }
        VitalFraction(Loc.T("Dash_Health"), "#FF477A", "health", "vitals.health", "token.health");
        VitalFraction(Loc.T("Dash_Hunger"), "#E7B934", "hunger", "vitals.hunger", "token.hunger");
        VitalFraction(Loc.T("Dash_Thirst"), "#43BDEB", "thirst", "vitals.thirst", "token.thirst");
        VitalFraction(Loc.T("Dash_Stamina"), "#61D7B4", "stamina", "vitals.stamina", "token.stamina");
        // Growth has no "vitals." path, unlike the other four vitals.
        VitalFraction(Loc.T("Dash_Growth"), "#63E58E", "growth", "token.growth");
        stack.Children.Add(vitalGrid);

        card.Child = stack;
        return card;
    }

    // The one decision point — prerequisites + current garage capacity.
    private GaragePlayerState GarageStateForRules()
    {
        // The rules see a missing live dino as null species and null health rather than
        // placeholders, and an unknown capacity as null parked and max counts.
        var dino = CurrentDino();
        var capacity = GarageCapacity();
        return new GaragePlayerState(
            Online: IsPlayerOnline(),
            HasLiveDino: dino != null,
            LiveSpecies: dino == null ? null : JsonFx.FirstString(dino, "-", "species", "class", "dinoClass"),
            HealthPercent: dino == null ? null : PercentValue(JsonFx.FirstNumber(dino, 0, "health", "vitals.health")),
            Parked: capacity?.Used,
            MaxParked: capacity?.Max);
    }

    /// <summary>
    /// Turns a raw health number into a clamped percentage. When clamping yields no value the
    /// result is 0, so the live-dino health is never null once a dino exists.
    /// </summary>
    private static double PercentValue(double value)
        => VitalPercent.Clamp(VitalPercent.OfFraction(value, "garage.live-health")) ?? 0;

    // ---- Skin Editor -------------------------------------------------------
    // Region slots at fixed positions, seeded from the neutral default palette.
    private static List<SkinRegionSlot> DefaultSkinRegions()
    {
        // Each call returns a new list, so edits to one editor's slots do not reach another.
        // Fallback and Color start equal to the neutral palette.
        var neutral = Dino3D.SkinPalette.Default;
        return new List<SkinRegionSlot>
        {
            new() { Id = "maleDisplayColor", Name = "Ov_SkinSlot_Display", Fallback = neutral.Display, Color = neutral.Display },
            new() { Id = "markingsColor", Name = "Ov_SkinSlot_Markings", Fallback = neutral.Markings, Color = neutral.Markings },
            new() { Id = "bodyColor", Name = "Ov_SkinZone_Body", Fallback = neutral.Body, Color = neutral.Body },
            new() { Id = "flankColor", Name = "Ov_SkinZone_Flank", Fallback = neutral.Flank, Color = neutral.Flank },
            new() { Id = "underbellyColor", Name = "Ov_SkinZone_Underbelly", Fallback = neutral.Underbelly, Color = neutral.Underbelly },
            new() { Id = "detailColor", Name = "Ov_SkinSlot_Detail", Fallback = neutral.Detail, Color = neutral.Detail },
            new() { Id = "eyesColor", Name = "Ov_SkinZone_Eyes", Fallback = neutral.Eyes, Color = neutral.Eyes },
            new() { Id = "teethColor", Name = "Ov_SkinZone_Teeth", Fallback = neutral.Teeth, Color = neutral.Teeth },
            new() { Id = "mouthColor", Name = "Ov_SkinZone_Mouth", Fallback = neutral.Mouth, Color = neutral.Mouth },
            new() { Id = "clawsColor", Name = "Ov_SkinSlot_Claws", Fallback = neutral.Claws, Color = neutral.Claws },
        };
    }

    private static bool IsDinoShopFeatureUsable() => OverlayFeatureRegistry.Current.Has("dino_shop");
    private static bool IsSkinFeatureUsable() => OverlayFeatureRegistry.Current.Has("skin");
    // Garage writes need the garage feature in live mode; anything else fails closed.
    private static bool IsGarageWriteFeatureUsable()
        => OverlayFeatureRegistry.Current.Mode("garage") == EffectiveFeatureMode.Live;

    private static string GarageWriteUnavailableReason()
        => Loc.T("Ov_Garage_WriteUnavailable");

    private void ApplyFeatureVisibility()
    {
        SyncFeatureModules();
    }

    private void OnBrandingPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null property name, which WPF binding treats as "all properties changed", also
        // refreshes the logo. A missing brand logo falls back to the bundled one.
        if (e.PropertyName is null or nameof(BrandingContext.Logo))
            SidebarLogoImage.Source = App.Branding.Logo ?? DefaultAlvefenLogo();
    }

    private async void OnServerSwitched(BootstrapResponseDto bootstrap)
    {
        // The admin panel, live session and skin drafts are reset before the try block, so these
        // steps run even if a later reset throws.
        CloseAdminPanel();
        // One fresh per-server live session.
        RestartServerLive();
        // A server switch is a fresh session — skin editor drafts don't survive it.
        Services.SkinEditorDrafts.Clear();
        try
        {
            _dashboard = null;
            _storage = null;
            _garageLoadError = null;
            _wallet = null;
            ResetGarageCooldown();
            // The player website slug is forgotten so that it is worked out again for the new
            // server.
            App.PlayerWebsite.ForgetSlug();   // re-derive on the new server
            ResetWydalanie();
            Services.OverlayRuntimeLog.Lifetime("server-switched",
                $"server={bootstrap.Server.Id.ToString("N")[..8]} overlayLinkKept={_overlayConnected == true}");
            _currentPlayer.Reset(_overlayConnected == true);
            _walletLoadFailed = false;
            _teleportLocations = null;
            _teleportLocationsLastFetchedAt = null;
            _serverLimits = null;
            _serverLimitsLastFetchedAt = null;
            _serverLimitsFailed = false;
            _mapTabJustOpened = true;
            _mapCardBuilt = false;
            // Clearing the selected storage id and the last render key makes the Storage tab
            // rebuild from scratch instead of matching a row from the old server.
            _selectedStorageId = "";
            _lastRenderedStorageStateKey = "";
            ResetShopState();
            ResetQuestsState();
            ResetGroupsState();
            ResyncOwnerPreview();
            ResetNotificationScopeState();
            // All cached data is reset first, and then one forced render refreshes every tab.
            await RefreshAllAsync(forceRender: true);
        }
        catch
        {
            // Continuing with the stale state beats a crashed window.
        }
    }

    // Branding surface, refreshed without re-running settings-save side effects.
    private void ApplyBrandingFromExternal()
    {
        var branding = App.Branding;
        // The theme is applied even in the standalone skin editor, and only the server and brand
        // controls below are skipped there.
        App.ApplyBrandingTheme();
        // The standalone skin editor never renders the server/brand surface.
        if (_standaloneSkinEditor) return;
        WordmarkText.Text = branding.OverlayTitle;
        SidebarBrandText.Text = branding.BrandName;
        Title = OverlayEdition.Decorate(branding.OverlayTitle);
        EditionBadgeText.Text = OverlayEdition.Label ?? "";
        EditionBadge.Visibility = OverlayEdition.Label == null ? Visibility.Collapsed : Visibility.Visible;
        SidebarLogoImage.Source = branding.Logo ?? DefaultAlvefenLogo();
        App.Tray?.SetTooltip(OverlayEdition.Decorate(branding.BrandName + " Overlay"));
        // Settings are written only when the title is non-blank and has changed, so repeated
        // refreshes do not save the file each time.
        if (!string.IsNullOrWhiteSpace(branding.OverlayTitle)
            && App.Settings.LastBrandName != branding.OverlayTitle)
        {
            App.Settings.LastBrandName = branding.OverlayTitle;
            App.SaveSettings();
        }
    }

    private static BitmapImage DefaultAlvefenLogo()
    {
        // The loaded image is cached in a static field. If the file is missing the field stays
        // null, so later calls look for the file again and return null until it exists.
        if (_defaultAlvefenLogo != null)
            return _defaultAlvefenLogo;

        try
        {
            var assetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "alvefen-logo.png");
            if (File.Exists(assetPath))
                _defaultAlvefenLogo = new BitmapImage(new Uri(assetPath, UriKind.Absolute));
        }
        catch
        {
            // Sidebar logo is decorative; startup should not fail if the asset is missing.
        }

        return _defaultAlvefenLogo;
    }

    private void ApplyLicenseStateFromExternal()
    {
        var state = ServerContext.Current.LicenseState;
        // A null license state counts as usable, so the overlay is not locked before any license
        // information has arrived.
        if (state == null || state.Usable)
        {
            LicenseLockOverlay.Visibility = Visibility.Collapsed;
            if (state is { GraceActive: true })
            {
                // The grace banner shows the expiry as a local short date when one is known, and a
                // generic "soon" text otherwise.
                GraceBannerText.Text = state.ExpiresAt is { } expires
                    ? Loc.F("Ov_License_GraceUntil", expires.ToLocalTime().ToString("d", Loc.Culture))
                    : Loc.T("Ov_License_GraceSoon");
                GraceBanner.Visibility = Visibility.Visible;
            }
            else
            {
                GraceBanner.Visibility = Visibility.Collapsed;
            }
            return;
        }

        GraceBanner.Visibility = Visibility.Collapsed;
        LicenseLockServerText.Text = App.Branding.ServerDisplayName;
        LicenseLockMessageText.Text = App.DescribeLicenseBlocked(state);
        // The detail line shows the expiry as a local short date and time, or stays empty when no
        // expiry is known.
        LicenseLockDetailText.Text = state.ExpiresAt is { } asOf
            ? Loc.F("Ov_License_AsOf", asOf.ToLocalTime().ToString("g", Loc.Culture))
            : "";
        LicenseLockOverlay.Visibility = Visibility.Visible;
        // Close any open support panel the moment the lock takes over.
        CloseSupportPanelNow();
        // Pick-another stays hidden until other usable servers are confirmed.
        LicenseLockSwitchServerButton.Visibility = Visibility.Collapsed;
        // Started without awaiting so the lock appears at once. The switch-server button is
        // revealed later only if alternatives turn up.
        _ = CheckLicenseLockAlternativesAsync();
    }

    private async Task CheckLicenseLockAlternativesAsync()
    {
        if (App.AlvefenApi == null) return;
        try
        {
            var usable = await App.GetUsableAlternativeServersAsync(CancellationToken.None);
            // Visibility is checked again after the await because the lock may have been lifted
            // while the server list was loading.
            if (LicenseLockOverlay.Visibility == Visibility.Visible
                && usable is { Count: > 0 })
            {
                LicenseLockSwitchServerButton.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // Best effort: hiding the button on failure is the safe state.
        }
    }

    private async Task RefreshLicenseStateAsync()
    {
        if (App.AlvefenApi == null)
            return;

        var result = await App.RefreshLicenseStateAsync(CancellationToken.None);
        // A lost server goes to its own handler, which returns before branding or license state is
        // applied for a server that no longer exists.
        if (result.Status == BootstrapFetchStatus.NoActiveServer)   // server deactivated/removed
        {
            await OnActiveServerLostAsync();
            return;
        }
        // Any successful bootstrap counts as confirmation that the server is still reachable.
        if (result.Bootstrap != null)
            _serverLost.OnServerConfirmed();
        ApplyBrandingFromExternal();
        ApplyLicenseStateFromExternal();
    }

    private async void LicenseLockRetry_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLicenseStateAsync();
    }

    // Reopens the server choice from the lock screen: none = stay locked,
    // one = bootstrap that one, 2+ = picker.
    private async void LicenseLockSwitchServer_Click(object sender, RoutedEventArgs e)
    {
        if (App.AlvefenApi == null) return;
        // Disabled while the lookup runs so repeated clicks do not start several bootstraps. The
        // finally block turns it back on on every path.
        LicenseLockSwitchServerButton.IsEnabled = false;
        try
        {
            var servers = await App.GetUsableAlternativeServersAsync(CancellationToken.None);
            if (servers == null || servers.Count == 0)
            {
                LicenseLockSwitchServerButton.Visibility = Visibility.Collapsed;
                return;
            }
            if (servers.Count == 1)
            {
                // With exactly one alternative the picker is skipped. The overlay switches
                // directly and refreshes only when the bootstrap reports Ready.
                var outcome = await App.SelectServerAndBootstrapAsync(servers[0].ServerId);
                ApplyBrandingFromExternal();
                ApplyLicenseStateFromExternal();
                if (outcome.Ready) await RefreshAllAsync();
                return;
            }
            // With two or more alternatives the login window takes over with its server picker,
            // and this window closes while the app keeps running.
            var win = App.ShowLogin();
            win.ShowServerPicker(servers);
            win.ShowStatus(Loc.T("Login_ChooseServer"));
            Services.OverlayRuntimeLog.Lifetime("mainwindow-close",
                "reason=server blocked, routed to server picker (app keeps running)");
            Close();
        }
        catch
        {
            // Staying on the restriction screen is the safe state.
        }
        finally
        {
            LicenseLockSwitchServerButton.IsEnabled = true;
        }
    }

    // Responses older than the last applied one are discarded.
    private async Task RefreshWalletAsync()
    {
        if (App.AlvefenApi == null)
            return;

        // Each call takes a new sequence number before its request. For example, if calls 1 and 2
        // overlap and 2 returns first, the applied sequence becomes 2 and call 1's later reply is
        // dropped.
        var seq = Interlocked.Increment(ref _walletRequestSeq);
        ApiResult<WalletResponseDto> walletResult;
        try
        {
            walletResult = await App.AlvefenApi.GetWalletAsync(CancellationToken.None);
        }
        catch
        {
            // A failed request marks the wallet as failed only if no newer reply has been applied
            // yet, so an old failure cannot hide fresh data.
            if (seq > _walletAppliedSeq) _walletLoadFailed = true;
            return;
        }
        if (seq < _walletAppliedSeq)
        {
            return;
        }
        // An error reply still advances the applied sequence, so older successful replies arriving
        // later cannot replace it.
        _walletAppliedSeq = seq;
        if (walletResult.Error == null)
        {
            _wallet = walletResult.Value;
            _walletLoadFailed = false;
        }
        else
        {
            _walletLoadFailed = true;
        }
    }

    /// <summary>
    /// Always uses German grouping, whatever the UI culture: 1234567 becomes "1.234.567".
    /// </summary>
    internal static string FormatBalance(long balance)
        => balance.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));

    private Dino3D.Dino3DViewerControl GetSkinDinoViewer()
    {
        if (_skinDinoViewer != null) return _skinDinoViewer;
        _skinDinoViewer = new Dino3D.Dino3DViewerControl();
        // Unlike the Storage viewer, this one accepts orbit input and is never paused here.
        _skinDinoViewer.SetInteractive(true);
        _skinDinoViewer.SetMaxFps(App.Settings.Dino3DFps);
        return _skinDinoViewer;
    }

    // Swatches of the current colors, with their region label as tooltip.
    private StackPanel SkinColorSwatchRow(IReadOnlyDictionary<string, string> colors)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0) };
        // A null or empty color map gives an empty row rather than an error.
        if (colors == null || colors.Count == 0) return row;
        foreach (var pair in colors)
        {
            // Values that fail the hex check are shown as mid-grey. Keys without a known region
            // label show the raw key in the tooltip.
            var hex = IsHex(pair.Value) ? pair.Value : "#808080";
            var zone = SkinRegionLabels.TryGetValue(pair.Key, out var l) ? Loc.T(l) : pair.Key;
            row.Children.Add(new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                Background = Brush(hex), BorderBrush = Brush("#18DFFF"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 5, 0),
                ToolTip = zone + ": " + hex
            });
        }
        return row;
    }

    private void OnPlayerWebsiteStateChanged()
    {
        // On the skin tab only the apply-availability callback runs, and only if one is set, so
        // the editor is not rebuilt. The dashboard re-renders fully.
        if (_tab == "skin") _skinApplyAvailabilityRefresh?.Invoke();
        // Only the dashboard repaints live on this event.
        if (_tab == "dashboard")
            RenderCurrentTab();
    }
}
