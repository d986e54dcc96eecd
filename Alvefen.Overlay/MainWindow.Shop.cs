/*
 * Builds the overlay's shop tab. It makes a header holding a balance figure, a section switcher, a
 * search box, a filter segment and a result count, and it draws the section body below that
 * header. ShopHeader creates the header controls and keeps the balance text, count text and filter
 * buttons in fields. RenderShopSectionContent rebuilds the body inside ContentRoot and calls
 * UpdateShopHeader to refresh those stored controls for the current data. Clicks and typing write
 * to shared fields (_shopSection, the per-section filters, _shopSearchQuery) and then re-render. A
 * section change goes through RenderShop(false), while filter and search changes re-render only
 * the section content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// Shop area header: identity on the left, wallet figure on the right; section switcher and
    /// search below, then the filter segment on the left and the result count on the right.
    private FrameworkElement ShopHeader()
    {
        var col = new StackPanel { Margin = new Thickness(8, 2, 8, 0) };

        // The first column is star-sized and the second is auto-sized, so the identity block takes
        // the spare width and the wallet block sits flush with the right edge.
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition());
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel();
        identity.Children.Add(new TextBlock { Text = Loc.T("Shop_Title"), Style = Nx("NxPageTitleStyle"), FontFamily = NxFont });
        identity.Children.Add(new TextBlock
        {
            Text = Loc.T("Shop_Subtitle"),
            Style = Nx("NxSecondaryStyle"),
            FontFamily = NxFont,
            FontSize = 11.5,
            Margin = new Thickness(0, 1, 0, 0)
        });
        titleRow.Children.Add(identity);

        var wallet = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        wallet.Children.Add(new TextBlock
        {
            Text = Loc.T("Shop_Balance"),
            Style = Nx("NxCaptionStyle"),
            FontFamily = NxFont,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        // Kept in a field so UpdateShopHeader can rewrite its inlines on every render without
        // rebuilding the header.
        _shopBalanceText = new TextBlock
        {
            FontFamily = NxFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 1, 0, 0)
        };
        wallet.Children.Add(_shopBalanceText);
        Grid.SetColumn(wallet, 1);
        titleRow.Children.Add(wallet);
        col.Children.Add(titleRow);

        var controlsRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition());
        controlsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        controlsRow.Children.Add(ShopSectionSwitcher());

        var search = ShopSearchBox();
        search.Margin = new Thickness(0, 0, 0, 3);
        Grid.SetColumn(search, 1);
        controlsRow.Children.Add(search);
        col.Children.Add(controlsRow);

        col.Children.Add(new Border { Height = 1, Background = NxBrush("NxDivider") });

        var filterRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        filterRow.ColumnDefinitions.Add(new ColumnDefinition());

        var segment = new Border
        {
            Background = NxBrush("NxInputBackground"),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(1),
            BorderBrush = NxBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1)
        };
        var segmentPanel = new StackPanel { Orientation = Orientation.Horizontal };
        // Cleared so the dictionary holds only this header's buttons, because UpdateShopHeader
        // walks it to set each button's Tag and Visibility.
        _shopFilterButtons.Clear();
        (ShopFilter Filter, string Key)[] filters =
        [
            (ShopFilter.All, "Shop_FilterAll"),
            (ShopFilter.Available, "Shop_FilterAvailable"),
            (ShopFilter.Owned, "Shop_FilterOwned")
        ];
        foreach (var (filter, key) in filters)
        {
            var button = new Button { Content = Loc.T(key), Style = Nx("NxSegmentStyle"), Height = 22 };
            // _shopSection is read when the button is clicked, not when it is built. So one set of
            // buttons serves both sections, and each section keeps its own filter value. Only the
            // content is re-rendered, not the header.
            button.Click += (_, _) =>
            {
                if (_shopSection == "skin") _skinShopFilter = filter;
                else _dinoShopFilter = filter;
                RenderShopSectionContent();
            };
            _shopFilterButtons[filter] = button;
            segmentPanel.Children.Add(button);
        }
        segment.Child = segmentPanel;
        filterRow.Children.Add(segment);

        _shopCountText = new TextBlock
        {
            Style = Nx("NxSecondaryStyle"),
            FontFamily = NxFont,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_shopCountText, 1);
        filterRow.Children.Add(_shopCountText);
        col.Children.Add(filterRow);

        return col;
    }

    private FrameworkElement ShopSectionSwitcher()
    {
        var switcher = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // Which sections appear depends on IsExtrasFeatureUsable(). The current section gets Tag
        // "Active" for the nav style.
        foreach (var (section, key) in ShopSections(IsExtrasFeatureUsable()))
        {
            var nav = new Button
            {
                Content = Loc.T(key),
                Style = Nx("NxNavItemStyle"),
                Tag = _shopSection == section ? "Active" : null,
                Margin = new Thickness(0, 0, 4, 0),
                Height = ShopRowPreviewSize
            };
            // The dino button alone gets a negative left margin, which pulls it 14 units to the
            // left.
            if (section == "dino") nav.Margin = new Thickness(-14, 0, 4, 0);
            nav.Click += (_, _) =>
            {
                // Clicking the section that is already active does nothing. Any other section
                // triggers a full RenderShop(false), because the switcher tags and filter buttons
                // depend on the section.
                if (_shopSection != section)
                {
                    _shopSection = section;
                    RenderShop(false);
                }
            };
            switcher.Children.Add(nav);
        }
        return switcher;
    }

    private Grid ShopSearchBox()
    {
        var grid = new Grid { Width = 230, VerticalAlignment = VerticalAlignment.Center };
        // The box starts with the stored query, so a rebuilt header keeps the search text. The
        // left padding of 28 leaves room for the icon placed at margin 10.
        var box = new TextBox { Text = _shopSearchQuery, Style = Nx("NxInputStyle"), Padding = new Thickness(28, 0, 8, 0), Height = 26, FontSize = 12 };
        var placeholder = new TextBlock
        {
            Text = Loc.T("Shop_SearchPlaceholder"),
            FontFamily = NxFont,
            FontSize = 12,
            Foreground = NxBrush("NxTextDisabled"),
            Margin = new Thickness(ShopRowPreviewSize, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The placeholder shows only when the box is empty and not keyboard-focused. This check
        // runs at build time and on each TextChanged.
        void refresh()
        {
            placeholder.Visibility = string.IsNullOrEmpty(box.Text) && !box.IsKeyboardFocused
                ? Visibility.Visible : Visibility.Collapsed;
        }
        refresh();
        box.TextChanged += (_, _) =>
        {
            refresh();
            // The query is stored trimmed, so " rex " filters the same as "rex" while the box
            // keeps the typed spaces. Every keystroke re-renders the section content.
            _shopSearchQuery = box.Text.Trim();
            RenderShopSectionContent();
        };
        grid.Children.Add(box);
        // The icon sits over the box's left padding. IsHitTestVisible is false so clicks on it
        // reach the text box.
        grid.Children.Add(new TextBlock
        {
            Text = "\uE721",
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            FontSize = 12,
            Foreground = NxBrush("NxTextMuted"),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });
        // Added last so it draws above the text box. Hit testing is off so it never takes focus or
        // clicks.
        grid.Children.Add(placeholder);
        return grid;
    }

    /// Header balance figure and result count ("N of M" when filtered); shows the refreshing
    /// caption while a reload is pending.
    private void UpdateShopHeader(int? shown, int? total, bool refreshing)
    {
        // Null until ShopHeader has built the header.
        if (_shopBalanceText is not null)
        {
            _shopBalanceText.Inlines.Clear();
            if (ShopBalance is { } balance)
            {
                var formatted = ShopPresentation.Points(balance, _wallet?.CurrencyLabel);
                // The formatted figure is split at its first space. For "1250 pts", split is 4, so
                // "1250" gets the large semibold style and " pts" (leading space included) is
                // drawn smaller and muted. If there is no space, or the space is at index 0, the
                // whole string becomes one run.
                var split = formatted.IndexOf(' ');
                _shopBalanceText.Inlines.Add(new Run(split > 0 ? formatted[..split] : formatted));
                if (split > 0)
                    _shopBalanceText.Inlines.Add(new Run(formatted[split..])
                    {
                        FontSize = 12.5,
                        FontWeight = FontWeights.Normal,
                        Foreground = NxBrush("NxTextMuted")
                    });
            }
            else
            {
                // When no balance is known, a muted dash stands in for the figure.
                _shopBalanceText.Inlines.Add(new Run("–") { Foreground = NxBrush("NxTextMuted") });
            }
        }
        // The filter segment reflects the filter of whichever section is showing.
        var activeFilter = _shopSection == "skin" ? _skinShopFilter : _dinoShopFilter;
        foreach (var (filter, button) in _shopFilterButtons)
        {
            button.Tag = filter == activeFilter ? "active" : null;
            // Owned is always hidden in non-skin sections. In the skin section it stays hidden
            // until the owned list has either loaded or failed, which matches the reset in
            // RenderShopSectionContent.
            button.Visibility = filter == ShopFilter.Owned && (_shopSection != "skin" || (_skinShopOwned is null && _skinShopOwnedError is null))
                ? Visibility.Collapsed : Visibility.Visible;
        }
        // Refreshing overrides the count. A null total gives an empty text. shown == total gives
        // the single form for 1, or Shop_Count otherwise, including 0 of 0. Otherwise it reads "N
        // of M", e.g. 3 of 10. Callers pass shown and total as both null or both set, which the
        // shown! relies on.
        if (_shopCountText is not null)
            _shopCountText.Text = refreshing
                ? Loc.T("Shop_Refreshing")
                : total is not null
                    ? shown == total
                        ? total == 1 ? Loc.T("Shop_CountOne") : Loc.F("Shop_Count", total.Value)
                        : Loc.F("Shop_CountFiltered", shown!.Value, total.Value)
                    : "";
    }

    private void RenderShopSectionContent()
    {
        // Only the first child of ContentRoot survives, and every section body is appended after
        // it.
        while (ContentRoot.Children.Count > 1)
        {
            ContentRoot.Children.RemoveAt(1);
        }
        // Recorded before any early return, so every path, fallbacks included, notes the wallet it
        // rendered for.
        _shopRenderedWalletKey = WalletKey;

        // If extras become unusable while selected, the section falls back to dino.
        // _shopHeaderRenderedFor is cleared so RenderShop rebuilds the header without the extras
        // entry.
        if (_shopSection == "extras" && !IsExtrasFeatureUsable())
        {
            _shopSection = "dino";
            _shopHeaderRenderedFor = null;
            RenderShop(false);
            return;
        }
        // With no API, extras falls through. skinSection is then false, and the not-connected
        // state below is shown.
        if (_shopSection == "extras" && App.AlvefenApi is not null)
        {
            RenderExtrasContent();
            return;
        }

        var skinSection = _shopSection == "skin";
        // An Owned filter with no owned data, neither loaded nor failed, is reset to All because
        // its button is hidden. The dino section never offers Owned, so it is always reset there.
        if (skinSection && _skinShopFilter == ShopFilter.Owned && _skinShopOwned is null && _skinShopOwnedError is null)
        {
            _skinShopFilter = ShopFilter.All;
        }
        if (!skinSection && _dinoShopFilter == ShopFilter.Owned) _dinoShopFilter = ShopFilter.All;
        if (App.AlvefenApi is null)
        {
            UpdateShopHeader(null, null, false);
            ContentRoot.Children.Add(ShopState("\uE871", Loc.T("Shop_NotConnected")));
            return;
        }
        if (skinSection && !IsSkinFeatureUsable())
        {
            UpdateShopHeader(null, null, false);
            ContentRoot.Children.Add(ShopState("\uE72E", Loc.T("Shop_DisabledSkin")));
            return;
        }

        var loading = skinSection ? _skinShopLoading : _dinoShopLoading;
        var error = skinSection ? _skinShopLastError : _dinoShopLastError;
        // Until a first successful response exists, an error card is shown only when no load is
        // running; otherwise a loading placeholder appears. Once data exists, the last success is
        // shown even during reloads and after failures.
        if (skinSection ? _skinShopLastSuccess is null : _dinoShopLastSuccess is null)
        {
            UpdateShopHeader(null, null, false);
            if (error is not null && !loading)
            {
                ContentRoot.Children.Add(ShopState("\uE7BA", Loc.T("Shop_UnavailableTitle"), AlvefenErrorText.Describe(error), true));
                return;
            }
            ContentRoot.Children.Add(ShopLoadingState());
            return;
        }

        if (skinSection) RenderSkinShop(_skinShopLastSuccess!, loading);
        else RenderDinoShop(_dinoShopLastSuccess!, loading);
        // A failed refresh over existing data adds a notice below the stale listing instead of
        // replacing it.
        if (!loading && error is not null)
            ContentRoot.Children.Add(ShopNotice(Loc.T("Shop_RefreshFailed")));
    }

    private void RenderDinoShop(DinoShopResponseDto shop, bool refreshing)
    {
        if (!shop.ProviderConfigured)
        {
            UpdateShopHeader(null, null, refreshing);
            ContentRoot.Children.Add(ShopState("\uE72E", Loc.T("Shop_DisabledDino")));
            return;
        }
        // An empty catalogue reports 0 of 0, which UpdateShopHeader shows through Shop_Count.
        if (shop.Dinos.Count == 0)
        {
            UpdateShopHeader(0, 0, refreshing);
            ContentRoot.Children.Add(ShopState("\uE7B8", Loc.T("Shop_EmptyDino")));
            return;
        }
        var balance = ShopBalance;
        // The balance is read once, so every item is filtered against the same figure.
        var matches = shop.Dinos.Where(d => ShopPresentation.MatchesDino(d, _shopSearchQuery, _dinoShopFilter, balance)).ToList();
        UpdateShopHeader(matches.Count, shop.Dinos.Count, refreshing);
        if (matches.Count == 0)
        {
            ContentRoot.Children.Add(ShopNoResults());
            return;
        }
        ContentRoot.Children.Add(IsExpandedView ? DinoShopExpanded(matches) : ShopGrid(matches.Select(DinoShopRow)));
    }

    private void RenderSkinShop(SkinShopResponseDto shop, bool refreshing)
    {
        if (!shop.ProviderConfigured)
        {
            UpdateShopHeader(null, null, refreshing);
            ContentRoot.Children.Add(ShopState("\uE72E", Loc.T("Shop_DisabledSkin")));
            return;
        }
        // The owned list is narrowed only by the search text. The section's filter does not apply
        // to it.
        var mine = (_skinShopOwned ?? Array.Empty<OwnedSkinDto>())
            .Where(s => ShopPresentation.MatchesOwnedSkin(s, _shopSearchQuery)).ToList();
        // Under Owned, only the owned block is drawn. Its count is matches over all owned skins,
        // e.g. 2 of 7, and the offer list is skipped entirely.
        if (_skinShopFilter == ShopFilter.Owned)
        {
            UpdateShopHeader(mine.Count, _skinShopOwned?.Count ?? 0, refreshing);
            RenderMySkins(mine, false);
            return;
        }
        // Under All, the owned block appears above the offer once the owned list has loaded or
        // failed. Under Available, it never appears.
        var showMine = _skinShopFilter == ShopFilter.All && (_skinShopOwned is not null || _skinShopOwnedError is not null);
        if (showMine) RenderMySkins(mine, true);

        // With an empty offer, any owned block already added stays on screen, but the header count
        // becomes 0 of 0.
        if (shop.Skins.Count == 0)
        {
            UpdateShopHeader(0, 0, refreshing);
            ContentRoot.Children.Add(ShopState("\uE790", Loc.T("Shop_EmptySkin")));
            return;
        }
        var balance = ShopBalance;
        // The owned ids are passed along with the balance, so the filter can take ownership into
        // account for offer items.
        var matches = shop.Skins.Where(s => ShopPresentation.MatchesSkin(s, _shopSearchQuery, _skinShopFilter, _skinShopOwnedIds, balance)).ToList();
        UpdateShopHeader(matches.Count, shop.Skins.Count, refreshing);
        // The offer heading is added only when an owned block sits above it to separate from.
        if (showMine) ContentRoot.Children.Add(ShopSectionHeading(Loc.T("Shop_OfferHeading"), null));
        if (matches.Count == 0)
        {
            ContentRoot.Children.Add(ShopNoResults());
            return;
        }
        ContentRoot.Children.Add(IsExpandedView ? SkinShopExpanded(matches) : ShopGrid(matches.Select(SkinShopRow)));
    }

    private void RenderMySkins(IReadOnlyList<OwnedSkinDto> mine, bool withHeading)
    {
        if (withHeading) ContentRoot.Children.Add(ShopSectionHeading(Loc.T("Shop_MySkins"), _skinShopOwned?.Count.ToString(Loc.Culture)));
        // An owned-list error with no earlier list shows an error card and stops. With an earlier
        // list, a notice is shown and the stale list still follows.
        if (_skinShopOwnedError is { } ownedError)
        {
            if (_skinShopOwned is null)
            {
                ContentRoot.Children.Add(ShopState("\uE72E", Loc.T("Shop_OwnedUnavailable"), AlvefenErrorText.Describe(ownedError), true));
                return;
            }
            ContentRoot.Children.Add(ShopNotice(Loc.T("Shop_OwnedRefreshFailed")));
        }
        // Still loading: no error yet and no list.
        if (_skinShopOwned is null)
        {
            ContentRoot.Children.Add(ShopLoadingState());
            return;
        }
        // Owning no skins gets its own message, distinct from a search that matches none of them.
        if (_skinShopOwned.Count == 0)
        {
            ContentRoot.Children.Add(ShopState("\uE72E", Loc.T("Shop_NoOwnedSkins")));
            return;
        }
        if (mine.Count == 0)
        {
            ContentRoot.Children.Add(ShopNoResults());
            return;
        }
        ContentRoot.Children.Add(ShopGrid(mine.Select(OwnedSkinRow)));
    }

    /// <summary>
    /// Builds a caption heading: the title upper-cased in the UI culture, followed by an optional
    /// muted count.
    /// </summary>
    private Border ShopSectionHeading(string title, string? count)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 10, 10, 2) };
        panel.Children.Add(new TextBlock
        {
            Text = title.ToUpper(Loc.Culture),
            Style = Nx("NxCaptionStyle"),
            FontFamily = NxFont,
            Foreground = NxBrush("NxTextSecondary")
        });
        // The offer heading passes null. My Skins passes null until the owned list has loaded, so
        // no count is shown then.
        if (count is not null)
            panel.Children.Add(new TextBlock
            {
                Text = "  " + count,
                Style = Nx("NxCaptionStyle"),
                FontFamily = NxFont,
                Foreground = NxBrush("NxTextMuted")
            });
        return new Border { Child = panel };
    }
}
