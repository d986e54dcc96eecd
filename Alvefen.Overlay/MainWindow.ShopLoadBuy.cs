/*
 * Builds the shop page's small visual pieces (badges, info chips, empty, loading and warning
 * states) and runs the shop's data and purchase flow against App.AlvefenApi. BuyAsync and
 * ApplyOwnedSkinFromShopAsync share the _actionInFlight and _shopBuyingId fields, which allow one
 * action at a time and mark the busy offer while RenderShopSectionContent redraws. The two loaders
 * use a loading flag and a last-loaded timestamp compared with ShopStaleAfter, keep the last good
 * result when a reload fails, and redraw only when the shop tab shows their section.
 * ExpandedShopBoard records the layout it chose so that OnShopViewportResized can redraw when a
 * resize crosses a breakpoint, and ResetShopState returns all of this state to its defaults.
 */
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a styled pill holding a small semibold label; the right margin of 5 spaces out badges
    /// placed side by side in a row.
    /// </summary>
    private Border Badge(string text, Brush fg, Brush bg, Brush border)
    {
        return new Border
        {
            Style = Nx("NxBadgeStyle"),
            Background = bg,
            BorderBrush = border,
            Margin = new Thickness(0, 0, 5, 0),
            Padding = new Thickness(5, 0, 5, 1),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = NxFont,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg
            }
        };
    }

    // Quiet stat/hint chip — recessed neutral, demoting secondary info.
    private Border InfoChip(string text, IEnumerable<string>? more = null)
    {
        // The tooltip joins the extra entries with commas, and a null sequence leaves the chip
        // with no tooltip at all.
        return new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = NxBrush("NxCardBackground"),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 0, 4, 4),
            ToolTip = more is null ? null : string.Join(", ", more),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = NxFont,
                FontSize = 10.5,
                Foreground = NxBrush("NxTextSecondary")
            }
        };
    }

    /// <summary>
    /// Returns a centred column of icon glyph, title, optional detail and optional retry button,
    /// wrapped in a Border whose Child is that StackPanel; ShopNoResults casts to that exact shape.
    /// </summary>
    private Border ShopState(string glyph, string title, string? detail = null, bool retry = false)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 48, 24, 48) };
        stack.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            FontSize = 26,
            Foreground = NxBrush("NxTextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = NxFont,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        // A null, empty or whitespace-only detail adds no line, so the title sits directly under
        // the glyph.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                Style = Nx("NxHelpStyle"),
                FontFamily = NxFont,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 420,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
        if (retry)
        {
            var button = new Button
            {
                Content = Loc.T("Shop_Retry"),
                Style = Nx("NxSecondaryButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            };
            // Retry forces a full RenderShop rather than only redrawing the section content.
            button.Click += (_, _) => RenderShop(forceRender: true);
            stack.Children.Add(button);
        }
        return new Border { Child = stack };
    }

    private Border ShopNoResults()
    {
        var state = ShopState("\uE721", Loc.T("Shop_NoResults"), null, retry: false);
        var reset = new Button
        {
            Content = Loc.T("Shop_ResetFilters"),
            Style = Nx("NxGhostButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // Only the current section's filter resets: "skin" resets the skin filter, and any other
        // section value resets the dino filter; the search query is cleared in both cases.
        reset.Click += (_, _) =>
                       {
                           if (_shopSection == "skin")
                           {
                               _skinShopFilter = ShopFilter.All;
                           }
                           else
                           {
                               _dinoShopFilter = ShopFilter.All;
                           }

                           _shopSearchQuery = "";
                           _shopHeaderRenderedFor = null;
                           RenderShop();
                       };
        ((StackPanel)((Border)state).Child).Children.Add(reset);
        return state;
    }

    /// <summary>
    /// Placeholder page made of four dimmed product cards built with the same ShopGrid, ProductGrid
    /// and ProductCard helpers as real offers, so the loading page keeps the real layout.
    /// </summary>
    private FrameworkElement ShopLoadingState()
    {
        var stack = new StackPanel();

        var shimmerGrid = ShopGrid(Enumerable.Range(0, 4).Select(_ =>
        {
            var grid = ProductGrid();
            // The preview-sized block fills the first column, and the two text bars are placed in
            // column 1 next to it.
            grid.Children.Add(new Border { Width = ShopPreviewSize, Height = ShopPreviewSize, CornerRadius = new CornerRadius(8), Background = NxBrush("NxCardBackground") });

            var text = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
            text.Children.Add(new Border { Width = 140, Height = 12, CornerRadius = new CornerRadius(3), Background = NxBrush("NxCardBackground"), HorizontalAlignment = HorizontalAlignment.Left });
            text.Children.Add(new Border { Width = 90, Height = 10, CornerRadius = new CornerRadius(3), Background = NxBrush("NxCardBackgroundAlt"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var card = ProductCard(grid);
            card.Opacity = 0.7;
            return card;
        }));
        stack.Children.Add(shimmerGrid);

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Shop_Loading"),
            Style = Nx("NxSecondaryStyle"),
            FontFamily = NxFont,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 8)
        });
        return stack;
    }

    private Border ShopNotice(string text)
    {
        return new Border
        {
            Margin = new Thickness(8, 0, 8, 8),
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6),
            Background = NxBrush("NxWarningSoft"),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = NxFont,
                FontSize = 11.5,
                Foreground = NxBrush("NxWarning"),
                TextWrapping = TextWrapping.Wrap
            }
        };
    }

    /// <summary>
    /// Does nothing while another action is running or when the API client is missing; otherwise it
    /// asks for confirmation, runs the purchase delegate, then reports the result and refreshes the
    /// shop.
    /// </summary>
    private async Task BuyAsync(
        string productId, string name, double? price, bool isDino,
        Func<Task<ApiError?>> purchase)
    {
        if (_actionInFlight || App.AlvefenApi is null)
        {
            return;
        }
        // The wallet may be null, and then a null currency label is passed to the message builder.
        var message = ShopPresentation.ConfirmMessage(name, price, ShopBalance, _wallet?.CurrencyLabel);
        if (!ConfirmDialogWindow.Ask(
                this, Loc.F("Shop_ConfirmTitle", name), message,
                Loc.T("Shop_Buy"), Loc.T("Shop_Cancel")))
        {
            return;
        }

        // The busy flags are set only after the user confirms, so cancelling the dialog leaves no
        // offer in the buying state.
        _actionInFlight = true;
        _shopBuyingId = productId;
        // Redrawing here, while _shopBuyingId is set, is what shows the pending purchase on the
        // offer.
        RenderShopSectionContent();
        ApiError? error;
        try
        {
            error = await purchase();
        }
        catch
        {
            // Any exception from the delegate becomes a purchase_failed error, so the flags below
            // are always cleared and the failure toast is shown.
            error = new ApiError("purchase_failed", Loc.T("Shop_PurchaseUnexpected"));
        }
        _actionInFlight = false;
        _shopBuyingId = null;

        if (error is null)
        {
            // The toast appears only while the window is loaded and visible, but the notification
            // below is published in either case.
            if (IsLoaded && IsVisible)
            {
                ToastWindow.ShowMessage(this, Loc.F("Shop_Purchased", name));
            }
            PublishShopNotification("buy",
                Loc.T("Notify_ShopPurchased"),
                Loc.F("Shop_Purchased", name));
            // The wallet is awaited before the sidebar balance is redrawn, so the sidebar shows
            // the post-purchase balance.
            await RefreshWalletAsync();
            RenderSidebarBalance();
            if (isDino)
            {
                // A Dino purchase changes what you own — refresh garage shop
                // state and each skin's "can afford" indicator.
                AfterGameStateChangedAsync();
            }
            else
            {
                // A real skin purchase just granted that skin on the provider
                // (and possibly auto-applied it) — reflect both right away.
                _skinShopBoughtIds.Add(productId);
                // The owned set is rebuilt from the owned-by-id map merged with the locally bought
                // ids, so the new skin shows as owned before the next owned-skins fetch.
                _skinShopOwnedIds = ShopPresentation.OwnedShopIds(_skinShopOwnedById, _skinShopBoughtIds);
            }
        }
        else if (IsLoaded && IsVisible)
        {
            ToastWindow.ShowMessage(this, Loc.F("Shop_PurchaseFailed", AlvefenErrorText.Describe(error)), error: true);
        }

        // After success or failure, the shop is force-rendered only when it is the active tab.
        if (_tab == "shop")
        {
            RenderShop(forceRender: true);
        }
    }

    /// <summary>
    /// Uses the same one-action gate as BuyAsync, and also returns early when the skin has no
    /// preset id to apply.
    /// </summary>
    private async Task ApplyOwnedSkinFromShopAsync(OwnedSkinDto skin, string name)
    {
        if (_actionInFlight || App.AlvefenApi is null || string.IsNullOrWhiteSpace(skin.PresetId))
        {
            return;
        }

        _actionInFlight = true;
        // The busy marker is ApplyKey of the preset id rather than a shop product id.
        _shopBuyingId = ApplyKey(skin.PresetId);
        RenderShopSectionContent();
        ApiError? error;
        try
        {
            var applied = await App.AlvefenApi.ApplyOwnedSkinAsync(skin.PresetId, CancellationToken.None);
            error = applied.Error;
        }
        catch
        {
            error = new ApiError("apply_failed", Loc.T("Shop_PurchaseUnexpected"));
        }
        _actionInFlight = false;
        _shopBuyingId = null;
        // The current skin look is invalidated before the notification is published, and only on
        // success.
        if (error is null)
        {
            InvalidateCurrentSkinLook();
        }

        if (error is null)
        {
            PublishShopNotification("apply",
                Loc.T("Notify_SkinApplied"),
                Loc.F("Shop_Applied", name));
        }

        // One toast covers both outcomes: an applied message on success, otherwise the described
        // error flagged as an error.
        if (IsLoaded && IsVisible)
        {
            ToastWindow.ShowMessage(this,
                error is null ? Loc.F("Shop_Applied", name) : Loc.F("Shop_ApplyFailed", AlvefenErrorText.Describe(error)),
                error: error is not null);
        }
        if (_tab == "shop")
        {
            RenderShop(forceRender: true);
        }
    }

    /// <summary>
    /// Returns early when the API is missing, the skin feature is not usable, or a load is already
    /// running; it fetches only when forced, when stale, or when the expanded view has never loaded
    /// palettes.
    /// </summary>
    private async Task EnsureSkinShopLoadedAsync(bool forceRender)
    {
        if (App.AlvefenApi is null || !IsSkinFeatureUsable())
        {
            return;
        }
        if (_skinShopLoading)
        {
            return;
        }
        // It is stale when it has never loaded, or when more than ShopStaleAfter has passed since
        // the last load.
        var stale = _skinShopLastLoadedAt is null
                    || DateTime.UtcNow - _skinShopLastLoadedAt > ShopStaleAfter;
        if (!forceRender && !stale && !(IsExpandedView && _skinPalettesLoadedAt is null))
        {
            return;
        }

        _skinShopLoading = true;
        var signatureBefore = SkinShopSignature();
        // In compact view, or when no successful load exists yet, the section redraws at once to
        // show loading; the expanded view with earlier data keeps its page until the signature
        // check at the end.
        if (_tab == "shop" && _shopSection == "skin")
        {
            if (!IsExpandedView || _skinShopLastSuccess is null)
            {
                RenderShopSectionContent();
            }
        }

        // The owned-skins and palettes requests start before the shop request is awaited, so all
        // of them are in flight together.
        var ownedTask = App.AlvefenApi.GetOwnedSkinsAsync(CancellationToken.None);
        var palettesTask = IsExpandedView
            ? App.AlvefenApi.GetSkinPalettesAsync(CancellationToken.None)
            : null;
        var result = await App.AlvefenApi.GetSkinShopAsync(CancellationToken.None);
        if (palettesTask is not null)
        {
            try
            {
                var fetched = await palettesTask;
                // A palettes error or exception leaves palettes null, yet the timestamp is still
                // set, so the expanded-view trigger above does not refire on every call.
                _skinPalettes = fetched.Error is null ? fetched.Value : null;
            }
            catch
            {
                _skinPalettes = null;
            }
            _skinPalettesLoadedAt = DateTime.UtcNow;
        }
        try
        {
            var owned = await ownedTask;
            // There are three outcomes: a configured provider passes its skin list; an error
            // passes the error; a success without a configured provider clears owned skins with no
            // error.
            if (owned.Error is null && owned.Value is { ProviderConfigured: true } ownedValue)
            {
                SetSkinShopOwned(ownedValue.Skins, error: null);
            }
            else if (owned.Error is not null)
            {
                SetSkinShopOwned(owned: null, error: owned.Error);
            }
            else
            {
                SetSkinShopOwned(owned: null, error: null);
            }
        }
        catch
        {
            SetSkinShopOwned(owned: null, error: new ApiError("owned_failed", Loc.T("Shop_OwnedUnavailable")));
        }
        // The loading flag and timestamp change only after the owned skins have been handled.
        _skinShopLoading = false;
        _skinShopLastLoadedAt = DateTime.UtcNow;

        if (result.Error is null)
        {
            _skinShopLastSuccess = result.Value;
            _skinShopLastError = null;
        }
        else
        {
            // The previous _skinShopLastSuccess is left untouched here, so only the error is added
            // on top of the old offers.
            _skinShopLastError = result.Error;
            // A failed reload keeps the last successful offer list rather
            // than replacing it.
        }

        if (_tab == "shop" && _shopSection == "skin")
        {
            // The expanded view redraws only when the signature changed during the load, while the
            // compact view always redraws.
            if (!IsExpandedView || SkinShopSignature() != signatureBefore)
            {
                RenderShopSectionContent();
            }
        }
    }

    // Compact summary of everything the embedded skin shop renders — offers,
    // prices, ownership, palettes, errors and the wallet. Compared before
    // and after a refresh so the expanded page re-renders only on change.
    private string SkinShopSignature()
    {
        // For example, two offers priced 100 and 250, one owned skin applied, no palettes, no
        // errors and a wallet key w give "a:100,b:250|p1:a:True|-|||w".
        return string.Join("|", new[]
        {
            _skinShopLastSuccess is { } skinShop
                ? string.Join(",", skinShop.Skins.Select(s => $"{s.ShopSkinId}:{s.Price}"))
                : "-",
            _skinShopOwned is { } owned
                ? string.Join(",", owned.Select(o => $"{o.PresetId}:{o.ShopSkinId}:{o.Applied}"))
                : "-",
            _skinPalettes is { } palettes ? $"{palettes.Shop.Count}/{palettes.Owned.Count}" : "-",
            _skinShopLastError?.Code ?? "",
            _skinShopOwnedError?.Code ?? "",
            WalletKey ?? ""
        });
    }

    /// <summary>
    /// Stores the error first, then replaces the owned list unless this call carries an error with
    /// no list while an older list exists; in that case the older list is kept.
    /// </summary>
    private void SetSkinShopOwned(IReadOnlyList<OwnedSkinDto>? owned, ApiError? error)
    {
        _skinShopOwnedError = error;
        if (owned is not null || error is null || _skinShopOwned is null)
        {
            _skinShopOwned = owned;
        }
        // The lookup map and the owned id set are always rebuilt from whichever list survived, and
        // the set merges in the ids bought in this session.
        _skinShopOwnedById = _skinShopOwned is null ? null : ShopPresentation.OwnedByShopId(_skinShopOwned);
        _skinShopOwnedIds = ShopPresentation.OwnedShopIds(_skinShopOwnedById, _skinShopBoughtIds);
    }

    /// <summary>
    /// Same stale and loading gates as the skin loader, but there is no feature check and the dino
    /// section always redraws both before and after the request.
    /// </summary>
    private async Task EnsureDinoShopLoadedAsync(bool forceRender)
    {
        if (App.AlvefenApi is null)
        {
            return;
        }
        if (_dinoShopLoading)
        {
            return;
        }
        var stale = !_dinoShopLastLoadedAt.HasValue
                    || DateTime.UtcNow - _dinoShopLastLoadedAt.Value > ShopStaleAfter;
        if (!forceRender && !stale)
        {
            return;
        }

        _dinoShopLoading = true;
        if (_tab == "shop" && _shopSection == "dino")
        {
            RenderShopSectionContent();
        }
        var result = await App.AlvefenApi.GetDinoShopAsync(CancellationToken.None);
        _dinoShopLoading = false;
        _dinoShopLastLoadedAt = DateTime.UtcNow;
        if (result.Error is null)
        {
            _dinoShopLastSuccess = result.Value;
            _dinoShopLastError = null;
        }
        else
        {
            // The last successful dino offers are kept, so the page can still show them next to
            // the error.
            _dinoShopLastError = result.Error;
        }
        if (_tab == "shop" && _shopSection == "dino")
        {
            RenderShopSectionContent();
        }
    }

    /// <summary>
    /// Clears cached offers, errors, timestamps, owned and bought skins, selections, palettes and
    /// previews, then returns the page to the dino section with no search and All filters.
    /// </summary>
    private void ResetShopState()
    {
        _dinoShopLastSuccess = null;
        _dinoShopLastError = null;
        _dinoShopLastLoadedAt = null;
        _skinShopLastSuccess = null;
        _skinShopLastError = null;
        _skinShopLastLoadedAt = null;
        _skinShopOwnedIds = null;
        _skinShopOwnedById = null;
        _skinShopOwned = null;
        _skinShopOwnedError = null;
        _skinShopBoughtIds.Clear();
        _shopSelectedId.Clear();
        _skinPalettes = null;
        _skinPalettesLoadedAt = null;
        _skinPreviewPattern.Clear();
        ResetExtrasState();
        _shopSection = "dino";
        _shopSearchQuery = "";
        _dinoShopFilter = ShopFilter.All;
        _skinShopFilter = ShopFilter.All;
    }

    /// <summary>
    /// These helpers cast FindResource results, so a missing key makes FindResource throw and a
    /// resource of the wrong type makes the cast throw.
    /// </summary>
    private Style Nx(string key) => (Style)FindResource(key);
    private Brush NxBrush(string key) => (Brush)FindResource(key);
    private FontFamily NxFont => (FontFamily)FindResource("NxFont");

    // Viewport width the current page layout must fit (without the scrollbar).
    // Falls back to a comfortable estimate before the first layout pass.
    private double ShopAvailableWidth
    {
        get
        {
            // If the viewport width is 0, the actual width is used instead; when both are 0 the
            // result is 900, and a viewport of 1200 yields 1200 minus WidgetStackGap.
            var viewport = MainScroll.ViewportWidth > 0 ? MainScroll.ViewportWidth : MainScroll.ActualWidth;
            return viewport > 0 ? viewport - WidgetStackGap : 900;
        }
    }

    // The offer to show as selected in a dual layout (null with no offers).
    internal static string? SelectedOrFirst(
        IReadOnlyDictionary<string, string> selected, string section, IReadOnlyList<string> shownIds)
    {
        // For example, with shown ids [a, b] and a stored selection c for this section, c is no
        // longer shown, so a is returned.
        if (shownIds.Count == 0)
        {
            return null;
        }
        return selected.TryGetValue(section, out var id) && shownIds.Contains(id) ? id : shownIds[0];
    }

    private void SelectShopOffer(string section, string id)
    {
        // Picking the offer that is already selected does nothing, which avoids a needless redraw.
        if (_shopSelectedId.TryGetValue(section, out var selected) && selected == id)
        {
            return;
        }
        _shopSelectedId[section] = id;
        RenderShopSectionContent();
    }

    // Re-board the page when the expanded overlay is resized across a layout
    // breakpoint — the same reveal as switching the selected offer.
    private void OnShopViewportResized()
    {
        // Acts only on the shop tab in expanded view, and only after ExpandedShopBoard has
        // recorded a layout.
        if (_tab != "shop" || !IsExpandedView || _shopExpandedLayout is null)
        {
            return;
        }
        // The section redraws only when the layout for the current width differs from the recorded
        // one, so resizes inside the same breakpoint cost nothing.
        if (ExpandedShopLayout.For(ShopAvailableWidth) != _shopExpandedLayout)
        {
            RenderShopSectionContent();
        }
    }

    // Lay the offer tiles out as a board: a widening-grid of tiles on the left,
    // the selected offer's full view docked on the right at wide sizes.
    private FrameworkElement ExpandedShopBoard(IReadOnlyList<Border> tiles, FrameworkElement? detail)
    {
        // The layout chosen here is stored so that OnShopViewportResized can later compare it
        // against the new width.
        var layout = _shopExpandedLayout = ExpandedShopLayout.For(ShopAvailableWidth);
        var grid = new UniformGrid
        {
            Columns = layout.Columns,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5, 4, 5, 4)
        };
        foreach (var tile in tiles)
        {
            grid.Children.Add(tile);
        }
        if (detail is null)
        {
            return grid;
        }
        // When the layout does not place the detail beside the tiles, the detail card is stacked
        // above them with its own margin.
        if (!layout.DetailBeside)
        {
            // Narrow: the summary card sits above the tiles.
            var stack = new StackPanel();
            detail.Margin = new Thickness(5, 4, 5, 6);
            stack.Children.Add(detail);
            stack.Children.Add(grid);
            return stack;
        }
        // The tiles take the star column and fill whatever width is left after the fixed
        // DetailWidth column on the right.
        var board = new Grid();
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(layout.DetailWidth) });
        board.Children.Add(grid);
        detail.VerticalAlignment = VerticalAlignment.Top;
        detail.Margin = new Thickness(4, 4, 5, 4);
        Grid.SetColumn(detail, 1);
        board.Children.Add(detail);
        return board;
    }

}
