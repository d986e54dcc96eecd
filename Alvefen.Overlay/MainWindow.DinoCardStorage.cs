/*
 * Builds two views for the overlay window: the dashboard card for the currently played dino and
 * the garage (storage) list. Both read loosely shaped JSON through JsonFx, trying several
 * alternative property paths for each value so that differently shaped payloads still resolve. The
 * dashboard card is built once, kept in fields, and later calls only update its texts, growth bar
 * and 3D preview in place. The garage view filters out deleted and sold entries, merges and
 * de-duplicates items from the dashboard and storage payloads, and records a state key after each
 * render.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Returns the same Border on every call after the first, so callers can re-add it without
    /// losing the 3D preview host. On the first call it lays out a three-column grid: the preview
    /// at a fixed width, the info text taking the remaining width, and the growth readout sized to
    /// its content.
    /// </summary>
    private Border DashboardDinoCard()
    {
        var dino = CurrentDino();
        var species = CurrentSpecies();
        var hasDino = !string.IsNullOrWhiteSpace(species);

        var speciesText = hasDino
            ? species.ToUpper(Loc.Culture)
            : Loc.T("Live_NoActiveDino");
        // The HUD growth value wins; the dino JSON is read only when the HUD has none.
        var growth = CurrentStatusHudValues().Growth ?? GrowthPercentOrNull(dino);
        var gender = JsonFx.FirstString(dino, "-",
            "gender", "sex", "Gender", "Sex",
            "token.gender", "token.sex");
        // Only "male" and "female" (any case) get a localized label; anything else, including the
        // "-" fallback, becomes empty so it drops out of the stage line below.
        var genderRaw = gender.ToLowerInvariant() switch
        {
            "male" => Loc.T("Gender_Male"),
            "female" => Loc.T("Gender_Female"),
            _ => ""
        };
        var lifeStage = DisplayLifeStage(dino);
        var map = JsonFx.FirstString(_dashboard, "Gateway",
            "mapName", "server.mapName", "current.locationName",
            "current.mapName", "map");
        // Coordinates are shown only when both x and y exist; z is not required and reads as 0
        // when absent.
        var hasLocation =
            JsonFx.FirstNode(dino, "x", "location.x", "position.x", "coords.x") is not null
            && JsonFx.FirstNode(dino, "y", "location.y", "position.y", "coords.y") is not null;
        var posX = JsonFx.FirstNumber(dino, 0, "x", "location.x", "position.x", "coords.x");
        var posY = JsonFx.FirstNumber(dino, 0, "y", "location.y", "position.y", "coords.y");
        var posZ = JsonFx.FirstNumber(dino, 0, "z", "location.z", "position.z", "coords.z");
        // Joins the non-blank parts, e.g. stage "Juvenile" with gender "female" gives "Juvenile ·
        // " plus the localized female label, while an unknown gender leaves just "Juvenile".
        var progLine = hasDino
            ? string.Join(" · ", new[] { lifeStage, genderRaw }.Where(t => !string.IsNullOrWhiteSpace(t)))
            : "";
        // The "0" format rounds each axis to a whole number, e.g. 1234.6 shows as 1235.
        var coordStr = hasDino && hasLocation
            ? $"{posX:0}  ·  {posY:0}  ·  {posZ:0}"
            : "";

        // The "-" fallback is turned back into null so the 3D view gets no gender rather than a
        // placeholder string.
        var viewState = WithCurrentSkin(new Dino3DViewState(
            species,
            gender == "-" ? null : gender,
            SkinPalette.Default,
            Dino3DViewSource.Dashboard,
            false));

        // Reused dino card: update in place.
        if (_dashboardDinoCard is not null)
        {
            // The text fields are assigned only on the build path below, so they are non-null
            // whenever the card exists.
            _dashboardDinoSpeciesText!.Text = speciesText;
            _dashboardDinoStageText!.Text = progLine;
            _dashboardDinoStageText.Visibility = progLine.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _dashboardDinoGenderLocationText!.Text = map;
            _dashboardDinoCoordsText!.Text = coordStr;
            _dashboardDinoCoordsText.Visibility = coordStr.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _dashboardDinoGrowthText!.Text = hasDino ? VitalPercent.Format(growth) : "–";
            ApplyDashboardDinoCaptions();
            SetHeroGrowthBar(hasDino ? growth : null);
            // Kept in step with hasDino so later layout code can tell that the card is showing the
            // no-dino state.
            _dashboardDinoEmpty = !hasDino;
            PresentDashboardDino(_dashboardDinoHost, viewState);
            FitDashboardDinoTitle();
            return _dashboardDinoCard;
        }

        var root = new Grid { MinHeight = CompactDinoPreviewHeight };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CompactDinoPreviewWidth) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var previewHost = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = DashBrush("NxCardBackgroundAlt"),
            BorderBrush = DashBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, WidgetStackGap, 0),
            ClipToBounds = true,
            Height = CompactDinoPreviewHeight
        };
        // The host is stored before the preview is presented so the update path above can present
        // into the same element on later calls.
        _dashboardDinoHost = previewHost;
        // Cleared whenever a new preview host is created, before anything is presented into it.
        _dashboardStaticKey = null;
        PresentDashboardDino(previewHost, viewState);
        root.Children.Add(previewHost);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 1);

        _dashboardDinoSpeciesText = new TextBlock
        {
            Text = speciesText,
            FontFamily = DashFont,
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Foreground = DashBrush("NxTextPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        info.Children.Add(_dashboardDinoSpeciesText);

        _dashboardDinoStageText = new TextBlock
        {
            Text = progLine,
            FontFamily = DashFont,
            FontSize = 13,
            Foreground = DashBrush("NxTextSecondary"),
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = progLine.Length > 0 ? Visibility.Visible : Visibility.Collapsed
        };
        info.Children.Add(_dashboardDinoStageText);

        _dashboardDinoHintText = new TextBlock
        {
            FontFamily = DashFont,
            FontSize = 12.5,
            Foreground = DashBrush("NxTextMuted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // A resource reference rather than a fixed string, so the hint text follows later changes
        // to that resource; it starts collapsed.
        _dashboardDinoHintText.SetResourceReference(TextBlock.TextProperty, "Dash_NoDinoHint");
        info.Children.Add(_dashboardDinoHintText);

        var locationRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _dashboardDinoLocationRow = locationRow;

        locationRow.Children.Add(new TextBlock
        {
            Text = "\uE707",
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            FontSize = PlayerMapLabelSize,
            Foreground = DashBrush("NxTextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        });

        _dashboardDinoGenderLocationText = new TextBlock
        {
            Text = map,
            FontFamily = DashFont,
            FontSize = 12,
            Foreground = DashBrush("NxTextSecondary"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        locationRow.Children.Add(_dashboardDinoGenderLocationText);
        info.Children.Add(locationRow);

        _dashboardDinoCoordsText = new TextBlock
        {
            Text = coordStr,
            FontFamily = (FontFamily)FindResource("NxMonoFont"),
            FontSize = PlayerMapLabelSize,
            Foreground = DashBrush("NxTextMuted"),
            Margin = new Thickness(17, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = coordStr.Length > 0 ? Visibility.Visible : Visibility.Collapsed
        };
        info.Children.Add(_dashboardDinoCoordsText);

        root.Children.Add(info);

        var evt = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
        // Hooks up a language-change handler for the growth caption; the update path calls
        // ApplyDashboardDinoCaptions instead.
        _dashboardDinoGrowthCaption = new TextBlock
        {
            Text = DashboardGrowthCaptionText,
            FontFamily = DashFont,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = DashBrush("NxTextMuted"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        evt.Children.Add(_dashboardDinoGrowthCaption);
        EnsureDashboardCaptionLanguageHook();
        _dashboardDinoGrowthText = new TextBlock
        {
            Text = hasDino ? VitalPercent.Format(growth) : "–",
            FontFamily = DashFont,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Bound as a resource reference so the growth number follows the current accent brush.
        _dashboardDinoGrowthText.SetResourceReference(TextBlock.ForegroundProperty, "NxAccent");
        evt.Children.Add(_dashboardDinoGrowthText);
        evt.Children.Add(HeroGrowthBar());
        Grid.SetColumn(evt, 2);
        root.Children.Add(evt);

        // Runs after HeroGrowthBar has been added, so the bar exists before its value is set; null
        // puts it in its no-dino state.
        SetHeroGrowthBar(hasDino ? growth : null);

        _dashboardDinoEmptyIcon = DashboardDinoEmptyIcon();
        root.Children.Add(_dashboardDinoEmptyIcon);

        var sec = DashSection(root);
        _dashboardDinoCard = sec;
        _dashboardDinoRoot = root;
        _dashboardDinoInfo = info;
        _dashboardDinoGrowthStack = evt;
        _dashboardDinoEmpty = !hasDino;

        // Any size change of the card refits the whole card; the info column below refits only the
        // title, and only when its width changed.
        root.SizeChanged += (_, _) => FitDashboardDinoCard();
        info.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged) FitDashboardDinoTitle();
        };

        return sec;
    }

    /// <summary>
    /// Prime is checked before Elder, so a dino flagged as both shows "Prime Elder". Both flags
    /// default to false when absent; with neither flag and no stage text, the localized survivor
    /// stage is returned.
    /// </summary>
    private static string DisplayLifeStage(JsonNode? dino)
    {
        if (JsonFx.Bool(JsonFx.FirstNode(dino,
                "isPrime", "prime", "primeElder", "isPrimeElder",
                "elder.isPrime", "elder.prime", "token.isPrime", "token.prime", "payload.isPrime"),
            false))
            return "Prime Elder";
        if (JsonFx.Bool(JsonFx.FirstNode(dino,
                "isElder", "elder", "elder.isElder", "elder.enabled", "token.isElder", "payload.isElder"),
            false))
            return "Elder";
        var stage = JsonFx.FirstString(dino, "",
            "stage", "growthStage", "lifeStage", "ageStage", "token.stage", "token.growthStage");
        return string.IsNullOrWhiteSpace(stage) ? Loc.T("Ov_Stage_Survivor") : stage;
    }

    /// <summary>
    /// Created on first use and cached, so every combo item shares one template.
    /// </summary>
    private System.Windows.DataTemplate TrimmedTextTemplate =>
        _trimmedTextTemplate ??= CreateTrimmedTextTemplate();

    /// <summary>
    /// The empty Binding binds the TextBlock to its data context, which is the ComboBoxItem content
    /// string; the ellipsis trimming keeps long names on one line in the narrow pickers. Sealing
    /// makes the template read-only before it is shared.
    /// </summary>
    private static System.Windows.DataTemplate CreateTrimmedTextTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new Binding());
        factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var template = new DataTemplate { VisualTree = factory };
        template.Seal();
        return template;
    }

    /// <summary>
    /// Rebuilds ContentRoot from scratch on each call. Items whose status (or state) is "deleted"
    /// or "sold", in any case, are dropped before counting. Each exit path sets
    /// _lastRenderedStorageStateKey from the same filtered list.
    /// </summary>
    private void RenderStorage()
    {
        MainScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var list = StorageItems(_dashboard, _storage)
            .Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("deleted", StringComparison.OrdinalIgnoreCase))
            .Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("sold", StringComparison.OrdinalIgnoreCase))
            .ToList();

        ContentRoot.Children.Clear();
        var top = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock
        {
            Text = GarageTotalText(list.Count),
            Foreground = Brush("#27F5FF"),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        var refreshBtn = new Button
        {
            Content = "↻",
            Width = 32,
            Height = 28,
            ToolTip = Loc.T("Ov_Garage_Refresh")
        };
        // The refresh button in the header and the retry button below both call RefreshStorageNow.
        refreshBtn.Click += async (_, _) => await RefreshStorageNow();
        Grid.SetColumn(refreshBtn, 1);
        top.Children.Add(refreshBtn);
        ContentRoot.Children.Add(top);

        if (_garageLoadError is not null)
        {
            // With cached items still present the error is shown as a stale-data notice above
            // them; with none it reads as a load failure.
            ContentRoot.Children.Add(new TextBlock
            {
                Text = Loc.F(
                    list.Count == 0 ? "Garage_LoadFailed" : "Garage_Stale",
                    AlvefenErrorText.Describe(_garageLoadError)),
                Foreground = Brush("#FFB347"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        // Both empty branches still call RenderMutationsAndEffects, so that section is drawn even
        // when there is nothing to pick.
        if (list.Count == 0)
        {
            if (_garageLoadError is not null)
            {
                _lastRenderedStorageStateKey = StorageStateKey(list);
                var load = Card();
                var retryBtn = new Button
                {
                    Content = Loc.T("Garage_Retry"),
                    Height = 32,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };
                retryBtn.Click += async (_, _) => await RefreshStorageNow();
                load.Child = retryBtn;
                ContentRoot.Children.Add(load);
                RenderMutationsAndEffects();
                return;
            }

            _lastRenderedStorageStateKey = StorageStateKey(list);
            var empty = Card();
            var es = new StackPanel();
            es.Children.Add(new TextBlock
            {
                Text = Loc.T("Ov_Garage_Empty"),
                Foreground = Brush("#7896A3"),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 10)
            });
            es.Children.Add(GarageCooldownLine());
            es.Children.Add(PackCurrentDinoButton());
            empty.Child = es;
            ContentRoot.Children.Add(empty);
            RenderMutationsAndEffects();
            return;
        }

        // The expanded layout takes over entirely; the two pickers below are built only in the
        // compact view.
        if (IsExpandedView)
        {
            RenderStorageExpanded(list, ReadDinoSpecies);
            _lastRenderedStorageStateKey = StorageStateKey(list);
            return;
        }

        // Groups species case-insensitively and sorts them, so "Rex" and "rex" share one entry;
        // each species item reads like "Rex (×3)" and keeps the bare name in Tag for lookups.
        var groups = list.GroupBy(ReadDinoSpecies, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var selectors = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        selectors.ColumnDefinitions.Add(new ColumnDefinition());
        selectors.ColumnDefinitions.Add(new ColumnDefinition());
        var speciesCombo = new ComboBox
        {
            Height = 34,
            Margin = new Thickness(0, 0, 4, 0)
        };
        foreach (var group in groups)
            speciesCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{group.Key} (×{group.Count()})",
                Tag = group.Key,
                ContentTemplate = TrimmedTextTemplate
            });
        var dinoCombo = new ComboBox
        {
            Height = 34,
            Margin = new Thickness(4, 0, 0, 0)
        };

        // These handlers are attached before the ones at the end of this method, so on a later
        // change the mutations section is redrawn before the dino list is refilled. The
        // _renderingMutations flag stops the redraw from re-entering while one is already running.
        foreach (var combo in new[] { speciesCombo, dinoCombo })
            combo.SelectionChanged += (_, _) =>
            {
                if (!_renderingMutations) RenderMutationsAndEffects();
            };

        selectors.Children.Add(speciesCombo);
        Grid.SetColumn(dinoCombo, 1);
        selectors.Children.Add(dinoCombo);
        ContentRoot.Children.Add(selectors);
        _storageDetails = new StackPanel();
        ContentRoot.Children.Add(_storageDetails);
        // The previously selected item, matched by key, decides which species opens first; with no
        // match the first sorted species is used.
        var prefer = list.FirstOrDefault(x => StorageItemKey(x).Equals(_selectedStorageKey, StringComparison.OrdinalIgnoreCase));
        _initialSpecies = prefer is null ? groups[0].Key : ReadDinoSpecies(prefer);
        // Set before the Fill handler is attached, so this selection does not fill the dino list;
        // the explicit Fill call below does. FindIndex returns -1 on no match, which Max turns
        // into 0. groups is non-empty here because the empty list returned earlier.
        speciesCombo.SelectedIndex = Math.Max(0, groups.FindIndex(g => g.Key.Equals(_initialSpecies, StringComparison.OrdinalIgnoreCase)));
        speciesCombo.SelectionChanged += OnSpeciesSelectionChanged;
        dinoCombo.SelectionChanged += OnDinoSelectionChanged;
        // Rebuilds the dino picker for the selected species, reading the Tag first and the
        // displayed text second. It selects the remembered key when that dino is in this species,
        // otherwise the first dino, which raises the dino selection handler.
        void Fill()
        {
            dinoCombo.Items.Clear();
            var specie = speciesCombo.SelectedItem as ComboBoxItem;
            var species = (specie?.Tag as string) ?? (specie?.Content?.ToString() ?? "");
            var dinos = groups.FirstOrDefault(g => g.Key.Equals(species, StringComparison.OrdinalIgnoreCase))?.ToList() ?? [];
            foreach (var d in dinos)
                dinoCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{StorageItemTitle(d)} · {JsonFx.FirstString(d, "-", "status", "state")}",
                    Tag = StorageItemKey(d),
                    ContentTemplate = TrimmedTextTemplate
                });
            if (dinoCombo.Items.Count > 0)
            {
                var preferred = dinos.FindIndex(x => StorageItemKey(x).Equals(_selectedStorageKey, StringComparison.OrdinalIgnoreCase));
                dinoCombo.SelectedIndex = preferred >= 0 ? preferred : 0;
            }
        }
        void OnSpeciesSelectionChanged(object sender, SelectionChangedEventArgs e) => Fill();
        // Remembering the key in a field lets the next RenderStorage rebuild reopen the same dino.
        void OnDinoSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dinoCombo.SelectedItem is ComboBoxItem { Tag: string key }) _selectedStorageKey = key;
            RenderSelectedStorage();
        }
        // The chosen dino's card (StorageDetailsCard) under the two pickers.
        void RenderSelectedStorage()
        {
            _storageDetails!.Children.Clear();
            // Looks the item up again by key in the filtered list; with no selection the details
            // panel is left empty.
            var selected = dinoCombo.SelectedItem is ComboBoxItem { Tag: string key }
                ? list.FirstOrDefault(x => StorageItemKey(x).Equals(key, StringComparison.OrdinalIgnoreCase))
                : null;
            if (selected is not null) _storageDetails.Children.Add(StorageDetailsCard(selected));
        }
        Fill();
        // Renders the details directly as well, so the panel is filled even when no dino selection
        // event was raised.
        RenderSelectedStorage();
        _lastRenderedStorageStateKey = StorageStateKey(list);
    }

    /// <summary>
    /// With no list given it applies the same deleted/sold filter as RenderStorage. The key is
    /// "err:" plus the load error code, then one "key|title|status" line per item, sorted
    /// case-insensitively so a reordered payload gives the same key; with no error and no items it
    /// is just "err:" and a newline.
    /// </summary>
    private string StorageStateKey(List<JsonNode>? list = null)
    {
        list ??= StorageItems(_dashboard, _storage)
            .Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("deleted", StringComparison.OrdinalIgnoreCase))
            .Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("sold", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return $"err:{_garageLoadError?.Code}\n" + string.Join("\n", list.Select(x => $"{StorageItemKey(x)}|{StorageItemTitle(x)}|{JsonFx.FirstString(x, "", "status", "state")}").OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks every non-null root across all listed paths and collects the children found there.
    /// Roots are searched in the order given, and paths in array order within each root.
    /// </summary>
    private List<JsonNode> StorageItems(params JsonNode?[] roots)
    {
        var keys = new[]
        {
            "entries", "items", "dinos", "tokens", "storage", "data",
            "garage.entries", "garage.items", "garage.dinos", "garage.tokens", "garage.data",
            "data.entries", "data.items", "data.dinos", "data.tokens", "data.garage.entries",
            "player.garage.entries", "player.dinos", "inventory", "inventory.entries"
        };

        // De-duplicates case-insensitively on the item key, falling back to the item's full JSON
        // text when the key is blank. The first occurrence wins, e.g. an item with id "a" under
        // the first root's "garage.entries" is kept and a later "a" under the second root's
        // "entries" is skipped.
        var bag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<JsonNode>();
        foreach (var root in roots.Where(x => x is not null))
        foreach (var key in keys)
        foreach (var child in JsonFx.Children(JsonFx.Get(root, key)))
        {
            if (child is null) continue;
            var parameterkey = StorageItemKey(child);
            if (string.IsNullOrWhiteSpace(parameterkey))
                parameterkey = child.ToJsonString();
            if (bag.Add(parameterkey)) result.Add(child);
        }

        return result;
    }

    /// <summary>
    /// Reads the first of the id-like fields in the listed order, with an empty string as the
    /// lookup's fallback.
    /// </summary>
    private string StorageItemKey(JsonNode item)
    {
        var id = JsonFx.FirstString(item, "",
            "id", "entryId", "garageId", "tokenId", "dinoId",
            "uid", "uuid");
        return id ?? Guid.NewGuid().ToString("N");
    }
}
