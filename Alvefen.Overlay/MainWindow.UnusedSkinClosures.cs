/*
 * Holds the small state objects behind the skin editor's WPF event handlers. Each class carries
 * the controls, model and owning window its handlers need, and its methods are attached as event
 * callbacks. Edits go from a handler into SkinEditorModel, then back out through visual updates
 * and the owner's _skinRefreshMain callback so the main editor view redraws. The color picker
 * keeps hue, saturation and value in shared fields that its mouse handlers update before ApplyHsv
 * writes them to the model. The preset, owned-skin and import contexts send list rendering,
 * loading, selling and clipboard paste back to MainWindow methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;
using Alvefen.Overlay.Services.SkinCodes;
using WpfColor = System.Windows.Media.Color;

namespace Alvefen.Overlay
{
    public partial class MainWindow
    {
        private sealed partial class SkinEditorContext
        {
            /// <summary>
            /// Redraws the editor from the model: the palette goes to the viewer with a debounce
            /// value of 150, and null Variation or Theme show as empty text. UpdateApplyState runs
            /// last, after the color rows and preview are redrawn.
            /// </summary>
            internal void Refresh()
            {
                viewer.SetPaletteDebounced(BuildPalette(), 150);
                variation.Text = model.Variation?.ToString(CultureInfo.InvariantCulture) ?? "";
                theme.Text = model.Theme?.ToString(CultureInfo.InvariantCulture) ?? "";
                RefreshColorRows();
                RefreshPreview();
                UpdateApplyState();
            }
        }

        private sealed class NumberFieldBinding
        {
            public TextBox box;
            public Func<int, bool> trySet;
            public SkinEditorContext context;

            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                // NumberStyles.None rejects signs and separators, so after Trim " 12 " parses to
                // 12 while "-3" or "1,2" fail. Because of &&, trySet is only called for a parsed
                // value, and its false result also marks the box invalid.
                bool valid = int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) && trySet(value);
                box.BorderBrush = (Brush)context.owner.FindResource(valid ? "NxBorderSubtle" : "NxDanger");
                // Runs on every keystroke, valid or not, so the apply button follows the current
                // field state.
                context.UpdateApplyState();
            }
        }

        private sealed class ColorTileClick
        {
            public int index;
            public SkinEditorContext context;

            internal void OnMouseUp(object sender, MouseButtonEventArgs e)
            {
                // The index is stored before OpenSkinSide, so it is already set when the colors
                // panel opens.
                context.owner._skinColorIndex = index;
                context.owner.OpenSkinSide("colors");
            }
        }

        private sealed class ActionClick
        {
            public Action click;

            /// <summary>
            /// Adapts a parameterless Action to the RoutedEventHandler signature.
            /// </summary>
            internal void OnClick(object sender, RoutedEventArgs e)
            {
                click();
            }
        }

        /// <summary>
        /// Hue is in degrees from 0 to 360; sat and val run from 0 to 1. The syncing flag stops
        /// OnHexChanged from reacting while SyncVisuals writes hexBox.
        /// </summary>
        private sealed class ColorPickerContext
        {
            public SkinEditorModel model;
            public string regionId;
            public MainWindow owner;
            public WrapPanel recent;
            public TextBlock recentLabel;
            public Border swatch;
            public Rectangle svBase;
            public double hue;
            public Ellipse svCursor;
            public double sat;
            public Canvas sv;
            public double val;
            public Border hueCursor;
            public Canvas hueBar;
            public bool syncing;
            public TextBox hexBox;

            internal void OnDone(object sender, RoutedEventArgs e)
            {
                // Reads the color back from the model, so the recent list stores the value the
                // model kept, not raw input.
                RememberRecent(model.ColorOf(regionId));
                owner.CloseSkinSide();
            }

            internal void RememberRecent(string hex)
            {
                // Removes duplicates without regard to case, so "#ff0000" and "#FF0000" count
                // once, and the newest color goes to the front. At most one entry is dropped per
                // call: a new color added to a full list pushes out the last, oldest one.
                owner._skinRecentColors.RemoveAll(h => string.Equals(h, hex, StringComparison.OrdinalIgnoreCase));
                owner._skinRecentColors.Insert(0, hex);
                if (owner._skinRecentColors.Count > SkinRecentColorsMax)
                {
                    owner._skinRecentColors.RemoveAt(owner._skinRecentColors.Count - 1);
                }
            }

            internal void RenderRecent()
            {
                recent.Children.Clear();
                // The "recent" label is hidden when the list is empty.
                recentLabel.Visibility = owner._skinRecentColors.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                foreach (string h in owner._skinRecentColors)
                {
                    Border chip = new Border
                    {
                        Width = 22,
                        Height = 22,
                        CornerRadius = new CornerRadius(4),
                        Background = owner.Brush(h),
                        BorderBrush = (Brush)owner.FindResource("NxBorderSubtle"),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 4, 4),
                        Cursor = Cursors.Hand,
                        ToolTip = h
                    };
                    // A chip click goes through ApplyHex, so the model still validates the stored
                    // color.
                    chip.MouseLeftButtonUp += (_, _) => ApplyHex(h);
                    recent.Children.Add(chip);
                }
            }

            internal void SyncVisuals(string hex)
            {
                swatch.Background = owner.Brush(hex);
                // The base fill is the pure hue at full saturation and value.
                svBase.Fill = new SolidColorBrush(SkinHsv.ToColor(hue, 1, 1));
                // The 12-wide cursor is centred by subtracting 6 and clamped inside the canvas.
                // With Width 200 and sat 1, 194 clamps to 188.
                Canvas.SetLeft(svCursor, Math.Clamp(sat * sv.Width - 6, 0, sv.Width - 12));
                Canvas.SetTop(svCursor, Math.Clamp((1 - val) * sv.Height - 6, 0, sv.Height - 12));
                // The 6-wide hue cursor maps degrees onto the bar: hue 180 on a 300-wide bar gives
                // 150 − 3 = 147.
                Canvas.SetLeft(hueCursor, Math.Clamp(hue / 360 * hueBar.Width - 3, 0, hueBar.Width - 6));
                // Writing hexBox fires OnHexChanged. The flag makes it skip, which avoids
                // re-entering ApplyHex.
                syncing = true;
                hexBox.Text = hex;
                syncing = false;
                // The main view is refreshed only if a callback is registered.
                owner._skinRefreshMain?.Invoke();
            }

            internal void ApplyHex(string hex)
            {
                // Returns without touching the visuals if the model rejects the color or its
                // stored value fails to parse. Otherwise HSV is derived from the stored value, so
                // the picker matches what the model kept.
                if (!model.SetColor(regionId, hex) || !SkinEditorModel.TryParseHex(model.ColorOf(regionId), out int r, out int g, out int b))
                {
                    return;
                }

                (hue, sat, val) = SkinHsv.FromRgb(r, g, b);
                SyncVisuals(model.ColorOf(regionId));
            }

            internal void ApplyHsv()
            {
                WpfColor color = SkinHsv.ToColor(hue, sat, val);
                // The SetColor result is ignored, but the visuals read model.ColorOf. If the model
                // kept its old color, that is what is shown, while hue, sat and val keep the
                // dragged values.
                model.SetColor(regionId, SkinEditorModel.ToHex(color.R, color.G, color.B));
                SyncVisuals(model.ColorOf(regionId));
            }

            internal void OnSvDown(object sender, MouseButtonEventArgs e)
            {
                // Mouse capture keeps move and up events coming to the canvas even when the
                // pointer leaves it.
                sv.CaptureMouse();
                Point position = e.GetPosition(sv);
                // X sets saturation from left to right, and Y is inverted so the top is value 1.
                // Point (50, 25) on a 200×100 square gives sat 0.25 and val 0.75.
                sat = Math.Clamp(position.X / sv.Width, 0, 1);
                val = 1 - Math.Clamp(position.Y / sv.Height, 0, 1);
                ApplyHsv();
            }

            internal void OnSvMove(object sender, MouseEventArgs e)
            {
                // Moves count only between OnSvDown and OnSvUp, while capture is held.
                if (!sv.IsMouseCaptured)
                {
                    return;
                }

                Point position = e.GetPosition(sv);
                sat = Math.Clamp(position.X / sv.Width, 0, 1);
                val = 1 - Math.Clamp(position.Y / sv.Height, 0, 1);
                ApplyHsv();
            }

            internal void OnSvUp(object sender, MouseButtonEventArgs e)
            {
                sv.ReleaseMouseCapture();
            }

            internal void OnHueDown(object sender, MouseButtonEventArgs e)
            {
                hueBar.CaptureMouse();
                // The X fraction is scaled to degrees: x 75 on a 300-wide bar gives hue 90.
                hue = Math.Clamp(e.GetPosition(hueBar).X / hueBar.Width, 0, 1) * 360;
                ApplyHsv();
            }

            internal void OnHueMove(object sender, MouseEventArgs e)
            {
                // Drags update the hue only while the bar holds capture from OnHueDown.
                if (!hueBar.IsMouseCaptured)
                {
                    return;
                }

                hue = Math.Clamp(e.GetPosition(hueBar).X / hueBar.Width, 0, 1) * 360;
                ApplyHsv();
            }

            internal void OnHueUp(object sender, MouseButtonEventArgs e)
            {
                hueBar.ReleaseMouseCapture();
            }

            internal void OnHexChanged(object sender, TextChangedEventArgs e)
            {
                // Partial hex typed by the user is ignored until it parses; then it is applied
                // like a picked color.
                if (!syncing && SkinEditorModel.TryParseHex(hexBox.Text, out _, out _, out _))
                {
                    ApplyHex(hexBox.Text);
                }
            }

            internal void OnReset(object sender, RoutedEventArgs e)
            {
                model.ResetRegion(regionId);
                // Applying the reset color again re-derives HSV and redraws the picker.
                ApplyHex(model.ColorOf(regionId));
            }
        }

        private sealed class PresetTabsContext
        {
            public WrapPanel tabs;
            public MainWindow owner;
            public bool showOwned;
            public StackPanel body;
            public SkinEditorModel model;

            /// <summary>
            /// Both buttons are rebuilt on every switch, so the active tab picks up the primary
            /// style and the other the ghost style.
            /// </summary>
            internal void RenderTabs()
            {
                tabs.Children.Clear();
                tabs.Children.Add(TabButton(Loc.T("Skin_Presets"), !showOwned, () =>
                {
                    showOwned = false;
                    RenderTabs();
                    RenderBody();
                }));
                // Only the owned-skins label is upper-cased, using the current culture.
                tabs.Children.Add(TabButton(Loc.T("Skin_OwnedSkins").ToUpper(CultureInfo.CurrentCulture), showOwned, () =>
                {
                    showOwned = true;
                    RenderTabs();
                    RenderBody();
                }));
            }

            internal Button TabButton(string text, bool active, Action click)
            {
                Button button = new Button
                {
                    Content = text,
                    Style = (Style)owner.FindResource(active ? "NxPrimaryButtonStyle" : "NxGhostButtonStyle"),
                    Height = 26,
                    FontSize = PlayerMapLabelSize,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                button.Click += (_, _) => click();
                return button;
            }

            internal void RenderBody()
            {
                // Cleared first, so each list builds into an empty panel.
                body.Children.Clear();
                if (showOwned)
                {
                    owner.BuildOwnedList(body);
                    return;
                }

                owner.BuildPresetList(body, model);
            }

            internal void RefreshIfPresets()
            {
                // Rebuilds only while the presets panel is open on the presets tab, so an outside
                // refresh does not replace the owned list.
                if (owner._skinSidePanel == "presets" && !showOwned)
                {
                    RenderBody();
                }
            }
        }

        private sealed class PresetListContext
        {
            public MainWindow owner;
            public SkinEditorModel model;
            public TextBox nameBox;
            public StackPanel body;
            public bool cloud;

            internal Task SaveAsync()
            {
                return owner.SavePresetAsync(model, nameBox.Text);
            }

            internal void AddSection(string title, IEnumerable<SkinPresetRow> list)
            {
                // The list is materialized once, so the count check and the loop enumerate it only
                // once; an empty section adds no heading.
                List<SkinPresetRow> rows = list.ToList();
                if (rows.Count == 0)
                {
                    return;
                }

                body.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = (Brush)owner.FindResource("NxTextMuted"),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 8, 0, 4)
                });
                foreach (SkinPresetRow row in rows)
                {
                    // The cloud flag is passed to every row in the section.
                    body.Children.Add(owner.PresetRow(row, model, cloud));
                }
            }
        }

        private sealed class PresetRowContext
        {
            public SkinEditorModel model;
            public SkinPresetRow item;
            public MainWindow owner;
            public ContextMenu menu;
            public Button more;

            internal void OnLoad(object sender, RoutedEventArgs e)
            {
                // Maps the load result to status text. WrongSpecies shows the preset's species and
                // then the model's. Any other result falls back to model.BlockedReason, then to
                // LoadFailedText.
                string status = model.LoadImported(item.Skin) switch
                {
                    PresetLoadResult.Loaded => string.Format(Loc.T("Skin_PresetLoaded"), item.Name),
                    PresetLoadResult.WrongSpecies => string.Format(Loc.T("Skin_PresetWrongSpecies"), item.Species, model.Species),
                    PresetLoadResult.NoValidColors => Loc.T("Skin_PresetNoColors"),
                    _ => model.BlockedReason ?? SkinEditorModel.LoadFailedText
                };
                owner.SetSkinStatus(status);
                // The main view refreshes after the status is set, whatever the outcome.
                owner._skinRefreshMain?.Invoke();
            }

            internal async void OnDelete(object sender, RoutedEventArgs e)
            {
                await owner.DeletePresetAsync(item);
            }

            internal async void OnMoveToWebsite(object sender, RoutedEventArgs e)
            {
                await owner.MovePresetToWebsiteAsync(item);
            }

            internal void OnMore(object sender, RoutedEventArgs e)
            {
                // The menu is anchored to the button before it opens, so it appears next to it.
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            }
        }

        private sealed class OwnedSkinContext
        {
            public OwnedSkinDto skin;
            public MainWindow owner;

            internal async void OnApply(object sender, RoutedEventArgs e)
            {
                await owner.SafeSkinAction(ApplyAsync, null);
            }

            internal async Task ApplyAsync()
            {
                // A non-null API error is turned into an InvalidOperationException with the
                // described text, so SafeSkinAction receives failures as exceptions.
                ApiResult result = await App.AlvefenApi.ApplyOwnedSkinAsync(skin.PresetId, CancellationToken.None);
                if (result.Error is not null)
                {
                    throw new InvalidOperationException(AlvefenErrorText.Describe(result.Error));
                }
            }

            internal async void OnSell(object sender, RoutedEventArgs e)
            {
                // Nothing is sent unless the user confirms. The name falls back from Name to
                // Species to "Skin".
                if (!ConfirmDialogWindow.Ask(
                        owner,
                        Loc.T("Skin_SellTitle"),
                        string.Format(Loc.T("Skin_SellText"), skin.Name ?? skin.Species ?? "Skin"),
                        Loc.T("Skin_Sell"),
                        Loc.T("Skin_Cancel")))
                {
                    return;
                }

                await owner.SafeSkinAction(SellAsync, null);
            }

            internal async Task SellAsync()
            {
                ApiResult result = await App.AlvefenApi.SellOwnedSkinAsync(skin.PresetId, CancellationToken.None);
                if (result.Error is not null)
                {
                    throw new InvalidOperationException(AlvefenErrorText.Describe(result.Error));
                }

                // Reached only when no error was thrown, so a failed sale publishes no
                // notification.
                owner.PublishShopNotification("sell", Loc.T("Notify_SkinSold"), skin.Name ?? skin.Species ?? "Skin");
            }
        }

        private sealed partial class SkinImportContext
        {
            public TextBox input;
            public StackPanel preview;
            public ImportedSkin parsed;
            public Button load;
            public MainWindow owner;
            public SkinEditorModel model;

            internal void PasteFromClipboard()
            {
                // If the clipboard has no text or reading it throws, input is left unchanged.
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        input.Text = Clipboard.GetText();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
