using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{

    // ---------------- Extras ----------------

    // EN: Extras tab in the shop: offer cards, bought through the player website.
    // DE: Extras-Tab im Shop: Angebotskarten, Kauf über die Spieler-Website.

    private Border ExtrasCard(ExtrasOfferDto offer, ExtrasDinoDto? dino, bool websiteReady)
    {
        // EN: lucide zap / bookmark for offer cards.
        // DE: lucide zap / bookmark für Offer-Karten.
        var previewGlyph = offer.Kind == ExtrasOfferKind.TopRank ? "\uE74A" : "\uE7C1";

        if (!IsExpandedView)
        {
            string? usageSlim = offer.UsesMax is { } um ? Loc.F("Extras_Uses", offer.UsesUsed ?? 0, um, Loc.F("Extras_Window", offer.WindowHours ?? 24)) : null;
            string? cdSlim = offer.CooldownRemainingSec is > 0 and var cd ? Loc.F("Extras_CooldownLeft", FormatExtrasDuration(cd)) : null;
            Border? slimBadge = null;
            if (!offer.Available)
            {
                slimBadge = Badge(ExtrasShortReason(offer).ToUpper(Loc.Culture), NxBrush("NxWarning"), NxBrush("NxWarningSoft"), Brushes.Transparent);
                slimBadge.ToolTip = offer.Reason;
            }
            return ShopSlimRow(
                ProductPreview(null, null, ShopRowPreviewSize, previewGlyph),
                offer.Title,
                ShopPresentation.SlimLine(offer.Badge, cdSlim ?? usageSlim),
                new[] { offer.Badge, offer.Description, usageSlim, cdSlim, offer.Available ? null : offer.Reason },
                ExtrasAction(offer, dino, websiteReady, slim: true),
                slimBadge);
        }

        var grid = ProductGrid();
        grid.Children.Add(ProductPreview(null, null, ShopPreviewSize, previewGlyph));

        var info = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = offer.Badge.ToUpper(Loc.Culture), Style = Nx("NxCaptionStyle"), FontFamily = NxFont, FontSize = 9.5, Foreground = NxBrush("NxAccent"), Opacity = 0.85 });
        info.Children.Add(ProductName(offer.Title));
        info.Children.Add(new TextBlock { Text = offer.Description, FontFamily = NxFont, FontSize = 11, Foreground = NxBrush("NxTextSecondary"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 30, ToolTip = offer.Description, Margin = new Thickness(0, 1, 0, 0) });
        if (offer.UsesMax is { } usesMax)
        {
            info.Children.Add(ProductMeta(Loc.F("Extras_Uses", offer.UsesUsed ?? 0, usesMax, Loc.F("Extras_Window", offer.WindowHours ?? 24))));
        }
        if (offer.CooldownRemainingSec is > 0 and var cd2)
        {
            info.Children.Add(ProductMeta(Loc.F("Extras_CooldownLeft", FormatExtrasDuration(cd2))));
        }

        var stateRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        if (offer.Available)
        {
            stateRow.Children.Add(Badge(Loc.T("Shop_StateAvailable"), NxBrush("NxSuccess"), NxBrush("NxSuccessSoft"), Brushes.Transparent));
        }
        else
        {
            var badge = Badge(ExtrasShortReason(offer).ToUpper(Loc.Culture), NxBrush("NxWarning"), NxBrush("NxWarningSoft"), Brushes.Transparent);
            badge.ToolTip = offer.Reason;
            stateRow.Children.Add(badge);
        }
        info.Children.Add(stateRow);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var action = ExtrasAction(offer, dino, websiteReady);
        Grid.SetColumn(action, 2);
        grid.Children.Add(action);

        return ProductCard(grid);
    }

    private Grid ExtrasAction(ExtrasOfferDto offer, ExtrasDinoDto? dino, bool websiteReady, bool slim = false)
    {
        var state = offer.Available
            ? ShopItemState.Available
            : offer.ReasonCode == "extras_not_enough_coins"
                ? ShopItemState.NotEnoughPoints
                : ShopItemState.Available;
        var panel = PriceAndAction($"extras:{offer.Kind}:{offer.Id}", offer.Price, state, () => BuyExtrasAsync(offer, dino), slim: slim);
        if (!offer.Available || !websiteReady)
        {
            // Price/button path is a plain default button; disable it when the offer
            // is itself unavailable or the player still needs to log in.
            var button = panel.Children.OfType<Button>().FirstOrDefault();
            if (button is not null)
            {
                button.IsEnabled = false;
                button.Style = Nx("NxSecondaryButtonStyle");
                button.ToolTip = !offer.Available ? offer.Reason : ExtrasReason.Text("extras_website_login");
                ToolTipService.SetShowOnDisabled(button, true);
            }
        }
        return panel;
    }

    internal static string ExtrasShortReason(ExtrasOfferDto offer) => offer.ReasonCode switch
    {
        "extras_already_grown" when offer.Badge.StartsWith("Auf ", StringComparison.Ordinal) => Loc.F("Extras_Short_AlreadyOver", offer.Badge[4..]),
        "extras_already_grown" => Loc.T("Extras_Short_AlreadyGrown"),
        "extras_species_blocked" => Loc.T("Extras_Short_SpeciesBlocked"),
        "extras_no_dino" => Loc.T("Extras_Short_NoDino"),
        "extras_offline" => Loc.T("Extras_Short_Offline"),
        "extras_usage_limit" => Loc.T("Extras_Short_UsageLimit"),
        "extras_daily_limit" => Loc.T("Extras_Short_DailyLimit"),
        "extras_cooldown" => Loc.T("Extras_Short_Cooldown"),
        "extras_not_enough_coins" => Loc.T("Extras_Short_NotEnoughCoins"),
        "extras_website_login" => Loc.T("Extras_Short_WebsiteLogin"),
        _ => Loc.T("Extras_Short_Unavailable"),
    };

    // EN: "47 s" <1 min, "12 min" <1 h, "3 h 20 min" ≥1 h — countdown in the card.
    // DE: "47 s" <1 Min, "12 min" <1 h, "3 h 20 min" ≥1 h — Countdown auf der Karte.
    internal static string FormatExtrasDuration(int seconds)
    {
        if (seconds >= 3600)
        {
            return $"{seconds / 3600} h {(seconds % 3600) / 60:00} min";
        }

        return seconds >= 60 ? $"{(seconds + 59) / 60} min" : $"{seconds} s";
    }

    // EN: Extras buy gate uses the shared session probe result (no /account GET).
    // DE: Extras-Kauf prüft das gemeinsame Session-Probe-Ergebnis (kein /account-GET).
    internal static bool IsPlayerWebsiteReadyForExtras()
        => App.PlayerWebsite.State is PlayerWebsiteAuthState.Connected or PlayerWebsiteAuthState.Checking;

    private async Task BuyExtrasAsync(ExtrasOfferDto offer, ExtrasDinoDto? dino)
    {
        if (_actionInFlight || App.AlvefenApi is null)
        {
            return;
        }

        var lines = new List<string> { offer.Description };
        if (dino is not null)
        {
            lines.Add(Loc.F("Extras_ConfirmFor", dino.Species));
        }

        lines.Add(ShopPresentation.ConfirmMessage(offer.Title, offer.Price, ShopBalance, _wallet?.CurrencyLabel));
        lines.Add(Loc.T("Extras_ConfirmRefund"));
        if (!ConfirmDialogWindow.Ask(
            this,
            Loc.F("Shop_ConfirmTitle", offer.Title),
            string.Join("\n\n", lines),
            Loc.T("Shop_Buy"),
            Loc.T("Shop_Cancel")))
        {
            return;
        }

        // One generation per clicked purchase; retry prepare with the same value.
        var idempotencyKey = Guid.NewGuid().ToString("N");
        _actionInFlight = true;
        _shopBuyingId = $"extras:{offer.Kind}:{offer.Id}";
        RenderShopSectionContent();

        var ok = false;
        Guid? reserved = null;
        string message;
        try
        {
            var prepared = await App.AlvefenApi.PrepareExtrasAsync(offer.Kind, offer.Id, idempotencyKey, CancellationToken.None);
            if (prepared.Error is { Code: "overlay_timeout" or "overlay_network" })
            {
                prepared = await App.AlvefenApi.PrepareExtrasAsync(offer.Kind, offer.Id, idempotencyKey, CancellationToken.None);
            }
            if (prepared.Error is not null)
            {
                message = AlvefenErrorText.Describe(prepared.Error);
            }
            else if (prepared.Value is { Ok: true, PurchaseId: { } purchaseId, Slug: { } slug, Page: { } page, Action: { } action, OfferId: { } offerId })
            {
                reserved = purchaseId;
                var (outcome, error) = await App.PlayerWebsite.BuyExtrasAsync(slug, page, action, offerId);
                OverlayRuntimeLog.Live("EXTRAS", $"purchase={purchaseId.ToString("N")[..8]} action={action} outcome={outcome}");
                var completed = await CompleteExtrasReliablyAsync(purchaseId, outcome, error);
                reserved = null;
                ok = completed.Value is { Ok: true };
                message = completed.Error is null
                    ? completed.Value?.Message ?? Loc.T("Shop_PurchaseUnexpected")
                    : AlvefenErrorText.Describe(completed.Error);
            }
            else
            {
                message = prepared.Value?.Message ?? Loc.T("Shop_PurchaseUnexpected");
            }
        }
        catch
        {
            message = Loc.T("Shop_PurchaseUnexpected");
            if (reserved is { } open)
            {
                try { await CompleteExtrasReliablyAsync(open, "unknown", null); } catch { /* server expires after 30 min */ }
            }
        }

        _actionInFlight = false;
        _shopBuyingId = null;
        // Store toast (one per successful purchase).
        if (ok)
        {
            PublishShopNotification("extras", Loc.T("Notify_ShopPurchased"), Loc.F("Shop_Purchased", offer.Title));
        }
        if (IsLoaded && IsVisible)
        {
            if (ok)
            {
                ToastWindow.ShowMessage(this, Loc.F("Shop_Purchased", offer.Title));
            }
            else
            {
                ToastWindow.ShowMessage(this, Loc.F("Shop_PurchaseFailed", message), error: true);
            }
        }

        // Wallet + gems may have changed (gem-refund on a missed TopRank); offers
        // always refetch so Verfügbar/availableUntil stay current.
        await RefreshWalletAsync();
        RenderSidebarBalance();
        if (ok && offer.Kind == ExtrasOfferKind.TopRank)
        {
            AfterGameStateChangedAsync(); // rank changed: Home/Dino-Tab refresh
        }
        _extrasLastLoadedAt = null;
        if (_tab == "shop")
        {
            RenderShop(forceRender: true); // rebuild cards immediately with the new balance/state
        }
    }

    // The backend reservation is intentionally durable; never leave a fresh
    // click indefinitely stuck when the first completion POST races a network
    // error.  A final unknown outcome simply lets the 30-minute reaper recover.
    private static async Task<ApiResult<ExtrasPurchaseResultDto>> CompleteExtrasReliablyAsync(Guid purchaseId, string outcome, string? error)
    {
        var result = ApiResult<ExtrasPurchaseResultDto>.Failure(new ApiError("overlay_network", null));
        foreach (var delay in new[] { 0, 1_000, 3_000 })
        {
            if (delay > 0)
            {
                await Task.Delay(delay);
            }
            result = await App.AlvefenApi.CompleteExtrasAsync(purchaseId, outcome, error, CancellationToken.None);
            if (result.Error is not { Code: "overlay_timeout" or "overlay_network" })
            {
                return result;
            }
        }
        return result;
    }

    private async Task EnsureExtrasLoadedAsync(bool forceRender)
    {
        if (App.AlvefenApi is null || !IsExtrasFeatureUsable())
        {
            return;
        }

        if (_extrasLoading)
        {
            return;
        }

        if (!forceRender && _extrasLastLoadedAt is { } loadedAt && DateTime.UtcNow - loadedAt <= ShopStaleAfter)
        {
            return;
        }

        _extrasLoading = true;
        if (_tab == "shop" && _shopSection == "extras")
        {
            RenderShopSectionContent();
        }

        var result = await App.AlvefenApi.GetExtrasAsync(CancellationToken.None);
        _extrasLoading = false;
        _extrasLastLoadedAt = DateTime.UtcNow;
        if (result.Error is null)
        {
            _extrasLastSuccess = result.Value;
            _extrasLastError = null;
        }
        else
        {
            _extrasLastError = result.Error;
        }

        if (_tab == "shop" && _shopSection == "extras")
        {
            RenderShopSectionContent();
        }
    }

    // EN: Called when the player switches to another ingame dino.
    // DE: Aufrufen wenn der Spieler zu einem anderen Ingame-Dino wechselt.
    private void OnExtrasDinoChanged()
    {
        _extrasLastLoadedAt = null;
        if (_tab == "shop" && _shopSection == "extras")
        {
            _ = EnsureExtrasLoadedAsync(forceRender: true);
        }
    }

    // EN: User/server context changed (sign-in/out, switch, perm poll).
    // DE: Benutzer-/Serverkontext gewechselt (Login/Logout, Wechsel, Rechte-Poll).
    private void ResetExtrasState()
    {
        _extrasLastSuccess = null;
        _extrasLastError = null;
        _extrasLastLoadedAt = null;
    }

    // ---------------- Skin-Workflow (Alvefen-Site-Parität) ----------------

    private Grid EnsureSkinHost()
    {
        if (_skinHost is null)
        {
            _skinHost = new Grid();
            _skinHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SkinMainWidth) });
            _skinHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) }); // gap
            _skinHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) }); // side panel

            _skinMain = new Border
            {
                Style = (Style)FindResource("NxOverlayPanelStyle"),
                Margin = new Thickness(0),
                Padding = new Thickness(14, 12, 14, 12),
            };
            AutomationProperties.SetAutomationId(_skinMain, "SkinMainPanel");
            _skinHost.Children.Add(_skinMain);

            _skinSide = new Border
            {
                Style = (Style)FindResource("NxOverlayPanelStyle"),
                Margin = new Thickness(0),
                Padding = new Thickness(14, 12, 14, 12),
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetAutomationId(_skinSide, "SkinSidePanel");
            Grid.SetColumn(_skinSide, 2);
            _skinHost.Children.Add(_skinSide);
        }

        if (_standaloneSkinEditor)
        {
            // EN: Browser-opened editor is its own small window; no status header.
            // DE: Im eigenen Fenster gibt es keinen Statuskopf über dem Formular.
            MainScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            MainScroll.Padding = new Thickness(8);
            if (MainScroll.Content != _skinHost)
            {
                MainScroll.Content = _skinHost;
            }
        }
        else
        {
            ContentRoot.Children.Clear();
            ContentRoot.Children.Add(_skinHost);
        }
        return _skinHost;
    }

    // EN: Window grows to the right for side panels; the main column, header and
    // preview keep their exact size (main and side are fixed widths).
    // DE: Das Fenster wächst beim Panel nur nach rechts; Hauptspalte, Kopf und
    // Vorschau behalten ihre exakte Größe (beide mit fester Breite).
    internal static double SkinWindowWidth(bool sideOpen)
        => SkinMainWidth + 20 + (sideOpen ? SkinSideWidth + 8 : 0);

    private void OpenSkinSide(string panel)
    {
        if (_skinSide is null || _skinHost is null)
        {
            return;
        }

        if (_skinSidePanel == panel && panel != "colors")
        {
            CloseSkinSide();
            return;
        }

        _skinSidePanel = panel;
        _skinHost.ColumnDefinitions[1].Width = new GridLength(8);
        _skinHost.ColumnDefinitions[2].Width = new GridLength(SkinSideWidth);
        _skinSide.Visibility = Visibility.Visible;
        ResizeSkinWindow(sideOpen: true);
        RenderSkinSide();
    }

    private void CloseSkinSide()
    {
        _skinSidePanel = null;
        if (_skinSide is null || _skinHost is null)
        {
            return;
        }

        _skinSide.Visibility = Visibility.Collapsed;
        _skinSide.Child = null;
        _skinHost.ColumnDefinitions[1].Width = new GridLength(0);
        _skinHost.ColumnDefinitions[2].Width = new GridLength(0);
        ResizeSkinWindow(sideOpen: false);
        _skinRefreshMain?.Invoke(); // disabled-states (e.g. custom presets need login)
    }

    // EN: Sizes/positions the standalone skin window so the main column stays
    // put: closing returns to the base width; opening only grows to the right
    // and shifts the window inside the virtual screen if needed.
    // DE: Skaliert das eigenständige Fenster so, dass die Hauptspalte ruhig
    // bleibt: Schließen kehrt zur Grundbreite zurück; Öffnen wächst nur nach
    // rechts und verschiebt bei Bedarf innerhalb des virtuellen Bildschirms.
    private void ResizeSkinWindow(bool sideOpen)
    {
        if (!_standaloneSkinEditor)
        {
            return;
        }

        var width = SkinWindowWidth(sideOpen);
        var workRight = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
        MinWidth = SkinWindowWidth(false);
        Width = width;
        if (Left + width > workRight)
        {
            Left = Math.Max(SystemParameters.VirtualScreenLeft, workRight - width);
        }
    }

    // EN: Header doubles as a window drag area on the standalone editor.
    // DE: Kopfzeile ist im eigenständigen Editor auch Fensterverschieber.
    private void MakeSkinDragArea(Panel header)
    {
        if (!_standaloneSkinEditor)
        {
            return;
        }

        header.Background ??= Brushes.Transparent;
        AutomationProperties.SetAutomationId(header, "SkinDragArea");
        header.QueryCursor += (_, e) =>
        {
            e.Cursor = Cursors.SizeAll;
            e.Handled = true;
        };
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        };
    }

    private async void RenderSkin()
    {
        EnsureSkinHost();
        var version = ++_skinRenderVersion;

        if (App.AlvefenApi is null)
        {
            RenderSkinAccess(SkinAccessView.NotConnected);
            return;
        }
        if (!IsSkinFeatureUsable())
        {
            RenderSkinAccess(SkinAccessView.ServerDisabled, Loc.T("Skin_FeatureUnavailable"));
            return;
        }

        // First load: show explicit loading (never account/not-configured copy).
        if (_skinModel is null)
        {
            ShowSkinLoading();
        }

        // The model request starts first; presets and owned skins load meanwhile.
        var skinTask = App.AlvefenApi.GetOverlaySkinAsync(CancellationToken.None);
        try
        {
            _skinAlvefenPresets = await App.AlvefenApi.GetSkinPresetsAsync(CancellationToken.None);
        }
        catch
        {
            _skinAlvefenPresets = Array.Empty<SkinPresetDto>();
        }

        _skinOwned = await App.AlvefenApi.GetOwnedSkinsAsync(CancellationToken.None);

        ApiResult<OverlaySkinDto> got;
        try
        {
            got = await skinTask;
        }
        catch (Exception)
        {
            got = ApiResult<OverlaySkinDto>.Failure(
                new ApiError("skin_load_failed", Loc.T("App_ActionFailedGeneric")));
        }
        if (_tab != "skin" || version != _skinRenderVersion)
        {
            return; // switched away or a newer render started meanwhile
        }

        var model = SkinEditorModel.FromOverlaySkin(got.Value, got.Error, _currentPlayer.Current);
        // EN: Restore a previously typed, unsaved draft before the view decision.
        // DE: Bereits getippten, ungespeicherten Entwurf vor der Ansichtsentscheidung wiederherstellen.
        model = SkinEditorDrafts.Resolve(model);
        _skinModel = model;

        // Every non-editable result (no connection, connect required, account
        // switched, no plot, feature disabled, runtime unavailable) shows the
        // one access view.
        var accessView = CurrentSkinAccessView(model, got.Error?.Code);
        _skinLastErrorCode = got.Error?.Code;
        if (accessView is not SkinAccessView.Editor)
        {
            RenderSkinAccess(accessView, model.BlockedReason);
            return;
        }

        _skinShownAccessView = SkinAccessView.Editor;
        RenderSkinMain(model);
        if (_skinSidePanel is not null)
        {
            RenderSkinSide();
        }
    }

    private void ShowSkinLoading()
    {
        if (_skinMain is null)
        {
            return;
        }

        _skinMain.VerticalAlignment = VerticalAlignment.Top;
        var panel = new StackPanel();
        panel.Children.Add(SkinHeader(null));

        var loading = new TextBlock { Text = Loc.T("Skin_Loading") };
        loading.Style = (Style)FindResource("NxHelpStyle");
        loading.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(loading);

        _skinMain.Child = panel;
    }
}
