/*
 * Lays out the dashboard dino card for the compact and expanded overlay modes, and draws the
 * expanded garage (storage) list. ApplyDashboardDinoCardLayout does a full switch between modes
 * and between the empty and filled states. It then calls FitDashboardDinoCard, which resizes the
 * preview and title from measured widths and heights. In expanded 3D view, WithCurrentSkin lays
 * the saved skin look over the dino view state, while EnsureCurrentSkinLookAsync refreshes that
 * cached look in the background and rebuilds the card when it changes. The same part also offers
 * Discord linking once per Steam account, formats stamina text and previews the expanded backdrop
 * intensity.
 */
using System.Net.Http.Json;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Expanded;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only when the window is not the standalone skin editor and the applied layout mode is
    /// Expanded, so the skin editor always takes the compact branches below.
    /// </summary>
    private bool IsExpandedView => !_standaloneSkinEditor && _appliedLayoutMode == OverlayLayoutMode.Expanded;

    /// <summary>
    /// Nothing is recorded on any early return, so a skipped check is tried again on the next
    /// launch.
    /// </summary>
    private async Task OfferDiscordLinkOnceAsync()
    {
        if (_standaloneSkinEditor || App.AlvefenApi is null)
        {
            return;
        }

        var steamId = App.Settings.SteamId;
        if (string.IsNullOrWhiteSpace(steamId)
            || App.Settings.DiscordLinkOfferedFor.Contains(steamId))
        {
            return;
        }

        // Let Steam-ticket auth and the badge refresh settle before the check (which also
        // marks a server-side account linked when the user already links from Discord).
        await Task.Delay(TimeSpan.FromSeconds(6));
        // Up to 24 polls, 5 seconds apart, allow about 120 seconds of sign-in on top of the first
        // 6-second delay; after that the method gives up.
        for (var wait = 0; wait < 24 && App.PlayerAuth.IsSigningIn; wait++)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
        }

        if (!IsLoaded || App.PlayerAuth.IsSigningIn)
        {
            return;
        }

        // A null Value means the server gave no answer, so the Steam ID is not recorded and the
        // offer stays pending.
        var discord = (await App.AlvefenApi.GetDiscordLinkAsync(CancellationToken.None)).Value;
        if (discord is null)
        {
            return;
        }

        // One prompt per account — but only after the server answered (an offline skip
        // re-offers next launch).
        App.Settings.DiscordLinkOfferedFor.Add(steamId);
        // The Steam ID is saved before the window opens, so the prompt counts as offered whether
        // the account was already linked or the user dismisses it.
        App.SaveSettings();
        OverlayRuntimeLog.PlayerAuth($"discord-link offer linked={discord.Linked}");
        if (!discord.Linked)
        {
            DiscordLinkWindow.ShowOffer(this);
        }
    }

    /// <summary>
    /// Built on first access and cached in _expandedUi; its resource lookups go through this
    /// window's FindResource.
    /// </summary>
    private Alvefen.Overlay.Expanded.ExpandedUi Xui =>
        _expandedUi ??= new Alvefen.Overlay.Expanded.ExpandedUi(key => FindResource(key));

    /// <summary>
    /// Requires the card, host, root grid, info column and growth stack. The other parts are
    /// optional and are styled only when present.
    /// </summary>
    private void ApplyDashboardDinoCardLayout()
    {
        if (_dashboardDinoCard is null
            || _dashboardDinoHost is null
            || _dashboardDinoRoot is null
            || _dashboardDinoInfo is null
            || _dashboardDinoGrowthStack is null)
        {
            return;
        }

        var expanded = IsExpandedView;
        var empty = _dashboardDinoEmpty;
        // The last applied (expanded, empty, card) triple is cached. Comparing the card reference
        // means a newly built card is still laid out even when the mode and empty state match the
        // previous run.
        if (_dashboardDinoLayoutExpanded == expanded
            && _dashboardDinoLayoutEmpty == empty
            && _dashboardDinoLayoutCard == _dashboardDinoCard)
        {
            return;
        }
        _dashboardDinoLayoutExpanded = expanded;
        _dashboardDinoLayoutEmpty = empty;
        _dashboardDinoLayoutCard = _dashboardDinoCard;

        ApplyDashSectionStyle(_dashboardDinoCard, expanded);
        if (expanded)
        {
            _dashboardDinoCard.Padding = new Thickness(24, 22, 28, 22);
            _dashboardDinoCard.CornerRadius = new CornerRadius(18);
            _dashboardDinoCard.Background = DashBrush("NxExpandedHero");
        }

        // Column 0 holds the preview and column 2 holds the growth stack in compact mode. Expanded
        // mode collapses column 2 to zero width because the growth stack moves into the info
        // column.
        _dashboardDinoRoot.ColumnDefinitions[0].Width = new GridLength(expanded ? ExpandedDinoPreviewWidth : CompactDinoPreviewWidth);
        _dashboardDinoRoot.ColumnDefinitions[2].Width = expanded ? new GridLength(0) : GridLength.Auto;
        _dashboardDinoRoot.MinHeight = expanded ? ExpandedDinoPreviewHeight : CompactDinoPreviewHeight;
        _dashboardDinoHost.Height = expanded ? ExpandedDinoPreviewHeight : CompactDinoPreviewHeight;
        _dashboardDinoHost.CornerRadius = new CornerRadius(expanded ? 16 : 8);
        _dashboardDinoHost.BorderThickness = new Thickness(expanded ? 0 : 1);
        _dashboardDinoHost.Background = DashBrush(expanded ? "NxExpandedPreviewHalo" : "NxCardBackgroundAlt");
        _dashboardDinoHost.Margin = new Thickness(0, 0, expanded ? 32 : 16, 0);

        if (_dashboardDinoStageText is not null)
        {
            _dashboardDinoStageText.FontSize = expanded ? 15 : 13;
        }
        if (_dashboardDinoCoordsText is not null)
        {
            _dashboardDinoCoordsText.Opacity = expanded ? 0.7 : 1.0;
        }

        // The stack is detached from its current panel first because a WPF element can have only
        // one parent, and adding it to a second panel would throw.
        if (_dashboardDinoGrowthStack.Parent is Panel oldGrowthParent)
        {
            oldGrowthParent.Children.Remove(_dashboardDinoGrowthStack);
        }

        if (expanded)
        {
            _dashboardDinoInfo.Children.Add(_dashboardDinoGrowthStack);
        }
        else
        {
            Grid.SetColumn(_dashboardDinoGrowthStack, 2);
            _dashboardDinoRoot.Children.Add(_dashboardDinoGrowthStack);
        }

        _dashboardDinoGrowthStack.Margin = expanded ? new Thickness(0, 24, 0, 0) : new Thickness(8, 0, 4, 0);
        // Only direct TextBlock children are realigned: left under the expanded info column, right
        // in the compact side column.
        foreach (var child in _dashboardDinoGrowthStack.Children.OfType<TextBlock>())
        {
            child.HorizontalAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        if (_dashboardDinoGrowthText is not null)
        {
            _dashboardDinoGrowthText.FontSize = expanded ? 40 : 24;
        }
        if (_dashboardDinoGrowthBar is not null)
        {
            _dashboardDinoGrowthBar.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        // With no dino, the preview, growth stack and location row collapse and the hint text
        // shows in their place.
        var dinoVisible = empty ? Visibility.Collapsed : Visibility.Visible;
        _dashboardDinoHost.Visibility = dinoVisible;
        _dashboardDinoGrowthStack.Visibility = dinoVisible;
        if (_dashboardDinoLocationRow is not null)
        {
            _dashboardDinoLocationRow.Visibility = dinoVisible;
        }
        if (_dashboardDinoHintText is not null)
        {
            _dashboardDinoHintText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_dashboardDinoEmptyIcon is not null)
        {
            // Expanded gives a 76-pixel icon with a 20-pixel gap and a glyph of Math.Round(31.92)
            // = 32. Compact gives 56, 14 and Math.Round(23.52) = 24.
            var iconSize = expanded ? 76d : 56d;
            var gap = expanded ? 20d : 14d;
            _dashboardDinoEmptyIcon.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            _dashboardDinoEmptyIcon.Width = _dashboardDinoEmptyIcon.Height = iconSize;
            _dashboardDinoEmptyIcon.CornerRadius = new CornerRadius(expanded ? 18 : 14);
            _dashboardDinoEmptyIcon.Margin = new Thickness(0, 0, gap, 0);
            if (_dashboardDinoEmptyIcon.Child is TextBlock iconText)
            {
                iconText.FontSize = Math.Round(iconSize * 0.42);
            }
            // The empty state overrides the preview width set above. Column 0 shrinks to icon plus
            // gap (96 expanded, 70 compact), and MinHeight drops to the icon size.
            if (empty)
            {
                _dashboardDinoRoot.ColumnDefinitions[0].Width = new GridLength(iconSize + gap);
                _dashboardDinoRoot.MinHeight = iconSize;
            }
        }

        // Runs last so the measured sizes refine the fixed widths and heights set above.
        FitDashboardDinoCard();
    }

    /// <summary>
    /// Created collapsed; ApplyDashboardDinoCardLayout later sets its size, corner radius, margin
    /// and visibility. The automation id lets UI automation find it.
    /// </summary>
    private Border DashboardDinoEmptyIcon()
    {
        var icon = new Border
        {
            Background = DashBrush("NxCardBackgroundAlt"),
            BorderBrush = DashBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        icon.Child = new TextBlock
        {
            Text = "\ue9ce",
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            Foreground = DashBrush("NxTextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(icon, "DashboardDinoEmptyIcon");
        return icon;
    }

    /// <summary>
    /// Only the expanded, non-empty card is refined here. Each size is reassigned only when it
    /// differs by more than half a pixel, which avoids triggering a new layout pass for no visible
    /// change.
    /// </summary>
    private void FitDashboardDinoCard()
    {
        if (_dashboardDinoRoot is null)
        {
            return;
        }

        // Expanded only: size the preview column from the available width instead of the
        // compact default.
        if (IsExpandedView && !_dashboardDinoEmpty && _dashboardDinoRoot.ActualWidth > 0)
        {
            var wideColumn = DashboardDinoLayout.ExpandedPreviewWidth(_dashboardDinoRoot.ActualWidth);
            if (Math.Abs(_dashboardDinoRoot.ColumnDefinitions[0].Width.Value - wideColumn) > 0.5)
            {
                _dashboardDinoRoot.ColumnDefinitions[0].Width = new GridLength(wideColumn);
            }
        }
        if (IsExpandedView && !_dashboardDinoEmpty && _dashboardDinoHost is not null)
        {
            // The preview height follows the height of the center content area.
            var taller = DashboardDinoLayout.ExpandedPreviewHeight(CenterContentArea.ActualHeight);
            if (Math.Abs(_dashboardDinoHost.Height - taller) > 0.5)
            {
                _dashboardDinoHost.Height = taller;
                _dashboardDinoRoot.MinHeight = taller;
            }
        }
        FitDashboardDinoTitle();
    }

    /// <summary>
    /// Empty cards prefer 24 (expanded) or 18 (compact) and filled cards prefer 34 or 21, with a
    /// floor of 18 or 14. When the column is not measured yet or the title is empty, the preferred
    /// size is used unchanged.
    /// </summary>
    private void FitDashboardDinoTitle()
    {
        if (_dashboardDinoSpeciesText is not { } title || _dashboardDinoInfo is not { } column)
        {
            return;
        }

        var expanded = IsExpandedView;
        var preferred = _dashboardDinoEmpty ? (expanded ? 24.0 : 18.0) : expanded ? 34.0 : 21.0;
        var minimum = expanded ? 18.0 : 14.0;
        var available = column.ActualWidth;
        var fitted = preferred;
        if (available > 0 && !string.IsNullOrEmpty(title.Text))
        {
            var typeface = new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch);
            var mode = TextOptions.GetTextFormattingMode(title);
            var pixelsPerDip = VisualTreeHelper.GetDpi(title).PixelsPerDip;
            // Measures at the title's own typeface, formatting mode and DPI, so the width matches
            // what is rendered.
            double MeasureAt(double size)
                => new FormattedText(title.Text, Loc.Culture, FlowDirection.LeftToRight, typeface, size, Brushes.Transparent, null, mode, pixelsPerDip).Width;
            fitted = DashboardDinoLayout.TitleFontSize(preferred, minimum, available, MeasureAt(preferred));
            // The TitleFontSize result is checked against a real measurement and lowered in 0.5
            // steps while still too wide. For example, 30 becomes 29.5, then 29, and so on,
            // stopping at the minimum even if the text still overflows.
            while (fitted > minimum && MeasureAt(fitted) > available)
            {
                fitted = Math.Max(minimum, fitted - 0.5);
            }
        }

        // The small tolerance stops repeated fits from reassigning an unchanged size.
        if (Math.Abs(title.FontSize - fitted) > 0.01)
        {
            title.FontSize = fitted;
        }
    }

    /// <summary>
    /// The skin is applied only in expanded 3D view with a dino present. The returned state uses
    /// whatever look is cached right now; the refresh started here rebuilds the card later if the
    /// look changes.
    /// </summary>
    private Alvefen.Overlay.Dino3D.Dino3DViewState WithCurrentSkin(Alvefen.Overlay.Dino3D.Dino3DViewState state)
    {
        if (!IsExpandedView || !DinoAs3D || !state.HasDino)
        {
            return state;
        }

        // Fire-and-forget: this does not wait for the fetch, and the method guards itself against
        // overlapping calls and refetching too often.
        _ = EnsureCurrentSkinLookAsync();
        // The cached look is deconstructed into species, regions and pattern. A null look or a
        // species that differs (ignoring case) leaves the state unchanged.
        if (_currentSkinLook is not (string species, var regions, var pattern)
            || !string.Equals(species, state.Species, StringComparison.OrdinalIgnoreCase))
        {
            return state;
        }

        return state with
        {
            Palette = Alvefen.Overlay.Dino3D.SkinPalette.FromRegionDictionary(regions),
            Pattern = pattern
        };
    }

    /// <summary>The currently applied skin, read from the shared header texture/settings.</summary>
    private async Task EnsureCurrentSkinLookAsync()
    {
        if (_currentSkinLookLoading || App.AlvefenApi is null)
        {
            return;
        }

        // A look fetched within CurrentSkinLookStale is reused without calling the API.
        if (_currentSkinLookAt is { } at && DateTime.UtcNow - at < CurrentSkinLookStale)
        {
            return;
        }

        _currentSkinLookLoading = true;
        var before = _currentSkinLook;
        try
        {
            var saved = await App.AlvefenApi.GetOverlaySkinAsync(CancellationToken.None);
            // An error result and a thrown exception both clear the look, so WithCurrentSkin
            // returns states unchanged until a later fetch succeeds.
            _currentSkinLook = saved.Error is null ? SkinPreviewRules.CurrentLook(saved.Value) : null;
        }
        catch
        {
            _currentSkinLook = null;
        }
        finally
        {
            // The timestamp is set even after a failure, so failed fetches also wait out the stale
            // window before retrying.
            _currentSkinLookAt = DateTime.UtcNow;
            _currentSkinLookLoading = false;
        }

        // The card is rebuilt only when the look actually changed and the expanded dashboard tab
        // is still showing it.
        if (!Equals(before, _currentSkinLook)
            && _tab == "dashboard" && IsExpandedView && _dashboardDinoCard is not null)
        {
            DashboardDinoCard();
        }
    }

    /// <summary>
    /// Clearing the timestamp makes the next EnsureCurrentSkinLookAsync fetch again. The same call
    /// is passed on to _owner when it is set.
    /// </summary>
    internal void InvalidateCurrentSkinLook()
    {
        _currentSkinLookAt = null;
        _owner?.InvalidateCurrentSkinLook();
    }

    /// <summary>
    /// The bar has two star columns: the track spans both and the accent fill sits in column 0, so
    /// SetHeroGrowthBar only changes the column ratio. The grid is kept in _dashboardDinoGrowthBar
    /// for that.
    /// </summary>
    private Grid HeroGrowthBar()
    {
        const double barWidth = ExpandedDinoPreviewHeight; // track width matches the preview height
        var bar = new Grid
        {
            Height = 4,
            Width = barWidth,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition());

        var remaining = new Border { CornerRadius = new CornerRadius(2), Background = DashBrush("NxProgressTrack") };
        Grid.SetColumnSpan(remaining, 2);
        bar.Children.Add(remaining);

        var dot = new Border { CornerRadius = new CornerRadius(2) };
        // Set as a resource reference, so the fill follows NxAccent if that resource is replaced
        // at runtime.
        dot.SetResourceReference(Border.BackgroundProperty, "NxAccent");
        bar.Children.Add(dot);
        _dashboardDinoGrowthBar = bar;
        return bar;
    }

    private void SetHeroGrowthBar(double? percent)
    {
        if (_dashboardDinoGrowthBar is not { } bar)
        {
            return;
        }

        // A null percent counts as 0. For example, 37 gives columns 37* and 63*; 100 gives 100*
        // and 0.0001*, with the floor keeping each star value above zero.
        var growth = VitalPercent.Clamp(percent) ?? 0;
        bar.ColumnDefinitions[0].Width = new GridLength(Math.Max(growth, 0.0001), GridUnitType.Star);
        bar.ColumnDefinitions[1].Width = new GridLength(Math.Max(100 - growth, 0.0001), GridUnitType.Star);
        if (bar.Children.Count > 1)
        {
            // At 0 the fill is collapsed rather than left in its 0.0001-star column.
            bar.Children[1].Visibility = growth > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The column count comes from the dashboard plan for the current ShopAvailableWidth.
    /// </summary>
    private int ExpandedVitalColumns => ExpandedDashboardPlan.For(ShopAvailableWidth).VitalColumns;

    /// <summary>Stamina shows "no active Dino" when coords exist (player loaded) but the Dino-Tracker
    /// stamina row is empty (Game.ini toggle off on the server) — instead of a flashing "loading".</summary>
    internal static (string text, double? percent, bool unavailable) StaminaDisplay(CurrentPlayerSnapshot s)
    {
        // A present stamina value always wins, and it is flagged unavailable only when its percent
        // is null. Otherwise NoActiveDino is checked before the load status.
        if (s.Stamina is { HasValue: true } stamina && stamina.Value is not null)
        {
            return (VitalPercent.Format(stamina.Value.Percent), stamina.Value.Percent, stamina.Value.Percent is null);
        }

        if (s.Presence == DinoPresence.NoActiveDino)
        {
            return (Loc.T("Live_NoActiveDino"), null, true);
        }

        // Not connected shows a bare dash; every other unmatched status falls back to the
        // stamina-unavailable text.
        return s.Stamina.Status switch
        {
            LiveDataStatus.Loading => (Loc.T("Live_Loading"), null, true),
            LiveDataStatus.NotConnected => ("–", null, true),
            _ => (Loc.T("Dash_StaminaUnavailable"), null, true)
        };
    }

    /// <summary>
    /// The list must be non-empty, because an unknown or missing selection falls back to list[0].
    /// </summary>
    private void RenderStorageExpanded(List<System.Text.Json.Nodes.JsonNode> list, Func<System.Text.Json.Nodes.JsonNode, string> speciesOf)
    {
        var selected = list.FirstOrDefault(item => StorageItemKey(item).Equals(_selectedStorageId, StringComparison.OrdinalIgnoreCase))
            ?? list[0];
        // Storing the key back makes the first-item fallback the remembered selection.
        _selectedStorageId = StorageItemKey(selected);

        var cards = new StackPanel();
        // Items are grouped by species ignoring case and the groups are sorted by name. Each group
        // gets an upper-cased header with its count, followed by its cards.
        foreach (var species in list.GroupBy(speciesOf, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            cards.Children.Add(new TextBlock
            {
                Text = $"{species.Key.ToUpper(Loc.Culture)}  ×{species.Count()}",
                Style = (Style)FindResource("NxExpandedCardTitleStyle"),
                Margin = new Thickness(6, 10, 6, 4)
            });
            foreach (var item in species)
            {
                cards.Children.Add(StorageListCard(item, speciesOf(item), item == selected));
            }
        }

        // The list height follows the main scroll area minus 50, with a floor of 260. For example,
        // 700 gives 650. Before the area is measured it uses the window height minus 140, so a
        // height of 360 gives 220, which is raised to 260.
        var maxHeight = Math.Max(260, (MainScroll.ActualHeight > 0 ? MainScroll.ActualHeight : Height - 140) - 50);
        var left = new ScrollViewer
        {
            Content = cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = maxHeight,
            Margin = new Thickness(0, 0, 6, 0)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(left);

        var details = StorageDetailsCard(selected);
        details.Background = DashBrush("NxExpandedCard");
        details.BorderBrush = DashBrush("NxExpandedEdge");
        details.BorderThickness = new Thickness(1);
        details.CornerRadius = new CornerRadius(WidgetStackGap);
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);
        ContentRoot.Children.Add(grid);

        RenderMutationsAndEffects();
    }

    /// <summary>
    /// Each card shows a 48-pixel preview, the species name, a stats line and, for prime elders, a
    /// badge. The selected card gets a raised background and an accent border.
    /// </summary>
    private Border StorageListCard(System.Text.Json.Nodes.JsonNode item, string species, bool selected)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var icon = Xui.DinoPreview(DinoImage(species), species, 48);
        icon.Margin = new Thickness(0, 0, 10, 0);
        grid.Children.Add(icon);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = species,
            FontFamily = DashFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = DashBrush("NxTextPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The stats are growth, localized gender and mutation label. Empty parts are dropped when
        // they are joined. Gender is read from the first of several key names and lower-cased, so
        // "Male" and "MALE" both match.
        var stats = new[]
        {
            Alvefen.Overlay.Services.VitalPercent.Format(GrowthPercentOrNull(item)),
            JsonFx.FirstString(item, "", new[] { "gender", "sex", "Gender", "Sex", "token.gender", "token.sex" }).ToLowerInvariant() switch
            {
                "male" => Loc.T("Gender_Male"),
                "female" => Loc.T("Gender_Female"),
                _ => ""
            },
            AlvefenGarageAdapter.MutationLabel(AlvefenGarageAdapter.MutationNames(item).Count)
        };
        textStack.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", stats.Where(s => !string.IsNullOrWhiteSpace(s))),
            FontFamily = DashFont,
            FontSize = 11.5,
            Foreground = DashBrush("NxTextSecondary"),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The badge is added only when the value can be read as a boolean and is true.
        if (item?["isPrimeElder"] is JsonValue primeElder && primeElder.TryGetValue(out bool isPrimeElder) && isPrimeElder)
        {
            textStack.Children.Add(new TextBlock
            {
                Text = "PRIME ELDER",
                FontFamily = DashFont,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = DashBrush("NxAccent"),
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var card = new Border
        {
            Child = grid,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(10),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = DashBrush(selected ? "NxExpandedCardRaised" : "NxExpandedCard"),
            BorderThickness = new Thickness(1),
            BorderBrush = selected ? (Brush)FindResource("NxAccent") : DashBrush("NxExpandedEdge")
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(card, $"GarageCard_{StorageItemKey(item)}");
        // The key is captured once for the click handler. Clicking the selected card does nothing;
        // any other card becomes the selection, and the whole storage view is rebuilt through
        // RenderStorage.
        var key = StorageItemKey(item);
        card.MouseLeftButtonUp += (_, _) =>
        {
            if (key.Equals(_selectedStorageId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _selectedStorageId = key;
            RenderStorage();
        };
        return card;
    }

    /// <summary>Called from the settings slider: null clears the preview, otherwise the clamped intensity.</summary>
    public void PreviewExpandedBackground(int? intensity)
    {
        // The clamped value is stored before ApplyExpandedBackdrop runs, so that call already sees
        // the new preview.
        _previewBackgroundIntensity = intensity is { } v ? ExpandedBackdrop.Clamp(v) : null;
        ApplyExpandedBackdrop();
    }

    /// <summary>
    /// A preview value, when present, replaces the saved one, and either value is clamped the same
    /// way.
    /// </summary>
    internal static int EffectiveBackgroundIntensity(int? preview, int saved)
        => ExpandedBackdrop.Clamp(preview ?? saved);
}
