/*
 * Builds the expanded shop view: a tray of clickable tiles plus one enlarged detail card for the
 * dino and skin sections, and the card list for the Extras section. The dino and skin builders
 * each take the id returned by SelectedOrFirst from _shopSelectedId, give each offer a ShopTile
 * wired to SelectShopOffer, and build a ShopDetail only for the offer matching that id before
 * handing both to ExpandedShopBoard. Tiles and detail read the shared wallet, balance and
 * owned-skin lookups, so both show the same state and price. RenderExtrasContent works from the
 * last successful Extras snapshot and appends its blocks to ContentRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Alvefen.Contracts;
using Alvefen.Overlay.Expanded;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// The expanded session's signature move (premium item 5): the model tray stays as a
    /// filmstrip and the selected item's name, image, price and action enlarge in place — the
    /// same selection state drives both. Always happens after a click, so nothing layout-shifts
    /// under the pointer: the user intent being affirmed is "select this one".
    /// </summary>
    private Border ShopTile(
        string automationId, System.Windows.Media.ImageSource? image, string? species, string title, string? subtitle, string? meta,
        UIElement stateBadge, double? price, bool selected, Action select)
    {
        // Tile layout from top to bottom: a 110-sized preview, the trimmed title, optional
        // subtitle and meta rows, then the badge-and-price footer.
        var stack = new StackPanel();
        // When species is null the title is passed as the preview's name instead, so the preview
        // call always gets a non-null string.
        stack.Children.Add(Xui.DinoPreview(image, species ?? title, 110));
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = NxFont,
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            ToolTip = title,
        });
        // Null or whitespace subtitles and meta lines add no row, so tiles with less text are
        // shorter instead of showing blank gaps.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            stack.Children.Add(ProductMeta(subtitle, secondary: true));
        }
        if (!string.IsNullOrWhiteSpace(meta))
        {
            stack.Children.Add(ProductMeta(meta, secondary: false));
        }

        // The price and state stay on the tile too (CM003): the sizable item detail below
        // repeats them, but glancing the tray still shows state and cost.
        var footer = new Grid { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // The star column gives the state badge the remaining width, and the Auto column sizes to
        // the price text so it stays right-aligned.
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        footer.Children.Add(stateBadge);
        // A null price shows the localized "unknown" text instead of a number; the currency label
        // may be null when no wallet is loaded.
        var priceText = new TextBlock
        {
            Text = price is { } value ? ShopPresentation.Points(value, _wallet?.CurrencyLabel) : Loc.T("Shop_PriceUnknown"),
            FontFamily = NxFont,
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        Grid.SetColumn(priceText, 1);
        footer.Children.Add(priceText);
        stack.Children.Add(footer);

        // The idle brush is kept in a local so MouseLeave can restore exactly the brush the tile
        // started with.
        var idle = NxBrush("NxExpandedEdge");
        var card = new Border
        {
            Child = stack,
            Padding = new System.Windows.Thickness(10),
            Margin = new System.Windows.Thickness(4),
            CornerRadius = new System.Windows.CornerRadius(12),
            Cursor = Cursors.Hand,
            Background = NxBrush(selected ? "NxExpandedCardRaised" : "NxExpandedCard"),
            BorderThickness = new System.Windows.Thickness(selected ? 1.5 : 1),
            BorderBrush = selected ? NxBrush("NxAccent") : idle,
        };
        // Hover handlers are attached only to unselected tiles; a selected tile keeps its accent
        // border, which MouseLeave would otherwise reset to the idle brush.
        if (!selected)
        {
            card.MouseEnter += (_, _) => card.BorderBrush = NxBrush("NxAccent");
            card.MouseLeave += (_, _) => card.BorderBrush = idle;
        }
        // A click runs the select callback supplied by the section builder, which passes that
        // offer's section and id to SelectShopOffer.
        card.MouseLeftButtonUp += (_, _) => select();
        // The caller supplies a per-offer automation id, such as "ShopDino_" plus the offer id, so
        // UI automation can find each tile.
        AutomationProperties.SetAutomationId(card, automationId);
        return card;
    }

    /// <summary>
    /// Builds the enlarged card for the selected offer; a supplied preview replaces the default
    /// 220-sized dino preview.
    /// </summary>
    private Border ShopDetail(
        System.Windows.Media.ImageSource? image, string? species, string title, IEnumerable<string> lines, IEnumerable<UIElement> extras,
        double? price, Grid action, FrameworkElement? preview = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(preview ?? Xui.DinoPreview(image, species ?? title, 220));
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = NxFont,
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            Margin = new System.Windows.Thickness(0, 12, 0, 2),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        // Whitespace lines are filtered out here, so callers can pass a null skin name or empty
        // meta without getting an empty row.
        foreach (var line in lines.Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            stack.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = NxFont,
                FontSize = 12,
                Foreground = NxBrush("NxTextSecondary"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            });
        }
        // Badges and chips wrap onto extra lines; the panel is only added when it has at least one
        // child, so an empty list leaves no stray margin.
        var chips = new WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        foreach (var extra in extras)
        {
            chips.Children.Add(extra);
        }
        if (chips.Children.Count > 0)
        {
            stack.Children.Add(chips);
        }
        // ShopPresentation.PriceLines gets the price, the current balance and the currency label,
        // and each line it returns becomes its own row.
        foreach (var line in ShopPresentation.PriceLines(price, ShopBalance, _wallet?.CurrencyLabel))
        {
            stack.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = NxFont,
                FontSize = 12,
                Foreground = NxBrush("NxTextPrimary"),
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
            });
        }
        // The caller's action grid is changed in place: its alignment and margin are overwritten
        // before it is added under the price rows.
        action.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        action.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        stack.Children.Add(action);
        // Every detail card gets the same automation id, which matches the single detail card that
        // ExpandedShopBoard receives.
        var card = Xui.Card(null, stack);
        AutomationProperties.SetAutomationId(card, "ShopDetail");
        return card;
    }

    // === Shop content per section ===

    private FrameworkElement DinoShopExpanded(IReadOnlyList<ShopDinoDto> dinos)
    {
        // Every tile and the detail card use this one selection value, so only one tile is drawn
        // as selected.
        var selectedId = SelectedOrFirst(_shopSelectedId, "dino", dinos.Select(d => d.ShopDinoId).ToList());
        // The balance is read once so that every tile state and the detail state are judged
        // against the same figure.
        var balance = ShopBalance;
        // Dino tiles have no subtitle; the title falls back to "Dino" when the species is null.
        var borders = dinos.Select(dino => ShopTile(
            "ShopDino_" + dino.ShopDinoId,
            DinoImage(dino.Species),
            dino.Species,
            dino.Species ?? "Dino",
            null,
            ShopPresentation.DinoMeta(dino),
            StateBadge(ShopPresentation.DinoState(dino, balance)),
            dino.Price,
            string.Equals(dino.ShopDinoId, selectedId, System.StringComparison.Ordinal),
            () => SelectShopOffer("dino", dino.ShopDinoId))).ToList();
        // Detail stays null when no offer matches the selected id, for example when the list is
        // empty, and the board then gets only tiles.
        FrameworkElement? detail = null;
        var selected = dinos.FirstOrDefault(dino => string.Equals(dino.ShopDinoId, selectedId, System.StringComparison.Ordinal));
        if (selected is not null)
        {
            var title = selected.Species ?? "Dino";
            var selectedState = ShopPresentation.DinoState(selected, balance);
            var dinoBadges = new List<UIElement>
            {
                StateBadge(selectedState),
            };
            // PlayerSold is compared with true, so a null value counts as not player-sold and adds
            // no badge.
            if (selected.PlayerSold == true)
            {
                dinoBadges.Add(NeutralBadge(Loc.T("Shop_PlayerOffer")));
            }
            // Null MutationNames adds no chips; each name is converted with
            // MutationNameText.Display before it becomes a chip.
            dinoBadges.AddRange((selected.MutationNames ?? System.Array.Empty<string>())
                .Select(name => InfoChip(MutationNameText.Display(name))));
            // The purchase is passed to BuyAsync as a delegate that calls the dino buy endpoint
            // and returns only the result's Error; the true flag marks it as a dino purchase,
            // while the skin path passes false.
            var dinoAction = PriceAndAction(selected.ShopDinoId, selected.Price, selectedState, () => BuyAsync(selected.ShopDinoId, title, selected.Price, true,
                async () => (await App.AlvefenApi.BuyDinoAsync(selected.ShopDinoId, CancellationToken.None)).Error));
            // The fallback title is used for the image lookup, the species and the heading alike,
            // so a null species loads DinoImage("Dino").
            detail = ShopDetail(DinoImage(title),
                title, title,
                new[] { ShopPresentation.DinoMeta(selected) },
                dinoBadges,
                selected.Price,
                dinoAction);
        }
        return ExpandedShopBoard(borders, detail);
    }

    private FrameworkElement SkinShopExpanded(IReadOnlyList<ShopSkinDto> skins)
    {
        // Same selection pattern as the dino section, under the "skin" key.
        var selectedId = SelectedOrFirst(_shopSelectedId, "skin", skins.Select(s => s.ShopSkinId).ToList());
        var balance = ShopBalance;
        var borders = skins.Select(skin =>
        {
            // SkinTitle splits the skin into a species heading and a name used as the subtitle.
            var (species, name) = ShopPresentation.SkinTitle(skin);
            var state = ShopPresentation.SkinState(skin, _skinShopOwnedIds, balance);
            OwnedSkinDto? owned = null;
            // When the owned-skin dictionary is null, or the skin is not in it, owned stays null.
            _skinShopOwnedById?.TryGetValue(skin.ShopSkinId, out owned);
            // Owned skins show OwnedBadge with the owned record, which may be null; every other
            // state uses the plain state badge.
            UIElement skinStateBadge = state == ShopItemState.Owned ? OwnedBadge(owned) : StateBadge(state);
            return ShopTile(
                "ShopSkin_" + skin.ShopSkinId,
                SkinPicture(skin), skin.Species, species, name,
                ShopPresentation.SkinMeta(skin),
                skinStateBadge, skin.Price,
                string.Equals(skin.ShopSkinId, selectedId, System.StringComparison.Ordinal),
                () => SelectShopOffer("skin", skin.ShopSkinId));
        }).ToList();
        FrameworkElement? detail = null;
        var selected = skins.FirstOrDefault(skin => string.Equals(skin.ShopSkinId, selectedId, System.StringComparison.Ordinal));
        if (selected is not null)
        {
            var (species, name) = ShopPresentation.SkinTitle(selected);
            // The display name is the trimmed skin Name, or the SkinTitle species when Name is
            // blank; it labels the purchase and the owned-skin button.
            var display = string.IsNullOrWhiteSpace(selected.Name) ? species : selected.Name.Trim();
            var state = ShopPresentation.SkinState(selected, _skinShopOwnedIds, balance);
            OwnedSkinDto? owned = null;
            _skinShopOwnedById?.TryGetValue(selected.ShopSkinId, out owned);
            var skinBadges = new List<UIElement>
            {
                state == ShopItemState.Owned ? OwnedBadge(owned) : StateBadge(state),
            };
            if (!string.IsNullOrWhiteSpace(selected.Category))
            {
                skinBadges.Add(NeutralBadge(selected.Category));
            }
            // The editor's saved colour swatches, when the account has that skin with custom
            // colours — the same swatches the editor shows, so the two always agree.
            if (OwnedSkinPalette(owned?.Colors) is { } skinPalette)
            {
                skinBadges.Add(skinPalette);
            }
            // The last argument supplies OwnedSkinButton only in the Owned state; all other states
            // pass null.
            var skinAction = PriceAndAction(
                selected.ShopSkinId, selected.Price, state,
                () => BuyAsync(selected.ShopSkinId, display, selected.Price, false,
                    async () => (await App.AlvefenApi.BuySkinAsync(selected.ShopSkinId, CancellationToken.None)).Error),
                state == ShopItemState.Owned ? OwnedSkinButton(owned, display) : null);
            // Skins pass SkinPreviewBlock as the preview, so the detail does not use the default
            // dino image; the name and meta become the text lines.
            detail = ShopDetail(
                SkinPicture(selected),
                selected.Species, species,
                new[] { name, ShopPresentation.SkinMeta(selected) },
                skinBadges,
                selected.Price,
                skinAction,
                SkinPreviewBlock(selected));
        }
        return ExpandedShopBoard(borders, detail);
    }

    /// <summary>
    /// The picture a skin tile/detail preview shows: the dino it belongs to, or nothing for an
    /// "every dino" skin.
    /// </summary>
    private static System.Windows.Media.ImageSource? SkinPicture(ShopSkinDto skin)
        => skin.AllSpecies != true && !string.IsNullOrWhiteSpace(skin.Species) ? DinoImage(skin.Species) : null;

    // === Extras Online (small live-commerce layer, website-gated) ===

    /// <summary>
    /// Internal: the premium preview drives which sections show, so it needs the same gate —
    /// and the same section builder — the session uses, keeping the two paths in lockstep.
    /// </summary>
    internal static bool IsExtrasFeatureUsable()
        => OverlayFeatureRegistry.Current.Has("extras");

    /// <summary>
    /// The shop sections available to this launch, in display order — a pure function so the
    /// premium preview can prove the Extras section appears only when the backend feature is on.
    /// </summary>
    internal static IReadOnlyList<(string Section, string LabelKey)> ShopSections(bool extrasUsable)
        => extrasUsable
            ? new[] { ("dino", "Shop_TabDino"), ("skin", "Shop_TabSkin"), ("extras", "Shop_TabExtras") }
            : new[] { ("dino", "Shop_TabDino"), ("skin", "Shop_TabSkin") };

    /// <summary>
    /// Clears nothing itself and only appends to ContentRoot, in a fixed order: the feature gate,
    /// then loading or error, then the header count, dino line, notices, empty or no-result states,
    /// and finally the category grids.
    /// </summary>
    private void RenderExtrasContent()
    {
        // Filters are paused in this section; hide their buttons first.
        foreach (var button in _shopFilterButtons.Values)
        {
            // The filter buttons are collapsed before any early return, so every outcome of this
            // section hides them.
            button.Visibility = System.Windows.Visibility.Collapsed;
        }
        if (!IsExtrasFeatureUsable())
        {
            // Null counts and a false loading flag leave the header without a result count while
            // the feature is off.
            UpdateShopHeader(null, null, false);
            ContentRoot.Children.Add(ShopState("\uE719", Loc.T("Extras_Disabled"), null));
            return;
        }
        // Only the last successful snapshot is rendered, so earlier data stays visible if a later
        // load failed.
        var shop = _extrasLastSuccess;
        if (shop == null)
        {
            UpdateShopHeader(null, null, false);
            // The error card with a retry button appears only when an error is stored and no load
            // is running; otherwise the loading placeholder is shown.
            ContentRoot.Children.Add(_extrasLastError != null && !_extrasLoading
                ? ShopState("\uE719", Loc.T("Shop_UnavailableTitle"), AlvefenErrorText.Describe(_extrasLastError), retry: true)
                : ShopLoadingState());
            return;
        }
        // An empty trimmed query keeps every offer; otherwise the title or description must
        // contain it, ignoring case in the current culture. For example, " saddle " becomes
        // "saddle" and matches "Saddle Pack". The with-copies leave the snapshot's own lists
        // unfiltered.
        var query = _shopSearchQuery.Trim();
        var categories = shop.Categories
            .Select(c => c with
            {
                Offers = c.Offers.Where(o => query.Length == 0
                    || o.Title.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
                    || o.Description.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)).ToList(),
            })
            .ToList();
        // The total counts the unfiltered offers and the shown count counts the filtered ones; 12
        // offers with 3 matches pass 3 and 12 to the header.
        var total = shop.Categories.Sum(c => c.Offers.Count);
        var shown = categories.Sum(c => c.Offers.Count);
        UpdateShopHeader(shown, total, _extrasLoading);

        // When offline the offline text wins; otherwise the growth fraction goes through
        // VitalPercent to a whole percent, with 0 used when that returns null, and the no-dino
        // text appears when Dino is null.
        var dinoLine = !shop.Online ? Loc.T("Extras_Offline")
            : shop.Dino is { } dino ? Loc.F("Extras_YourDino", dino.Species, VitalPercent.Whole(VitalPercent.OfFraction(dino.Growth, "extras.growth")) ?? 0)
            : Loc.T("Extras_NoDino");
        ContentRoot.Children.Add(new TextBlock
        {
            Text = dinoLine,
            Style = Nx("NxSecondaryStyle"),
            FontFamily = NxFont,
            FontSize = 11.5,
            Margin = new System.Windows.Thickness(8, 6, 8, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });

        if (!string.IsNullOrWhiteSpace(shop.Notice))
        {
            ContentRoot.Children.Add(ShopNotice(shop.Notice));
        }
        // Website readiness is checked once and then used for both the login notice and every
        // ExtrasCard.
        var websiteReady = IsPlayerWebsiteReadyForExtras();
        // The login notice only appears when there are offers it would affect, that is, when the
        // shop is ready with at least one offer.
        if (!websiteReady && shop.Ready && total > 0)
        {
            ContentRoot.Children.Add(ShopNotice(Alvefen.Contracts.ExtrasReason.Text("extras_website_login")));
        }
        // A shop that is not ready, or has zero offers before filtering, shows the empty state and
        // never reaches the search check.
        if (!shop.Ready || total == 0)
        {
            ContentRoot.Children.Add(ShopState("\uE719", Loc.T("Extras_Empty"), null));
            return;
        }
        // The section is genuinely loaded but the current search hides everything —
        // say so rather than rendering bare category headers over empty grids (premium UX plan).
        if (total > 0 && shown == 0)
        {
            ContentRoot.Children.Add(ShopNoResults());
            return;
        }
        // Categories whose offers were all filtered out are skipped, so headings appear only above
        // non-empty grids.
        foreach (var category in categories.Where(c => c.Offers.Count > 0))
        {
            var heading = new StackPanel { Margin = new System.Windows.Thickness(8, 8, 8, 0) };
            heading.Children.Add(new TextBlock { Text = category.Title, Style = Nx("NxSectionTitleStyle"), FontFamily = NxFont });
            if (!string.IsNullOrWhiteSpace(category.Note))
            {
                heading.Children.Add(new TextBlock
                {
                    Text = category.Note,
                    Style = Nx("NxHelpStyle"),
                    FontFamily = NxFont,
                    FontSize = 11,
                    Margin = new System.Windows.Thickness(0, 1, 0, 0),
                });
            }
            ContentRoot.Children.Add(heading);
            // Each remaining offer becomes an ExtrasCard, which gets the player's current dino,
            // possibly null, and the website-ready flag.
            ContentRoot.Children.Add(ShopGrid(category.Offers.Select(o => ExtrasCard(o, shop.Dino, websiteReady))));
        }
    }
}
