/*
 * Holds the small callback objects that MainWindow creates for its dynamically built UI. Each one
 * carries the controls and values a handler needs, so the handler can be attached to an event
 * without a closure. Most of them write into MainWindow's private fields and then call back into
 * window methods to re-render, submit or close panels. Every field marked null! must be assigned
 * by whoever creates the object, before the handler fires. Some of them also unsubscribe
 * long-lived events when the window closes, or route work from other threads onto the window's
 * dispatcher.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;
using Alvefen.Overlay.Services.SkinCodes;
using Alvefen.Overlay.Support;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    // A 0-based index from a skin code as users read it (1-based), or "not in code".
    private static string FormatOptionalIndex(int? index) =>
        index is int value ? (value + 1).ToString(CultureInfo.CurrentCulture) : Loc.T("Skin_NotInCode");

    /// <summary>Skin code import: live preview of the pasted code and loading it into the editor model.</summary>
    private sealed partial class SkinCodeImport
    {
        /// <summary>
        /// The creator fills these fields before wiring OnInputChanged and OnLoadClick. The input
        /// box drives the preview panel, and the load button commits to the model.
        /// </summary>
        public MainWindow window = null!;
        public SkinEditorModel model = null!;
        public TextBox input = null!;
        public StackPanel preview = null!;
        public Button load = null!;
        /// <summary>
        /// Holds the last code that parsed successfully. RefreshPreview resets it on every edit,
        /// and OnLoadClick reads it, so a load always uses what the preview currently shows.
        /// </summary>
        public ImportedSkin? parsed;
        internal void RefreshPreview()
        {
            // The preview, the parsed result and the load button are reset first. An empty or
            // failed parse therefore never leaves stale rows or an enabled button behind.
            preview.Children.Clear();
            parsed = null;
            load.IsEnabled = false;
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                return;
            }

            // The parser returns either a Skin or an optional ErrorKey. When the Skin is null and
            // no key is given, the generic unsupported-code message is shown instead.
            var result = SkinCodeImporter.Parse(input.Text);
            var skin = result.Skin;
            if (skin == null)
            {
                preview.Children.Add(new TextBlock
                {
                    Text = Loc.T(result.ErrorKey ?? "Skin_CodeUnsupported"),
                    Foreground = (Brush)window.FindResource("NxWarning"),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            // The skin is stored before the species check below. The button state, not parsed, is
            // what blocks a load for the wrong species.
            parsed = skin;
            AddRow(Loc.T("Skin_Format"), skin.Format);
            if (skin.Species != null)
            {
                AddRow(Loc.T("Skin_Species"), skin.Species);
            }

            // The label is lowercased and then title-cased in the current culture, so a value such
            // as "COLORS" or "colors" shows as "Colors".
            AddRow(
                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Loc.T("Skin_Colors").ToLower(CultureInfo.CurrentCulture)),
                string.Format(Loc.T("Skin_ColorsDetected"), skin.Colors.Count));
            AddRow(Loc.T("Skin_Variation"), FormatOptionalIndex(skin.Variation));
            var patternLabel = Loc.T("Skin_Pattern");
            // Pattern is 0-based in the imported skin and shown 1-based. For example, Pattern 0 is
            // passed as 1 into the Skin_PatternN format. A null pattern shows the not-in-code
            // text.
            var patternValue = skin.Pattern is int pattern
                ? string.Format(Loc.T("Skin_PatternN"), pattern + 1)
                : Loc.T("Skin_NotInCode");
            AddRow(patternLabel, patternValue);
            AddRow(Loc.T("Skin_Theme"), FormatOptionalIndex(skin.Theme));

            var swatches = new StackPanel { Orientation = Orientation.Horizontal };
            swatches.Margin = new Thickness(0, 6, 0, 0);
            // One swatch is drawn per editor region, in the order of SkinEditorModel.Regions. A
            // region the code does not set is filled with #333333, and its tooltip is the null hex
            // left by the failed TryGetValue.
            foreach (var (region, _) in SkinEditorModel.Regions)
            {
                var swatch = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 4, 0) };
                swatch.Fill = window.Brush(skin.Colors.TryGetValue(region, out var hex) ? hex : "#333333");
                swatch.ToolTip = hex;
                swatches.Children.Add(swatch);
            }

            preview.Children.Add(swatches);
            if (skin.IsPartial)
            {
                var partialNote = new TextBlock { Text = Loc.T("Skin_PartialImport") };
                partialNote.Style = (Style)window.FindResource("NxHelpStyle");
                partialNote.TextWrapping = TextWrapping.Wrap;
                partialNote.Margin = new Thickness(0, 6, 0, 0);
                preview.Children.Add(partialNote);
            }

            var species = skin.Species;
            // The species is compared case-insensitively with the editor's species. The check only
            // applies when the code names a species, so codes without one pass straight through.
            if (species != null && !string.Equals(species, model.Species, StringComparison.OrdinalIgnoreCase))
            {
                var wrongSpecies = new TextBlock
                {
                    Text = string.Format(Loc.T("Skin_PresetWrongSpecies"), species, model.Species),
                    Foreground = (Brush)window.FindResource("NxWarning"),
                    TextWrapping = TextWrapping.Wrap
                };
                wrongSpecies.Margin = new Thickness(0, 6, 0, 0);
                preview.Children.Add(wrongSpecies);
                // Returning here keeps the load button disabled, which was set at the top, even
                // though parsed holds a skin.
                return;
            }

            // Loading also needs the editor model to be loaded. Otherwise the preview is shown,
            // but it cannot be applied.
            load.IsEnabled = model.Loaded;
        }

        /// <summary>
        /// Each row is a two-column grid: a muted label in a fixed 110-pixel column and the value
        /// in the remaining width, both at the player-map label size.
        /// </summary>
        internal void AddRow(string key, string value)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock
            {
                Text = key,
                Foreground = (Brush)window.FindResource("NxTextMuted"),
                FontSize = PlayerMapLabelSize
            });
            var valueText = new TextBlock
            {
                Text = value,
                Foreground = (Brush)window.FindResource("NxTextPrimary"),
                FontSize = PlayerMapLabelSize
            };
            Grid.SetColumn(valueText, 1);
            row.Children.Add(valueText);
            preview.Children.Add(row);
        }

        internal void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPreview();
        }

        internal void OnLoadClick(object sender, RoutedEventArgs e)
        {
            if (parsed == null)
            {
                return;
            }

            // LoadImported decides success. The status names the imported format only when the
            // result is Loaded, and any other result reports an invalid code.
            var result = model.LoadImported(parsed);
            window.SetSkinStatus(result == PresetLoadResult.Loaded
                ? string.Format(Loc.T("Skin_ImportLoaded"), parsed.Format)
                : Loc.T("Skin_CodeInvalid"));
            if (result == PresetLoadResult.Loaded)
            {
                // The side panel is closed only on success, so after a failure the pasted code
                // stays in place to be edited.
                window.CloseSkinSide();
            }
        }
    }

    private sealed class SkinCodeCopy
    {
        public string code = "";
        public MainWindow window = null!;

        /// <summary>
        /// Any exception from Clipboard.SetText is caught and turned into a failure status instead
        /// of propagating out of the click.
        /// </summary>
        internal void CopyToClipboard()
        {
            try
            {
                Clipboard.SetText(code);
                window.SetSkinStatus(Loc.T("Skin_CodeCopied"));
            }
            catch
            {
                window.SetSkinStatus(Loc.T("Skin_CopyFailed"));
            }
        }
    }

    /// <summary>
    /// Groups the controls and data of one shop-skin preview. All of its SkinPatternButton
    /// instances share the card.
    /// </summary>
    private sealed class SkinPreviewCard
    {
        public MainWindow window = null!;
        public ShopSkinDto skin = null!;
        public Dino3DViewerControl viewer = null!;
        public SkinPalette colors = null!;
        public TextBlock label = null!;
        public WrapPanel picker = null!;
    }

    private sealed class SkinPatternButton
    {
        public int index;
        public Button button = null!;
        public SkinPreviewCard card = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The chosen pattern is remembered per ShopSkinId in the window's dictionary. The
            // viewer is then re-rendered with the same palette and the new pattern index.
            card.window._skinPreviewPattern[card.skin.ShopSkinId] = index;
            card.viewer.SetLook(card.colors, index);
            // The label shows the index 1-based, so index 2 is passed as 3.
            card.label.Text = Loc.F("Shop_PreviewPatternLabel", index + 1);
            foreach (var other in card.picker.Children.OfType<Button>())
            {
                // Only the clicked button is tagged "Active". Every other button in the picker has
                // its Tag cleared, so exactly one pattern is marked.
                other.Tag = ReferenceEquals(other, button) ? "Active" : null;
            }
        }
    }

    private sealed class StatusHudVisibility
    {
        public IReadOnlyDictionary<string, bool> visible = null!;
        public MainWindow window = null!;

        /// <summary>
        /// A key missing from the dictionary counts as visible. For example, an empty map yields
        /// Visible = true, and only an explicit false hides the item. The position comes from the
        /// window's stored offset for that key.
        /// </summary>
        internal StatusHudItemState CreateState(string key)
        {
            return new StatusHudItemState
            {
                Visible = !visible.TryGetValue(key, out var shown) || shown,
                X = window.StatusHudItemOffset(key).X,
                Y = window.StatusHudItemOffset(key).Y
            };
        }
    }

    private sealed class StatusHudDisplayHook
    {
        public MainWindow window = null!;
        public EventHandler handler = null!;

        internal void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            // The work is queued on the window's dispatcher rather than run in the SystemEvents
            // callback, so Reposition touches the UI on the window's thread.
            window.Dispatcher.BeginInvoke(new Action(Reposition));
        }

        internal void Reposition()
        {
            window._statusHud?.Reposition();
            window.UpdateToastLift();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            // SystemEvents is static and keeps its subscribers alive. Removing the stored handler
            // on close detaches the window from it, and the status HUD is closed along with it.
            SystemEvents.DisplaySettingsChanged -= handler;
            window._statusHud?.Close();
        }
    }

    private sealed class SupportPanelCloseState
    {
        public int generation;
        public MainWindow window = null!;

        internal void OnCloseFinished()
        {
            // The popup is closed only if no newer open or close has bumped the generation since
            // this animation began, and if the panel is still meant to be closed. This stops a
            // late close animation from hiding a panel that was reopened.
            if (generation == window._supportPanelGeneration && !window._supportPanelOpen)
            {
                window.SupportPanelPopup.IsOpen = false;
            }

            if (!window.SupportPanelPopup.IsOpen)
            {
                // Passing null to BeginAnimation removes the running animation, so these
                // properties return to their base values. This happens only once the popup is
                // actually closed.
                window.SupportPanelSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                window.SupportPanel.BeginAnimation(UIElement.OpacityProperty, null);
                window.SupportPanelScrim.BeginAnimation(UIElement.OpacityProperty, null);
            }
        }
    }

    /// <summary>
    /// Adapts an EventHandler-style event, such as an animation's Completed, to a plain Action.
    /// </summary>
    private sealed class CompletionCallback
    {
        public Action completed = null!;

        internal void OnCompleted(object? sender, EventArgs e)
        {
            completed();
        }
    }

    private sealed class SupportTicketMatch
    {
        public string ticketId = "";

        internal bool Matches(PlayerTicketSummaryDto ticket)
        {
            // This is an ordinal, case-sensitive string comparison of the ticket id.
            return ticket.Id == ticketId;
        }
    }

    private sealed class SupportTicketSelect
    {
        public string id = "";
        public MainWindow window = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            window.SelectSupportTicket(id);
        }
    }

    private sealed class SupportTicketClose
    {
        public string ticketId = "";
        public MainWindow window = null!;

        /// <summary>
        /// The handler is async void because event handlers return void. The close request runs
        /// after the click returns.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await window.SubmitSupportCloseAsync(ticketId);
        }
    }

    private sealed class SupportReplyEditor
    {
        public MainWindow window = null!;
        public string ticketId = "";
        public TextBox box = null!;
        public TextBlock counter = null!;
        public Button send = null!;

        internal void UpdateState()
        {
            // The draft is saved per ticket on every change. The counter shows the length against
            // 4000. Send stays disabled while a support request is busy or the text fails
            // CanSubmitReply.
            window._supportReplyDrafts[ticketId] = box.Text;
            counter.Text = $"{box.Text.Length} / 4000";
            send.IsEnabled = !window._supportBusy && SupportPresentation.CanSubmitReply(box.Text);
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateState();
        }

        internal async void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Enter sends. Modifiers must equal Control exactly, so Ctrl+Shift+Enter or
            // a plain Enter falls through to normal text input.
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            // The event is marked handled before the await. The routed event finishes at the first
            // await, so setting it afterwards would have no effect.
            e.Handled = true;
            await window.SubmitSupportReplyAsync(ticketId, box.Text);
        }

        internal async void OnSendClick(object sender, RoutedEventArgs e)
        {
            await window.SubmitSupportReplyAsync(ticketId, box.Text);
        }
    }

    private sealed class SupportCreateForm
    {
        public MainWindow window = null!;
        public Button create = null!;
        public bool limitReached;
        public TextBlock subjectCounter = null!;
        public TextBlock bodyCounter = null!;
        public PlayerTicketCategoriesDto categories = null!;
        public TextBlock categoryHelp = null!;
        public ComboBox combo = null!;
        public TextBox subject = null!;
        public TextBox body = null!;

        internal void RetryCategories()
        {
            // The category load is started with true and is not awaited here.
            window.LoadSupportCategoriesAsync(true);
        }

        /// <summary>
        /// This returns true for every category except the one currently selected in the create
        /// form.
        /// </summary>
        internal bool IsOtherCategory(PlayerTicketCategoryDto category)
        {
            return category.Id != window._supportCreateCategory;
        }

        internal void UpdateState()
        {
            // Create needs three things: no request in flight, the ticket limit not reached, and
            // category, subject and body accepted by CanSubmitCreate. While busy, the button text
            // switches to the creating label.
            create.IsEnabled = !window._supportBusy && !limitReached
                && SupportPresentation.CanSubmitCreate(window._supportCreateCategory, window._supportCreateSubject, window._supportCreateBody);
            create.Content = Loc.T(window._supportBusy ? "Support_Creating" : "Support_CreateSubmit");
            subjectCounter.Text = $"{window._supportCreateSubject.Length} / 120";
            bodyCounter.Text = $"{window._supportCreateBody.Length} / 4000";
            // The help text comes from the selected category's description. An unknown category or
            // a blank description collapses the help line.
            var description = categories.Categories.FirstOrDefault(c => c.Id == window._supportCreateCategory)?.Description;
            categoryHelp.Text = description ?? "";
            categoryHelp.Visibility = string.IsNullOrWhiteSpace(description) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            // The stored category only changes when the selected item carries a string Tag. The
            // state is refreshed either way.
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string category)
            {
                window._supportCreateCategory = category;
            }

            UpdateState();
        }

        internal void OnSubjectChanged(object sender, TextChangedEventArgs e)
        {
            // UpdateState reads the window fields, not the text boxes, so each text change is
            // copied into the window before the refresh.
            window._supportCreateSubject = subject.Text;
            UpdateState();
        }

        internal void OnBodyChanged(object sender, TextChangedEventArgs e)
        {
            window._supportCreateBody = body.Text;
            UpdateState();
        }

        internal void OnBackClick(object sender, RoutedEventArgs e)
        {
            window.ShowSupportList();
        }

        internal async void OnCreateClick(object sender, RoutedEventArgs e)
        {
            await window.SubmitSupportCreateAsync();
        }
    }

    private sealed class RetryHandler
    {
        public Action retry = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            retry();
        }
    }

    private sealed class PlayerChangedSubscription
    {
        public EventHandler onPlayerChanged = null!;
        public MainWindow window = null!;

        internal void OnClosed(object? sender, EventArgs e)
        {
            window._currentPlayer.Changed -= onPlayerChanged;
        }
    }

    // A global hotkey (HotkeyService.Pressed) runs its action on the window's thread.
    private void OnHotkey(int id)
    {
        // The id is captured in an object, and Execute is queued on the dispatcher. The hotkey's
        // action always runs on the window's thread, whichever thread raised Pressed.
        var dispatch = new HotkeyDispatch { id = id, window = this };
        Dispatcher.BeginInvoke(new Action(dispatch.Execute));
    }

    private sealed class HotkeyDispatch
    {
        public int id;
        public MainWindow window = null!;

        internal void Execute()
        {
            // Ids 1 to 8, 30 and 31 map to fixed actions. Any other id is looked up as a tab
            // hotkey.
            switch (id)
            {
                case 1:
                    window.ToggleOverlay();
                    return;
                case 2:
                    // The skin editor and voice widget hotkeys do nothing unless their feature
                    // check passes.
                    if (IsSkinFeatureUsable())
                    {
                        window.OpenSkinEditorWindow();
                    }
                    return;
                case 3:
                    window.ToggleAdminPanelAsync();
                    return;
                case 6:
                    if (IsVoiceFeatureUsable())
                    {
                        window.ToggleVoiceWidget();
                    }
                    return;
                case 4:
                    window.ToggleMiniMap();
                    return;
                case 5:
                    // The shutdown reason includes the configured exit hotkey text.
                    App.RequestShutdown("exit-hotkey (" + App.Settings.ExitHotkey + ")");
                    return;
                case 7:
                    window.OnPlayerWheelHotkey();
                    return;
                case 8:
                    window.OnAdminWheelHotkey();
                    return;
                // Ids 30 and 31 share one handler. WydalanieHotkeyAction turns the id into the
                // action passed on.
                case 30:
                case 31:
                    window.OnWydalanieHotkey(WydalanieHotkeyAction(id));
                    return;
                default:
                    // Ids without a tab mapping are ignored.
                    var tab = HotkeyService.TabForId(id);
                    if (tab != null)
                    {
                        window.OnTabHotkey(tab);
                    }
                    return;
            }
        }
    }

    private sealed class StorageSelect
    {
        public string key = "";
        public MainWindow window = null!;

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the storage that is already selected, compared case-insensitively, skips
            // the re-render.
            if (key.Equals(window._selectedStorageId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            window._selectedStorageId = key;
            window.RenderStorage();
        }
    }

    private sealed class OverlayWindowHooks
    {
        public MainWindow window = null!;
        public Action websiteChanged = null!;
        public System.Windows.Threading.DispatcherTimer entitlementTimer = null!;

        internal void OnWebsiteChanged()
        {
            // The website state change is marshalled to the window's dispatcher before any UI is
            // touched.
            window.Dispatcher.BeginInvoke(new Action(RefreshSkinAccess));
        }

        internal void RefreshSkinAccess()
        {
            if (window._skinModel != null)
            {
                // If the access view computed from the model and the last error code differs from
                // the one on screen, the whole skin page is re-rendered. Otherwise only the
                // apply-availability callback runs, if one is set.
                var view = window.CurrentSkinAccessView(window._skinModel, window._skinLastErrorCode);
                if (window._skinShownAccessView != view)
                {
                    window.RenderSkin();
                    return;
                }
            }

            window._skinApplyAvailabilityRefresh?.Invoke();
        }

        internal void OnClosedUnsubscribe(object? sender, EventArgs e)
        {
            // Detaches the stored delegate from the app-wide website state event when the window
            // closes.
            App.PlayerWebsite.StateChanged -= websiteChanged;
        }

        internal void OnClosedStopTimer(object? sender, EventArgs e)
        {
            entitlementTimer.Stop();
        }

        internal void OnLoadedFocus(object sender, RoutedEventArgs e)
        {
            // Focus is requested through WPF and then through the native window handle. The handle
            // exists only when the window is presented through an HwndSource.
            window.Activate();
            window.Focus();
            Keyboard.Focus(window);
            if (PresentationSource.FromVisual(window) is HwndSource source)
            {
                SetForegroundWindow(source.Handle);
            }
        }
    }

    private sealed class DashboardReload
    {
        public PlayerReadOutcome presenceRead;
        public bool dashboardUpdated;
        public MainWindow window = null!;

        internal async Task LoadDashboardAsync()
        {
            // A window with an owner reuses the owner's dashboard and skips the API call entirely.
            if (window._owner != null)
            {
                window._dashboard = window._owner._dashboard;
                return;
            }

            try
            {
                // Without an API client nothing is read, so presenceRead keeps its default and
                // dashboardUpdated stays false.
                if (App.AlvefenApi != null)
                {
                    var (current, read) = await App.AlvefenApi.GetCurrentPlayerCheckedAsync(CancellationToken.None);
                    presenceRead = read;
                    // The player is applied even when it is null. Only a non-null player rebuilds
                    // the dashboard and sets dashboardUpdated.
                    window._currentPlayer.ApplyPlayer(current, "player");
                    if (current != null)
                    {
                        window._dashboard = AlvefenDashboardAdapter.Build(current);
                        dashboardUpdated = true;
                    }
                }
            }
            catch
            {
                // Any failure counts as a transient read and clears the current player, and the
                // existing dashboard is kept.
                presenceRead = PlayerReadOutcome.Transient;
                window._currentPlayer.ApplyPlayer(null, "player");
            }
        }
    }

    private sealed class ScrollRestore
    {
        public FrameworkElement board = null!;
        public double offset;

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The first ScrollViewer inside the board is scrolled back to the saved offset once it
            // loads. If there is none, nothing happens.
            VisualDescendants<ScrollViewer>(board).FirstOrDefault()?.ScrollToVerticalOffset(offset);
        }
    }

    private sealed partial class MapLayerToggles
    {
        public MainWindow window = null!;
        public Button trailToggle = null!;
        public Button poiToggle = null!;

        internal void OnTrailToggleClick(object sender, RoutedEventArgs e)
        {
            // The flag and the button text flip together. The trail layer is redrawn only when its
            // canvas already exists.
            window._showTrail = !window._showTrail;
            trailToggle.Content = Loc.T(window._showTrail ? "Ov_Map_TrailOn" : "Ov_Map_TrailOff");
            if (window._trailCanvas != null)
            {
                window.DrawTrailLayer(window._trailCanvas);
            }
        }
    }
}
