/*
 * Builds the shop's visual pieces: a shared product tile for dino and skin offers, purchase
 * buttons, a health or hunger meter and a species selection card. ShopDinoTile and ShopSkinTile
 * map their DTOs through ShopPresentation into ShopTile. ShopTile wires a card click back to
 * SelectShopOffer with the offer kind and id. Purchases go through BuyAsync with a callback that
 * returns the API response's Error value. The search handler stores the query and re-renders the
 * shop section.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Live;
using Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Each tile is a fixed 250 by 336 column holding the card plus a price label. Selection sets
    /// the card's border and shadow and is captured by the hover handlers, so a new selection shows
    /// only once the tile is built again.
    /// </summary>
    private Border ShopTile(
        string id,
        Image image,
        string kind,
        string title,
        string? subtitle,
        string? meta,
        Border badge,
        double? price,
        bool selected,
        Action select)
    {
        // A transparent rather than null background lets the column's empty area take part in hit
        // testing.
        var column = new Grid { Width = 250, Height = 336, Background = Brushes.Transparent };
        _shopTileColumnWidth = ShopTileCellWidth;
        const double fieldH = 132;
        // The art field is 132 units high, matching the fixed first body row below, so the image
        // fills exactly that row.
        var imageHost = new Grid { Height = fieldH }.NxArtFieldHost();
        imageHost.Children.Add(image);
        imageHost.NxArtFieldMask(ShopTileCardRadius);
        ApplyArtFieldState(imageHost, false);
        imageHost.MouseEnter += (_, _) => ApplyArtFieldState(imageHost, true);
        imageHost.MouseLeave += (_, _) => ApplyArtFieldState(imageHost, false);

        // The card is 336 - 18 = 318 high, and with its 18-unit bottom margin it fills the 336
        // column exactly.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 18),
            Padding = new Thickness(12, 10, 12, 8),
            Height = 336 - 18,
            Cursor = Cursors.Hand,
            CornerRadius = new CornerRadius(8),
            Background = NxBrush("NxSurface"),
            BorderBrush = selected ? NxBrush("NxAccentPurple") : NxBrush("NxBorder"),
            BorderThickness = new Thickness(1),
            Effect = selected ? NxFx.ShadowSelected() : NxFx.ShadowLevel(0),
        };
        // Hover raises an unselected card from shadow level 0 to level 1. A selected card keeps
        // its selected shadow in both states.
        card.MouseEnter += (_, _) => AnimateCardLift(card, selected ? NxFx.ShadowSelected() : NxFx.ShadowLevel(1));
        card.MouseLeave += (_, _) =>
        {
            // Leaving reassigns the border from the selection state, so the card ends up with the
            // selection colour or the plain border again.
            card.BorderBrush = selected ? NxBrush("NxAccentPurple") : NxBrush("NxBorder");
            AnimateCardLift(card, selected ? NxFx.ShadowSelected() : NxFx.ShadowLevel(0));
        };
        var body = new Grid();
        // The rows hold the art field, badge, kind, title, subtitle and meta in that order. The
        // Auto rows for a missing subtitle or meta stay empty and take no height.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(fieldH) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(imageHost);
        Grid.SetRow(badge, 1);
        badge.Margin = new Thickness(0, 10, 0, 6);
        // The caller's badge is restyled here, so the tile, not the caller, decides its margin and
        // right alignment.
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(badge);
        var kindText = Text(kind, 11, "NxTextMuted", FontWeights.SemiBold);
        Grid.SetRow(kindText, 2);
        body.Children.Add(kindText);
        var titleText = Text(title, 14, "NxTextPrimary", FontWeights.Bold);
        // Title and meta are capped at 42 and 34 units, so long text is cut off rather than
        // growing its row within the fixed card.
        titleText.MaxHeight = 42;
        Grid.SetRow(titleText, 3);
        titleText.Margin = new Thickness(0, 3, 0, 0);
        body.Children.Add(titleText);
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            var sub = Text(subtitle, 12, "NxTextSecondary", FontWeights.SemiBold);
            Grid.SetRow(sub, 4);
            body.Children.Add(sub);
        }
        if (!string.IsNullOrWhiteSpace(meta))
        {
            var metaText = Text(meta, 12, "NxTextSecondary");
            metaText.MaxHeight = 34;
            Grid.SetRow(metaText, 5);
            body.Children.Add(metaText);
        }
        card.Child = body;
        card.MouseLeftButtonUp += (_, _) => select();
        AutomationProperties.SetAutomationId(card, id);
        AutomationProperties.SetName(card, title);
        column.Children.Add(card);
        // The price is added after the card in the same Grid cell, so it is drawn on top of the
        // card.
        column.Children.Add(PriceText(price, 28));
        return CenteredTile(column);
    }

    private Border ShopDinoTile(ShopDinoDto dino, long? balance, string? selectedId)
    {
        var species = dino.Species ?? "Dino";
        // A missing species falls back to 'Dino', which serves as both the kind line and the
        // title, and dino tiles get no subtitle. The tile is selected when its id equals
        // selectedId.
        return ShopTile(
            "ShopTile_" + dino.ShopDinoId,
            DinoImage(species),
            species,
            species,
            null,
            ShopPresentation.DinoMeta(dino),
            StateBadge(ShopPresentation.DinoState(dino, balance)),
            dino.Price,
            dino.ShopDinoId == selectedId,
            () => SelectShopOffer("dino", dino.ShopDinoId));
    }

    private Border ShopSkinTile(ShopSkinDto skin, long? balance, string? selectedId)
    {
        var (title, subtitle) = ShopPresentation.SkinTitle(skin);
        // The state comes from ShopPresentation using the owned ids and the balance. An Owned
        // state shows OwnedBadge with the owned record; any other state shows StateBadge.
        var state = ShopPresentation.SkinState(skin, _skinShopOwnedIds, balance);
        OwnedSkinDto? owned = null;
        // When the dictionary is null the lookup is skipped and owned stays null, just as it does
        // when the id is absent.
        _skinShopOwnedById?.TryGetValue(skin.ShopSkinId, out owned);
        return ShopTile(
            "ShopTile_" + skin.ShopSkinId,
            SkinPicture(skin),
            skin.Species,
            title,
            subtitle,
            ShopPresentation.SkinMeta(skin),
            state == ShopItemState.Owned ? OwnedBadge(owned) : StateBadge(state),
            skin.Price,
            skin.ShopSkinId == selectedId,
            () => SelectShopOffer("skin", skin.ShopSkinId));
    }

    /// <summary>
    /// Both buy methods pass the offer id, display text and price to BuyAsync and differ only in
    /// the boolean flag and the API call. The callback returns only the response's Error value, and
    /// CancellationToken.None means no token cancels the request.
    /// </summary>
    private Task BuyShopDinoAsync(ShopDinoDto selected, string title) =>
        BuyAsync(selected.ShopDinoId, title, selected.Price, true,
            async () => (await App.AlvefenApi.BuyDinoAsync(selected.ShopDinoId, CancellationToken.None)).Error);

    private Task BuyShopSkinAsync(ShopSkinDto selected, string display) =>
        BuyAsync(selected.ShopSkinId, display, selected.Price, false,
            async () => (await App.AlvefenApi.BuySkinAsync(selected.ShopSkinId, CancellationToken.None)).Error);

    private static void UpdateSearchPlaceholder(TextBlock placeholder, TextBox box)
    {
        // An empty box shows the placeholder. Whitespace counts as text and hides it.
        placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnShopSearchChanged(TextBlock placeholder, TextBox box)
    {
        // The query is stored before RenderShopSectionContent runs, so a render that reads it gets
        // the current text.
        UpdateSearchPlaceholder(placeholder, box);
        _shopSearchQuery = box.Text;
        RenderShopSectionContent();
    }

    private Grid BuyAction(double balance, double price, string id, Func<Task> buy, bool slim)
    {
        var column = slim ? new Grid() : ShopColumn(HorizontalAlignment.Stretch);
        column.Children.Add(PriceText(price, slim ? 15 : 28, HorizontalAlignment.Left, slim,
            hideIfPresent: "ShopTilePrice_"));
        // For example, balance 100 and price 100 counts as affordable and gets the buy text with
        // the primary style. Balance 99 gets the not-enough text with the danger style.
        var affordable = balance >= price;
        var action = new Button
        {
            Content = affordable ? Loc.T("Overlay_Buy") : Loc.T("Overlay_NotEnough"),
            Width = slim ? double.NaN : 170,
            Height = 38,
            FontSize = 13,
            IsEnabled = string.IsNullOrWhiteSpace(_purchaseBusy),
            Style = FindResource(affordable ? "NxPrimaryButtonStyle" : "NxDangerButtonStyle") as Style
        };
        // Slim mode puts a compact, auto-width button beside the price in column 1. The full
        // layout puts a 170-wide button in row 2 of the shop column.
        if (slim)
        {
            action.Margin = new Thickness(8, 0, 0, 0);
            action.Height = 24;
            action.MinWidth = 72;
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
        }
        else
        {
            Grid.SetRow(action, 2);
        }
        column.Children.Add(action);
        AutomationProperties.SetAutomationId(action, id);
        action.Click += async (_, _) => await buy();
        return column;
    }

    // DESIGN.md 2.9 Meter — a dinosaur's current health / hunger.
    private Border ShopMeter(string label, double p, string id)
    {
        // p is clamped to 0..100, so 120 reads as 100 and -5 as 0. Values of 50 and above are
        // good, 20 up to 50 are low, and below 20 are critical; for example, 35 gives the low word
        // in NxWarning.
        var value = Math.Clamp(p, 0, 100);
        const double wellWidthAt100 = PlayerMapMeterWidthAt100;
        const double wellHeightAt100 = PlayerMapMeterHeightAt100;
        const double labelFontAt100 = 12.5;
        const double wordFontAt100 = 11.5;
        // All sizes go through PlayerMapZoom.SizeForScale with PlayerMapTextScale, so the meter
        // follows the map's text zoom.
        var wellWidth = PlayerMapZoom.SizeForScale(wellWidthAt100, PlayerMapTextScale);
        var wellHeight = PlayerMapZoom.SizeForScale(wellHeightAt100, PlayerMapTextScale);
        var word = value >= 50 ? Loc.T("Shop_MeterGood") : value >= 20 ? Loc.T("Shop_MeterLow") : Loc.T("Shop_MeterCritical");
        var state = value >= 50 ? "NxSuccess" : value >= 20 ? "NxWarning" : "NxError";
        var panel = new StackPanel { Width = wellWidth };

        var row = new Grid { Height = PlayerMapZoom.SizeForScale(16, PlayerMapTextScale) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Text(label, PlayerMapZoom.SizeForScale(labelFontAt100, PlayerMapTextScale), "NxTextSecondary", FontWeights.SemiBold));
        var wordText = Text(word, PlayerMapZoom.SizeForScale(wordFontAt100, PlayerMapTextScale), state, FontWeights.Bold);
        Grid.SetColumn(wordText, 1);
        row.Children.Add(wordText);
        panel.Children.Add(row);

        // A corner radius of half the height gives the track round ends, and ClipToBounds keeps
        // the fill inside them.
        var track = new Border
        {
            Height = wellHeight,
            CornerRadius = new CornerRadius(wellHeight / 2),
            Background = NxBrush("NxSurface"),
            ClipToBounds = true
        };

        var fill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush(value >= 50 ? NxDesignerColors.MeterGood : value >= 20 ? NxDesignerColors.MeterWarning : NxDesignerColors.MeterCritical)
        };
        // The fill width depends on the track's laid-out width, so it is set on SizeChanged. For
        // example, a 200-wide track at 35 gets a 70-wide fill.
        track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * Math.Clamp(p, 0, 100) / 100);
        track.Child = fill;
        panel.Children.Add(track);

        return AlvefenDesignSystem.Surface(AlvefenRole.Meter, panel, id);
    }

    // DESIGN.md 2.10 Species/DNA Card — the chosen target dinosaur, bonded and
    // unbonded, normal and baby.
    private UIElement SpeciesSelectCard(
        DinoSpecies species,
        string type,
        string? sex,
        bool bonded,
        bool baby,
        Guid targetUnitId,
        BitmapSource? picture,
        Action select)
    {
        var idle = NxBrush("NxBorder");
        var card = new Border
        {
            Width = 122,
            Height = 142,
            Cursor = Cursors.Hand,
            CornerRadius = new CornerRadius(8),
            Background = NxBrush("NxSurface"),
            BorderBrush = idle,
            BorderThickness = new Thickness(1),
            Effect = NxFx.ShadowLevel(0),
            Padding = new Thickness(0, 0, 0, 0),
            ToolTip = Loc.T("Skin_SpeciesCardSelect")
        };
        card.MouseEnter += (_, _) => card.BorderBrush = NxBrush("NxBorderStrong");
        card.MouseLeave += (_, _) => card.BorderBrush = idle;
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(88) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // An explicit picture takes precedence. Otherwise the image is loaded by species name, or
        // by type when the name is blank.
        var bitmap = picture
            ?? LoadDinoImageSource(string.IsNullOrWhiteSpace(species.Name) ? type : species.Name!);
        if (bitmap is not null)
        {
            panel.Children.Add(new Image
            {
                Source = ApplyDinoImageColors(bitmap, baby),
                Stretch = Stretch.Uniform,
                Margin = new Thickness(6, 4, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Height = 80,
            });
        }
        else
        {
            var silhouette = NxBrush("NxTextMuted");
            // Without a bitmap, the type's icon resource is cloned, because a WPF visual can have
            // only one parent, and shown as a 40% opacity silhouette. With no icon either, the
            // picture row stays empty.
            if (TryFindResource(UiIconService.GetIconKey(type)) is FrameworkElement icon)
            {
                panel.Children.Add(new Viewbox
                {
                    Child = new ContentControl { Content = AlvefenDesignSystem.CloneVisual(icon), Foreground = silhouette },
                    Stretch = Stretch.Uniform,
                    Opacity = 0.4,
                    Margin = new Thickness(8, 2, 8, 2),
                });
            }
        }

        // The sex argument overrides species.Sex, and lower-casing makes the check
        // case-insensitive. Any value other than male or female gets no glyph and the secondary
        // colour.
        var gender = (sex ?? species.Sex).ToLowerInvariant();
        var genderKey = gender == "male"
            ? "NxAccentCyan"
            : gender == "female" ? "NxAccentPink" : "NxTextSecondary";
        var name = Text(species.Name ?? type, 12, "NxTextPrimary", FontWeights.Bold);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        var nameRow = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        // The name sits in column 1 after an empty 14-wide column, and the gender glyph follows in
        // column 2.
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(name, 1);
        nameRow.Children.Add(name);
        var genderGlyph = Text(gender == "male" ? "♂" : gender == "female" ? "♀" : "", 12, genderKey, FontWeights.Bold);
        Grid.SetColumn(genderGlyph, 2);
        nameRow.Children.Add(genderGlyph);
        // The key is Skin_Bonded or Skin_Unbonded, with Baby appended for babies. The suffix is at
        // most six characters of DinoId: 'abcdef1234' gives '#abcdef', 'abc' gives '#abc' and a
        // null id gives '#—'.
        var state = Text(
            Loc.T((bonded ? "Skin_Bonded" : "Skin_Unbonded") + (baby ? "Baby" : ""))
                + $"#{species.DinoId?[..Math.Min(6, species.DinoId.Length)] ?? "—"}",
            11, "NxTextSecondary");
        state.HorizontalAlignment = HorizontalAlignment.Center;
        state.Margin = new Thickness(0, 2, 6, 4);
        SelectedTileAffordance(panel, card, "NxSuccess");
        Grid.SetColumn(state, 0);
        Grid.SetRow(nameRow, 1);
        Grid.SetRow(state, 2);
        panel.Children.Add(nameRow);
        panel.Children.Add(state);
        card.Child = panel;
        card.MouseLeftButtonUp += (_, _) => select();
        return card;
    }
}
