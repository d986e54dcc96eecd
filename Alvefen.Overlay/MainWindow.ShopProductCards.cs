/*
 * Builds the WPF elements that show shop listings in the overlay window: dino offers, skin offers
 * and skins the player already owns. Every listing is a three-column grid (preview, text stack,
 * action) wrapped in a bordered card. The compact view uses ShopSlimRow and moves the details into
 * a tooltip, while the expanded view lays out a full card. Buttons read the shared _shopBuyingId
 * and _actionInFlight fields only when they are built, so rows must be rebuilt to show a new busy
 * or enabled state. Purchase clicks go through CommitPurchaseAsync to a buy delegate supplied by
 * the caller, and owned skins get an apply button instead of a buy button.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Picks the compact row or the full card from IsExpandedView. Both paths use the same display
    /// name and the same button logic from OwnedSkinButton.
    /// </summary>
    private Border OwnedSkinRow(OwnedSkinDto skin)
    {
        // The name falls back from the trimmed Name to the trimmed Species, then to a localized
        // generic label. For example, Name "  " with Species " Rex " gives "Rex".
        var name = !string.IsNullOrWhiteSpace(skin.Name) ? skin.Name.Trim() : skin.Species?.Trim() ?? Loc.T("Shop_Skin");
        if (!IsExpandedView)
        {
            // The compact path overrides the margin and height that OwnedSkinButton sets, so the
            // button fits the shorter row.
            var button = OwnedSkinButton(skin, name);
            button.Margin = new Thickness(0);
            button.Height = 24;
            button.MinWidth = 72;
            // When Species is blank, no image is looked up and ProductPreview shows the icon glyph
            // instead.
            var skinImage = ProductPreview(string.IsNullOrWhiteSpace(skin.Species) ? null : DinoImage(skin.Species), null, ShopRowPreviewSize, "\uE72E");
            // The species is passed both as the meta line and as the only tooltip detail. The
            // palette may be null, and ShopSlimRow then leaves it out.
            return ShopSlimRow(skinImage, name, skin.Species?.Trim(), [skin.Species?.Trim()], button, OwnedBadge(skin), OwnedSkinPalette(skin.Colors));
        }

        // The expanded card puts the preview in column 0, the text stack in column 1 and the
        // button in column 2.
        var grid = ProductGrid();
        grid.Children.Add(ProductPreview(string.IsNullOrWhiteSpace(skin.Species) ? null : DinoImage(skin.Species), null, ShopPreviewSize, "\uE72E"));
        var text = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(ProductName(name));
        if (!string.IsNullOrWhiteSpace(skin.Species))
            text.Children.Add(ProductMeta(skin.Species.Trim(), secondary: true));
        // The palette is null only when the color dictionary is null or empty, so the palette row
        // is simply skipped in that case.
        var palette = OwnedSkinPalette(skin.Colors);
        if (palette is not null)
            text.Children.Add(palette);
        var badges = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        badges.Children.Add(OwnedBadge(skin));
        text.Children.Add(badges);
        // The text sits in the star-sized middle column, so long names trim with an ellipsis
        // instead of pushing the button out of view.
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var button2 = OwnedSkinButton(skin, name);
        button2.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button2, 2);
        grid.Children.Add(button2);
        return ProductCard(grid);
    }

    /// <summary>
    /// Shows a success-colored "active" badge when ShopPresentation.OwnedAction reports Active.
    /// Every other case gets the generic Owned state badge.
    /// </summary>
    private Border OwnedBadge(OwnedSkinDto owned)
    {
        if (ShopPresentation.OwnedAction(owned) == OwnedSkinAction.Active)
            return Badge(Loc.T("Shop_StateActive"), NxBrush("NxSuccess"), NxBrush("NxSuccessSoft"), Brushes.Transparent);
        return StateBadge(ShopItemState.Owned);
    }

    /// <summary>
    /// The label, enabled state and click handler are fixed when the button is built. Later changes
    /// to _shopBuyingId or _actionInFlight need a rebuild before the button reflects them.
    /// </summary>
    private Button OwnedSkinButton(OwnedSkinDto owned, string name)
    {
        var button = new Button
        {
            Height = 26,
            MinWidth = 84,
            FontSize = 12,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Style = Nx("NxSecondaryButtonStyle")
        };
        switch (ShopPresentation.OwnedAction(owned))
        {
            case OwnedSkinAction.Apply:
                // The busy check compares _shopBuyingId against the prefixed ApplyKey, so applying
                // preset "x" is not confused with buying a product whose id is "x".
                var applying = _shopBuyingId == ApplyKey(owned.PresetId);
                button.Content = applying ? Loc.T("Shop_Applying") : Loc.T("Shop_Apply");
                // The button is disabled while this apply runs or while any other action is in
                // flight.
                button.IsEnabled = !applying && !_actionInFlight;
                button.Click += async (_, _) => await ApplyOwnedSkinFromShopAsync(owned, name);
                break;
            case OwnedSkinAction.Active:
                button.Content = Loc.T("Shop_StateActive");
                button.IsEnabled = false;
                break;
            // Any other action value shows a non-clickable owned label.
            default:
                button.Content = Loc.T("Shop_OwnedAction");
                button.IsEnabled = false;
                break;
        }
        return button;
    }

    /// <summary>
    /// The "apply:" prefix keeps apply keys apart from the raw product ids that purchase buttons
    /// compare against _shopBuyingId. For example, preset "p1" gives "apply:p1".
    /// </summary>
    private static string ApplyKey(string presetId) => $"apply:{presetId}";

    /// <summary>
    /// Returns null when there are no colors, so callers can skip the palette row entirely.
    /// </summary>
    private StackPanel? OwnedSkinPalette(IReadOnlyDictionary<string, string?>? colors)
    {
        if (colors is null || colors.Count == 0) return null;
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Only the dictionary values are drawn; the keys are ignored. Take(8) caps the row at
        // eight swatches.
        foreach (var hex in colors.Values.Take(8))
        {
            // BrushConverter throws on strings it cannot parse. The catch drops only that one
            // swatch and keeps the rest.
            try
            {
                panel.Children.Add(new Border
                {
                    Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 4, 0),
                    BorderBrush = NxBrush("NxBorderStrong"), BorderThickness = new Thickness(1),
                    Background = (Brush)new BrushConverter().ConvertFromString(hex)!, ToolTip = hex
                });
            }
            catch { /* skip malformed hex */ }
        }
        // The panel can come back empty but not null, which happens when every value failed to
        // parse.
        return panel;
    }
    /// <summary>
    /// Wraps the given cards in a UniformGrid whose column count depends on the width available.
    /// </summary>
    private System.Windows.Controls.Primitives.UniformGrid ShopGrid(IEnumerable<Border> cards)
    {
        // ViewportWidth is 0 before the first layout pass. The code then falls back to
        // ActualWidth, and to a fixed 900 when both are 0.
        var available = MainScroll.ViewportWidth > 0 ? MainScroll.ViewportWidth : MainScroll.ActualWidth;
        // The stack gap is subtracted so the columns are computed from the width actually left for
        // cards.
        var usable = available > 0 ? available - WidgetStackGap : 900;
        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = IsExpandedView ? ExpandedShopLayout.ExtrasColumns(usable) : ShopColumns(usable),
            Margin = new Thickness(5, 4, 5, 4),
            VerticalAlignment = VerticalAlignment.Top
        };
        foreach (var cardElement in cards)
            grid.Children.Add(cardElement);
        return grid;
    }

    /// <summary>
    /// The title falls back to "Dino" when Species is empty, so title[..1] below always has at
    /// least one character.
    /// </summary>
    private Border DinoShopRow(ShopDinoDto dino)
    {
        var title = string.IsNullOrEmpty(dino.Species) ? "Dino" : dino.Species;
        var state = ShopPresentation.DinoState(dino, ShopBalance);
        var speciesLine = ShopPresentation.DinoMeta(dino);
        var details = new List<string?> { speciesLine };
        var mutations = dino.MutationCount;
        // Mutation names take precedence. They are joined into one detail line, and the count is
        // replaced by the list length so the compact line matches the names shown.
        if (dino.MutationNames is { Count: > 0 })
        {
            details.Add(string.Join(", ", dino.MutationNames.Select(MutationNameText.Display)));
            mutations = dino.MutationNames.Count;
        }
        else if (dino.MutationCount > 0 && (dino.MutationNames is null || dino.MutationNames.Count == 0))
        {
            // When there are no names and only a count, a localized count line is shown instead.
            details.Add(Loc.F("Shop_Mutations", dino.MutationCount));
        }
        details.Add(ShopStateText(state));
        if (dino.PlayerSold == true) details.Add(Loc.T("Shop_PlayerOffer"));
        // For example, names ["A","B"] with MutationCount 5 show a count of 2 in the compact line.
        // With no names and a count of 0, the line is null and SlimLine omits it.
        var mutationLine = mutations > 0 ? Loc.F("Shop_Mutations", mutations) : null;
        // The monogram is the first letter of the title in upper case. It is shown only when
        // DinoImage returns null, because ProductPreview prefers an image.
        var image = ProductPreview(DinoImage(title), title[..1].ToUpperInvariant(), ShopRowPreviewSize, "");
        // The delegate captures this dino's id, title and price. BuyAsync gets a callback that
        // calls the API with CancellationToken.None and returns the result's Error.
        var action = PriceAndAction(dino.ShopDinoId, dino.Price, state,
            () => BuyAsync(dino.ShopDinoId, title, dino.Price, isDino: true,
                async () => (await App.AlvefenApi.BuyDinoAsync(dino.ShopDinoId, CancellationToken.None)).Error), slim: true);
        // SlimLine combines the species line with the mutation line, which is null when there are
        // no mutations.
        var meta = ShopPresentation.SlimLine([speciesLine, mutationLine]);
        return ShopSlimRow(image, title, meta, details, action,
            dino.PlayerSold == true ? NeutralBadge(Loc.T("Shop_PlayerOffer")) : null);
    }

    private Border SkinShopRow(ShopSkinDto skin)
    {
        var (title, meta) = ShopPresentation.SkinTitle(skin);
        var name = string.IsNullOrWhiteSpace(skin.Name) ? title : skin.Name.Trim();
        // The state comes from the set of owned ids and the current balance, and it decides both
        // the badge and which button is shown.
        var state = ShopPresentation.SkinState(skin, _skinShopOwnedIds, ShopBalance);
        // No image is shown when the skin applies to all species or has no species, so the preview
        // falls back to the glyph.
        var image = skin.AllSpecies != true && !string.IsNullOrWhiteSpace(skin.Species)
            ? DinoImage(skin.Species)
            : null;
        var icon = ProductPreview(image, null, ShopRowPreviewSize, "\uE790");
        var secondary = ShopPresentation.SkinMeta(skin);
        var details = new List<string?> { skin.Category?.Trim() ?? "", meta, secondary, ShopStateText(state) };
        // The owned entry is looked up by shop skin id. It is null when the dictionary itself is
        // null or has no entry for this id.
        var owned = _skinShopOwnedById?.GetValueOrDefault(skin.ShopSkinId);
        // When the state is Owned, the button from OwnedSkinButton is passed as ownedAction, so
        // PriceAndAction shows it in place of a buy button.
        var action = PriceAndAction(skin.ShopSkinId, skin.Price, state,
            () => BuyAsync(skin.ShopSkinId, name, skin.Price, isDino: false,
                async () => (await App.AlvefenApi.BuySkinAsync(skin.ShopSkinId, CancellationToken.None)).Error),
            state == ShopItemState.Owned ? OwnedSkinButton(owned!, name) : null, slim: true);
        var slimMeta = ShopPresentation.SlimLine([meta, skin.Category?.Trim()]);
        var ownedBadge = state == ShopItemState.Owned ? OwnedBadge(owned!) : null;
        // The palette appears only when an owned entry exists and has colors.
        var palette = OwnedSkinPalette(owned?.Colors);
        return ShopSlimRow(icon, title, slimMeta, details, action, ownedBadge, palette);
    }

    /// <summary>
    /// Builds the compact row layout: a badge docked to the right of the title, an optional meta
    /// line and extra element, and the action in the right column. The details appear only in the
    /// tooltip.
    /// </summary>
    private Border ShopSlimRow(FrameworkElement preview, string name, string? line,
        IEnumerable<string?> details, FrameworkElement action, Border? badge = null,
        FrameworkElement? extra = null)
    {
        var grid = ProductGrid();
        grid.Children.Add(preview);

        var text = new StackPanel { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };

        var title = new DockPanel();
        // The badge is added before the name because a DockPanel's last child fills the remaining
        // space. Docking the badge right first leaves the rest of the width to the name.
        if (badge is not null)
        {
            badge.Margin = new Thickness(6, 0, 0, 0);
            badge.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            DockPanel.SetDock(badge, System.Windows.Controls.Dock.Right);
            title.Children.Add(badge);
        }
        var titleText = ProductName(name);
        titleText.FontSize = 12.5;
        title.Children.Add(titleText);
        text.Children.Add(title);

        // A blank line is skipped entirely instead of adding an empty TextBlock.
        if (!string.IsNullOrWhiteSpace(line))
        {
            var meta = ProductMeta(line);
            meta.FontSize = 10.5;
            meta.Margin = new Thickness(0);
            text.Children.Add(meta);
        }
        if (extra is not null)
        {
            extra.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(extra);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        action.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(action, 2);
        grid.Children.Add(action);

        // The text and the preview share one tooltip object; the action column gets none.
        var tooltip = ShopPresentation.DetailsTooltip(name, details);
        text.ToolTip = tooltip;
        preview.ToolTip = tooltip;
        // The ProductCard defaults are tightened for the compact row. MinHeight 0 removes the
        // card's 70-pixel minimum.
        var card = ProductCard(grid);
        card.MinHeight = 0;
        card.Padding = new Thickness(6, 4, 8, 4);
        card.Margin = new Thickness(3, 2, 3, 2);
        card.CornerRadius = new CornerRadius(7);
        return card;
    }

    /// <summary>
    /// Any state other than Owned and NotEnoughPoints reads as available.
    /// </summary>
    private static string ShopStateText(ShopItemState state) => state switch
    {
        ShopItemState.Owned => Loc.T("Shop_StateOwned"),
        ShopItemState.NotEnoughPoints => Loc.T("Shop_StateNotEnough"),
        _ => Loc.T("Shop_StateAvailable")
    };

    /// <summary>
    /// The columns are Auto, star and Auto, so the preview and the action size to their content and
    /// the middle column takes what remains.
    /// </summary>
    private static Grid ProductGrid()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return grid;
    }

    /// <summary>
    /// The hover handlers swap the border brush on enter and restore the subtle brush on leave.
    /// </summary>
    private Border ProductCard(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            Background = NxBrush("NxSurfaceRaised"),
            BorderBrush = NxBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(3),
            MinHeight = 70
        };
        card.MouseEnter += (_, _) => card.BorderBrush = NxBrush("NxBorderStrong");
        card.MouseLeave += (_, _) => card.BorderBrush = NxBrush("NxBorderSubtle");
        return card;
    }

    /// <summary>
    /// Content is chosen in a fixed order: the image if present, otherwise the icon-font glyph when
    /// there is no monogram, otherwise the monogram text.
    /// </summary>
    private Border ProductPreview(ImageSource? image, string? monogram, double size, string glyph = "")
    {
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            Background = NxBrush("NxCardBackgroundAlt"),
            BorderBrush = NxBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ClipToBounds = true
        };
        FrameworkElement content;
        if (image is not null)
        {
            content = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
        }
        else if (monogram is null)
        {
            content = new TextBlock
            {
                Text = glyph, FontFamily = (FontFamily)FindResource("NxIconFont"), FontSize = 17,
                Foreground = NxBrush("NxTextMuted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }
        else
        {
            content = new TextBlock
            {
                Text = monogram, FontFamily = NxFont, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = NxBrush("NxTextMuted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }
        border.Child = content;
        return border;
    }

    /// <summary>
    /// The tooltip repeats the text so a name trimmed by the ellipsis can still be read in full.
    /// </summary>
    private TextBlock ProductName(string text) => new()
    {
        Text = text, FontFamily = NxFont, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
        Foreground = NxBrush("NxTextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis,
        ToolTip = text
    };

    private TextBlock ProductMeta(string text, bool secondary = false) => new()
    {
        Text = text, FontFamily = NxFont, FontSize = PlayerMapLabelSize,
        Foreground = NxBrush(secondary ? "NxTextSecondary" : "NxTextMuted"),
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, 1, 0, 0),
        ToolTip = text
    };

    /// <summary>
    /// In slim mode there are two Auto columns, with the price on the left and the button on the
    /// right. Otherwise there are three rows: the price at the top, a stretching middle row, and
    /// the button at the bottom.
    /// </summary>
    private Grid PriceAndAction(string productId, double? price, ShopItemState state,
        Func<Task> buy, Button? ownedAction = null, bool slim = false)
    {
        var column = new Grid { MinWidth = slim ? 0 : 96 };
        if (slim)
        {
            column.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            column.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        else
        {
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            column.RowDefinitions.Add(new RowDefinition());
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        var priceText = new TextBlock
        {
            FontFamily = NxFont,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = slim ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Bottom
        };
        if (price.HasValue)
        {
            var value = price.Value;
            // The formatted points are split at the first space. For example, "1200 pts" becomes a
            // bold "1200" and a muted " pts", and the second part keeps its leading space.
            var livePrice = ShopPresentation.Points(value, _wallet?.CurrencyLabel);
            var split = livePrice.IndexOf(' ');
            // Requiring split > 0 means a string with no space, or one that starts with a space,
            // is shown whole in a single run.
            priceText.Inlines.Add(new Run(split > 0 ? livePrice[..split] : livePrice)
            {
                FontSize = slim ? 12.5d : 14, FontWeight = FontWeights.SemiBold,
                Foreground = NxBrush(state == ShopItemState.NotEnoughPoints ? "NxWarning" : "NxTextPrimary")
            });
            if (split > 0)
                priceText.Inlines.Add(new Run(livePrice[split..]) { FontSize = slim ? 10.0 : 11, Foreground = NxBrush("NxTextMuted") });
        }
        else
        {
            // A null price shows a muted "unknown price" label, and the buy button is still built
            // below.
            priceText.Inlines.Add(new Run(Loc.T("Shop_PriceUnknown")) { FontSize = slim ? 10.5d : 11.5, Foreground = NxBrush("NxTextMuted") });
        }
        column.Children.Add(priceText);
        // The button sits beside the price (slim) or under it.
        void PlaceOwnedAction(FrameworkElement element)
        {
            if (slim) Grid.SetColumn(element, 1);
            else Grid.SetRow(element, 2);
            column.Children.Add(element);
        }

        // An owned action short-circuits the method, so no buy button is created.
        if (ownedAction is not null)
        {
            PlaceOwnedAction(ownedAction);
            return column;
        }

        // The row is busy only when this exact product id is the one being bought.
        var busy = _shopBuyingId == productId;
        var action = new Button
        {
            Height = 26, MinWidth = 84, FontSize = 12, Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // The not-enough-points and owned states both get a disabled secondary button with no
        // click handler.
        if (state == ShopItemState.NotEnoughPoints)
        {
            action.Style = Nx("NxSecondaryButtonStyle");
            action.Content = Loc.T("Shop_NotEnough");
            action.IsEnabled = false;
        }
        else if (state == ShopItemState.Owned)
        {
            action.Style = Nx("NxSecondaryButtonStyle");
            action.Content = Loc.T("Shop_OwnedAction");
            action.IsEnabled = false;
        }
        else
        {
            action.Style = ShopBuyStyle();
            action.Content = busy ? Loc.T("Shop_Buying") : Loc.T("Shop_Buy");
            action.IsEnabled = !busy && !_actionInFlight;
            // Clicks go through CommitPurchaseAsync, which checks _actionInFlight again at click
            // time. The enabled state set here only reflects the moment the button was built.
            action.Click += async (_, _) => await CommitPurchaseAsync(buy);
        }
        action.Margin = new Thickness(0, 6, 0, 0);
        PlaceOwnedAction(action);
        return column;
    }

    // One purchase at a time: the buy action owns its confirmation, errors and refresh.
    private async Task CommitPurchaseAsync(Func<Task> buy)
    {
        // Returns silently when another action is already running, so the button does nothing
        // instead of starting a second purchase.
        if (_actionInFlight) return;
        await buy();
    }

    /// <summary>
    /// The style is built on first use and then reused from _shopBuyStyle. It is based on
    /// NxButtonBaseStyle with accent colors and a hover trigger that adds an accent border.
    /// </summary>
    private Style ShopBuyStyle()
    {
        if (_shopBuyStyle is not null) return _shopBuyStyle;
        _shopBuyStyle = new Style(typeof(Button), Nx("NxButtonBaseStyle"));
        _shopBuyStyle.Setters.Add(new Setter(Control.BackgroundProperty, NxBrush("NxAccentSoft")));
        _shopBuyStyle.Setters.Add(new Setter(Control.ForegroundProperty, NxBrush("NxAccent")));
        _shopBuyStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Control.BorderBrushProperty, NxBrush("NxAccent")));
        _shopBuyStyle.Triggers.Add(trigger);
        return _shopBuyStyle;
    }

    /// <summary>
    /// Maps the state to a localization key plus foreground and background brush keys. Any state
    /// other than Owned and NotEnoughPoints is shown as available.
    /// </summary>
    private Border StateBadge(ShopItemState state)
    {
        var (key, fg, bg) = state switch
        {
            ShopItemState.Owned => ("Shop_StateOwned", "NxAccent", "NxAccentSoft"),
            ShopItemState.NotEnoughPoints => ("Shop_StateNotEnough", "NxWarning", "NxWarningSoft"),
            _ => ("Shop_StateAvailable", "NxSuccess", "NxSuccessSoft")
        };
        return Badge(Loc.T(key), NxBrush(fg), NxBrush(bg), Brushes.Transparent);
    }
    /// <summary>
    /// The text is upper-cased with Loc.Culture. Unlike the state badges, which use a transparent
    /// border, this badge draws a subtle border.
    /// </summary>
    private Border NeutralBadge(string text) => Badge(text.ToUpper(Loc.Culture), NxBrush("NxTextSecondary"), NxBrush("NxCardBackground"), NxBrush("NxBorderSubtle"));
}
