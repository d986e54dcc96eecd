/*
 * Builds the preset rows, the owned-skin list and the skin-code import panel of the skin editor
 * side panel, and runs the preset save, delete and move actions. A preset row's load button passes
 * the preset to SkinEditorModel.LoadImported, and its menu calls DeletePresetAsync or
 * MovePresetToWebsiteAsync. Saves go to the website store when _skinWebsitePresets reports cloud
 * availability, and to AlvefenApi otherwise. After a successful change, the matching cached list
 * (_skinWebsitePresets or _skinAlvefenPresets) is replaced, and the side panel is redrawn only
 * while "presets" is the open panel. The import panel hands its text box, preview and load button
 * to a SkinCodeImport instance that handles text changes and load clicks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Alvefen.Overlay.Services;
using PlayerWeb = Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// One preset row. A preset from another species stays visible, dimmed,
    /// with a warning tooltip on its load button.
    /// </summary>
    FrameworkElement PresetRow(PlayerWeb.SkinPresetRow item, SkinEditorModel model, bool cloud)
    {
        // Rows whose species does not match (item.Matches false) are drawn at 0.7 opacity but stay
        // fully interactive.
        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = (Brush)FindResource("NxSurfaceRaised"),
            Padding = new Thickness(8, 6, 6, 6),
            Margin = new Thickness(0, 0, 0, 4),
            Opacity = item.Matches ? 1 : 0.7
        };
        AutomationProperties.SetAutomationId(row, "SkinPresetRow");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = item.Name,
            Foreground = (Brush)FindResource("NxTextPrimary"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The subtitle shows the species, or an em dash when it is null, followed by a source
        // label; any source other than Overlay gets the website label.
        left.Children.Add(new TextBlock
        {
            Text = $"{item.Species ?? "—"} · {Loc.T(item.Source == PlayerWeb.SkinPresetSource.Overlay ? "Skin_SourceOverlay" : "Skin_SourceWebsite")}",
            Foreground = (Brush)FindResource("NxTextMuted"),
            FontSize = 10
        });
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Draws one 9-pixel dot per editor region, in SkinEditorModel.Regions order. Regions
        // missing from the preset's colors get #333333, so every row has as many dots as there are
        // regions.
        foreach (var region in SkinEditorModel.Regions)
        {
            swatches.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Margin = new Thickness(0, 0, 3, 0),
                Fill = Brush(item.Skin.Colors.TryGetValue(region.Id, out var col) ? col : "#333333")
            });
        }
        left.Children.Add(swatches);
        grid.Children.Add(left);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Load is enabled only once the model has loaded. For a mismatched species the tooltip
        // uses the same format string as the WrongSpecies status below, with the preset species
        // first and the current species second.
        var load = new Button
        {
            Content = Loc.T("Skin_Load"),
            Style = (Style)FindResource("NxSecondaryButtonStyle"),
            Height = 26,
            FontSize = PlayerMapLabelSize,
            Padding = new Thickness(8, 0, 8, 0),
            IsEnabled = model.Loaded,
            ToolTip = item.Matches
                ? Loc.T("Skin_LoadTooltip")
                : string.Format(Loc.T("Skin_PresetWrongSpecies"), item.Species, model.Species)
        };
        AutomationProperties.SetAutomationId(load, "SkinPresetLoad");
        load.Click += (_, _) =>
        {
            // The LoadImported result picks the status text. Any result not listed falls back to
            // model.BlockedReason, then to LoadFailedText when that is null.
            var status = model.LoadImported(item.Skin) switch
            {
                PresetLoadResult.Loaded => string.Format(Loc.T("Skin_PresetLoaded"), item.Name),
                PresetLoadResult.WrongSpecies => string.Format(Loc.T("Skin_PresetWrongSpecies"), item.Species, model.Species),
                PresetLoadResult.NoValidColors => Loc.T("Skin_PresetNoColors"),
                _ => model.BlockedReason ?? SkinEditorModel.LoadFailedText,
            };
            SetSkinStatus(status);
            // The main view refresh runs after every click, whatever the load result; the delegate
            // may be null.
            _skinRefreshMain?.Invoke();
        };
        actions.Children.Add(load);
        var more = new Button
        {
            Content = "⋯",
            Style = (Style)FindResource("NxIconButtonStyle"),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = Loc.T("Skin_More")
        };
        AutomationProperties.SetAutomationId(more, "SkinPresetMore");
        // One menu is built per row and opened by the ⋯ click with PlacementTarget set to the
        // button, so it appears beside the button.
        var menu = new ContextMenu();
        var del = new MenuItem { Header = Loc.T("Skin_Delete") };
        del.Click += async (_, _) => await DeletePresetAsync(item);
        menu.Items.Add(del);
        // Delete is always offered, but moving to the website is offered only for overlay-source
        // presets and only when the cloud flag is true.
        if (item.Source == PlayerWeb.SkinPresetSource.Overlay && cloud)
        {
            var move = new MenuItem { Header = Loc.T("Skin_MoveToWebsite") };
            move.Click += async (_, _) => await MovePresetToWebsiteAsync(item);
            menu.Items.Add(move);
        }
        more.Click += (_, _) =>
        {
            menu.PlacementTarget = more;
            menu.IsOpen = true;
        };
        actions.Children.Add(more);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        row.Child = grid;
        return row;
    }

    async Task SavePresetAsync(SkinEditorModel model, string name)
    {
        // Returns silently unless the model is loaded, has a species and has a non-null female
        // flag. The female value is captured for the website payload.
        if (!model.Loaded || model.Species is null || model.Female is not { } female) return;
        // A blank name becomes the species followed by the local day, month, hour and minute;
        // other names are trimmed.
        var cleanName = string.IsNullOrWhiteSpace(name)
            ? $"{model.Species} {DateTime.Now:dd.MM. HH:mm}"
            : name.Trim();
        // Missing variation, pattern or theme values are stored as 0.
        var variation = model.Variation ?? 0;
        var pattern = model.Pattern ?? 0;
        var theme = model.Theme ?? 0;
        var colors = model.Colors();
        // A null _skinWebsitePresets or any availability other than Cloud sends the save to
        // AlvefenApi.
        if (_skinWebsitePresets?.Availability == PlayerWeb.WebsitePresetsAvailability.Cloud)
        {
            var payload = PlayerWeb.WebsiteSkinPresets.Create(
                Guid.NewGuid().ToString(), cleanName, model.Species, female, colors,
                variation, pattern, theme, DateTimeOffset.UtcNow);
            // The new GUID id is read back from the payload so the second delegate can check that
            // the read list contains it. The first delegate adds the payload to a fresh list. A
            // null result counts as a failure and leaves the cache unchanged.
            var id = payload["id"]!.GetValue<string>();
            var saved = await App.PlayerWebsite.UpdateSkinPresetsAsync(
                fresh => PlayerWeb.WebsiteSkinPresets.WithAdded(fresh, payload),
                read => read.Presets.Any(x => x.Id == id));
            if (saved is null)
            {
                SetSkinStatus(Loc.T("Skin_PresetSaveFailed"));
                return;
            }
            _skinWebsitePresets = saved;
        }
        else
        {
            var created = await App.AlvefenApi.CreateSkinPresetAsync(
                cleanName, model.Species, colors, variation: variation, pattern: pattern, theme: theme, ct: CancellationToken.None);
            if (created is null)
            {
                SetSkinStatus(Loc.T("Skin_PresetSaveFailed"));
                return;
            }
            // Any exception while refreshing is swallowed and keeps the old cached list, and the
            // save is still reported as successful.
            try { _skinAlvefenPresets = await App.AlvefenApi.GetSkinPresetsAsync(CancellationToken.None); }
            catch { }
        }
        SetSkinStatus(string.Format(Loc.T("Skin_PresetSaved"), cleanName));
        // Redraws only when the presets panel is the one shown, so other side panels are not
        // replaced.
        if (_skinSidePanel == "presets") RenderSkinSide();
    }

    async Task DeletePresetAsync(PlayerWeb.SkinPresetRow item)
    {
        // Nothing is changed unless the user confirms the dialog.
        if (!ConfirmDialogWindow.Ask(this, Loc.T("Skin_DeleteTitle"),
                string.Format(Loc.T("Skin_DeleteText"), item.Name),
                Loc.T("Skin_Delete"), Loc.T("Skin_Cancel")))
        {
            return;
        }
        // Website rows are removed through the website store, and the check requires that no
        // preset with that id remains in the read list.
        if (item.Source == PlayerWeb.SkinPresetSource.Website)
        {
            var saved = await App.PlayerWebsite.UpdateSkinPresetsAsync(
                fresh => PlayerWeb.WebsiteSkinPresets.WithRemoved(fresh, item.Id),
                read => read.Presets.All(x => x.Id != item.Id));
            if (saved is null)
            {
                SetSkinStatus(Loc.T("Skin_PresetDeleteFailed"));
                return;
            }
            _skinWebsitePresets = saved;
        }
        else if (Guid.TryParse(item.Id, out var id))
        {
            if (!await App.AlvefenApi.DeleteSkinPresetAsync(id, CancellationToken.None))
            {
                SetSkinStatus(Loc.T("Skin_PresetDeleteFailed"));
                return;
            }
            try { _skinAlvefenPresets = await App.AlvefenApi.GetSkinPresetsAsync(CancellationToken.None); }
            catch { }
        }
        // Unlike save and move, a successful delete sets no status message.
        if (_skinSidePanel == "presets") RenderSkinSide();
    }

    /// <summary>Move preset: create cloud entry first, then remove the local copy.</summary>
    async Task MovePresetToWebsiteAsync(PlayerWeb.SkinPresetRow item)
    {
        // Moving needs the row's AlvefenPreset and a known female flag. That flag comes from the
        // current editor model, not from the preset.
        if (item.AlvefenPreset is not { } preset || _skinModel?.Female is not { } female) return;
        // A null or empty species stops the move before anything is written.
        if (preset.Species is not { Length: > 0 } species) return;
        // Builds a color for every region with case-insensitive keys. Regions absent from the
        // preset are filled from the current editor model's ColorOf, so the website copy can carry
        // colors from the current draft.
        var colors = SkinEditorModel.Regions.ToDictionary(
            r => r.Id,
            r => item.Skin.Colors.TryGetValue(r.Id, out var col) ? col : _skinModel.ColorOf(r.Id),
            StringComparer.OrdinalIgnoreCase);
        // Reuses the preset's GUID as the website id and keeps its UpdatedAt timestamp; the same
        // id string is then checked after the update.
        var payload = PlayerWeb.WebsiteSkinPresets.Create(
            preset.Id.ToString(), preset.Name, species, female, colors,
            preset.Variation ?? 0, preset.Pattern ?? 0, preset.Theme ?? 0, preset.UpdatedAt);
        var id = preset.Id.ToString();
        var saved = await App.PlayerWebsite.UpdateSkinPresetsAsync(
            fresh => PlayerWeb.WebsiteSkinPresets.WithAdded(fresh, payload),
            read => read.Presets.Any(x => x.Id == id));
        if (saved is null)
        {
            SetSkinStatus(Loc.T("Skin_PresetMoveFailed"));
            return;
        }
        _skinWebsitePresets = saved;
        // The local delete runs only after the website write is confirmed. Its boolean result is
        // not checked, so the move is reported either way.
        await App.AlvefenApi.DeleteSkinPresetAsync(preset.Id, CancellationToken.None);
        try { _skinAlvefenPresets = await App.AlvefenApi.GetSkinPresetsAsync(CancellationToken.None); }
        catch { }
        SetSkinStatus(string.Format(Loc.T("Skin_PresetMoved"), preset.Name));
        if (_skinSidePanel == "presets") RenderSkinSide();
    }

    /// <summary>Owned skins – offered, never applied automatically.</summary>
    void BuildOwnedList(StackPanel body)
    {
        // A null _skinOwned shows the loading text, while a set Error is shown through
        // AlvefenErrorText.Describe.
        if (_skinOwned is null || _skinOwned.Error is not null)
        {
            body.Children.Add(new TextBlock
            {
                Text = _skinOwned?.Error is { } err ? AlvefenErrorText.Describe(err) : Loc.T("Skin_Loading"),
                Style = (Style)FindResource("NxHelpStyle")
            });
            return;
        }
        // A null Value or an empty Skins list shows the no-owned message instead of rows.
        if (_skinOwned.Value is not { Skins: not [] and var skins })
        {
            body.Children.Add(new TextBlock
            {
                Text = Loc.T("Skin_NoOwned"),
                Style = (Style)FindResource("NxHelpStyle")
            });
            return;
        }
        body.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_OwnedHint"),
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        foreach (var owned in _skinOwned.Value.Skins)
        {
            // Each iteration's skin is captured by the apply and sell handlers below.
            var skin = owned;
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = (Brush)FindResource("NxSurfaceRaised"),
                Padding = new Thickness(8, 6, 6, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            // The title falls back from Name to Species to "Skin". An applied skin gets the active
            // suffix and the success color; a null Applied counts as not applied.
            left.Children.Add(new TextBlock
            {
                Text = (skin.Name ?? skin.Species ?? "Skin")
                       + (skin.Applied == true ? " · " + Loc.T("Skin_Active") : ""),
                Foreground = (Brush)FindResource(skin.Applied == true ? "NxSuccess" : "NxTextPrimary"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            });
            left.Children.Add(SkinColorSwatchRow(skin.Colors));
            grid.Children.Add(left);
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Apply needs a skin that is not yet applied and has a non-blank PresetId. The ⋯
            // button, and with it selling, needs only the PresetId.
            var apply = new Button
            {
                Content = Loc.T("Skin_ApplyOwned"),
                Style = (Style)FindResource("NxSecondaryButtonStyle"),
                Height = 26,
                FontSize = PlayerMapLabelSize,
                Padding = new Thickness(8, 0, 8, 0),
                IsEnabled = skin.Applied != true && !string.IsNullOrWhiteSpace(skin.PresetId)
            };
            apply.Click += async (_, _) => await ApplyOwnedAsync(skin);
            actions.Children.Add(apply);
            var more = new Button
            {
                Content = "⋯",
                Style = (Style)FindResource("NxIconButtonStyle"),
                Margin = new Thickness(4, 0, 0, 0),
                IsEnabled = !string.IsNullOrWhiteSpace(skin.PresetId)
            };
            var menu = new ContextMenu();
            var sell = new MenuItem { Header = Loc.T("Skin_Sell") };
            sell.Click += async (_, _) => await ResellOwnedAsync(skin);
            menu.Items.Add(sell);
            more.Click += (_, _) =>
            {
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            };
            actions.Children.Add(more);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            row.Child = grid;
            body.Children.Add(row);
        }
    }

    /// <summary>Tab 3 – paste a skin code, parse, load into draft.</summary>
    void BuildImportPanel(StackPanel content, SkinEditorModel model)
    {
        content.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_Code"),
            Foreground = (Brush)FindResource("NxTextSecondary"),
            FontSize = PlayerMapLabelSize,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // Multi-line monospace box that caps typed input at 16,384 characters.
        var input = new TextBox
        {
            Height = 110,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = PlayerMapLabelSize,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 16_384
        };
        AutomationProperties.SetAutomationId(input, "SkinImportInput");
        content.Children.Add(input);
        var paste = SkinButton(Loc.T("Skin_PasteClipboard"), "SkinImportPaste", () =>
        {
            // The text is replaced only when the clipboard holds text. Setting Text raises
            // TextChanged, so the preview updates through the same handler as typing.
            if (Clipboard.ContainsText()) input.Text = Clipboard.GetText();
        }, false);
        paste.Margin = new Thickness(0, 6, 0, 0);
        content.Children.Add(paste);
        var preview = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        AutomationProperties.SetAutomationId(preview, "SkinImportPreview");
        content.Children.Add(preview);
        // Starts disabled. Nothing in this method enables it; only the SkinCodeImport handlers
        // wired below receive it.
        var load = new Button
        {
            Content = Loc.T("Skin_LoadIntoDraft"),
            Style = (Style)FindResource("NxPrimaryButtonStyle"),
            Height = 32,
            Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = false
        };
        AutomationProperties.SetAutomationId(load, "SkinImportLoad");
        content.Children.Add(load);
        content.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_ImportNotApplied"),
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // Live preview of the pasted code; loading puts it into the draft (not applied).
        var import = new SkinCodeImport { window = this, model = model, input = input, preview = preview, load = load };
        // Handlers are attached after every control has been created and added, so the import
        // object's references are all in place before the first event.
        input.TextChanged += import.OnInputChanged;
        load.Click += import.OnLoadClick;
    }
} // Namespace: Alvefen.Overlay
