/*
 * Builds the skin editor's WPF content inside MainWindow. It draws a header, an access card that
 * replaces the editor while skin access is gated, the main editor body and a right-side panel for
 * colors, presets, import and export. Each render builds a fresh tree and assigns it as the child
 * of _skinMain or _skinSide, so nothing is updated in place. RenderSkinMain stores closures in
 * _skinRefreshMain and _skinApplyAvailabilityRefresh so later code can re-render the body or
 * refresh the apply button. An apply checks a gate, may prompt for sign-in, then has the API
 * prepare a payload that the player website applies, with _skinApplyBusy blocking overlapping
 * runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Features;
using Alvefen.Overlay.Services.PlayerWeb;
using Window = System.Windows.Window;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------- Skin editor

    // The header's "Dino · Female" subtitle — recomputed on every render, so a new
    // character's gender shows up here.
    private FrameworkElement SkinHeader(SkinEditorModel? model)
    {
        // Column 0 takes the remaining width for the titles, and the auto-sized column 1 keeps the
        // optional close button at its natural width on the right.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel();
        titles.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_EditorTitle"),
            Foreground = (Brush)FindResource("NxAccent"),
            FontSize = 13,
            FontWeight = FontWeights.Black,
        });
        // With no species only the editor title is shown. When Female is null the gender part is
        // dropped, so the line reads just the species; otherwise it reads species, a middle dot,
        // then GenderLabel.
        if (model?.Species is { } species)
        {
            titles.Children.Add(new TextBlock
            {
                Text = model.Female is null ? species : species + " · " + model.GenderLabel,
                Foreground = (Brush)FindResource("NxTextPrimary"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        header.Children.Add(titles);
        // The header grid becomes a drag area before the close button is added to it.
        MakeSkinDragArea(header);

        // The close button exists only in the standalone editor, and it closes this window.
        if (_standaloneSkinEditor)
        {
            var close = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("NxIconButtonStyle"),
                ToolTip = Loc.T("Skin_CloseF7"),
                VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetAutomationId(close, "SkinClose");
            close.Click += (_, _) => Close();
            Grid.SetColumn(close, 1);
            header.Children.Add(close);
        }

        return header;
    }

    /// <summary>The gated view for one player access state, presented on the YOUR SKIN card.</summary>
    private SkinAccessView CurrentSkinAccessView(SkinEditorModel model, string? errorCode)
        => SkinAccessPresentation.Decide(model.PageState, errorCode,
            App.PlayerWebsite.State, App.PlayerWebsite.CanSetSkin,
            App.PlayerWebsite.EntitlementChecking, App.PlayerWebsite.EntitlementTransient);

    /// <summary>
    /// Returns without doing anything until _skinMain exists. Otherwise it records the view in
    /// _skinShownAccessView, closes any side panel and replaces the whole main content with the
    /// gate card.
    /// </summary>
    private void RenderSkinAccess(SkinAccessView view, string? detail = null)
    {
        if (_skinMain == null)
        {
            return;
        }

        _skinShownAccessView = view;
        CloseSkinSide();
        // Top alignment keeps the short card from stretching; RenderSkinMain sets Stretch again
        // when the editor comes back.
        _skinMain.VerticalAlignment = VerticalAlignment.Top;

        var panel = new StackPanel();
        panel.Children.Add(SkinHeader(_skinModel));

        // The players-only gate: explain and offer website-bound actions, or the mutating
        // retry — rather than opening the editor or offering to save a skin.
        var (message, body) = SkinAccessPresentation.Texts(view, detail);

        var headerBox = new Border
        {
            Background = (Brush)FindResource("NxSurfaceRaised"),
            BorderBrush = (Brush)FindResource("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 4, 0, 0),
        };
        AutomationProperties.SetAutomationId(headerBox, "SkinAccessPanel");
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = message,
            Style = (Style)FindResource("NxValueStyle"),
            TextWrapping = TextWrapping.Wrap,
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = body,
            Style = (Style)FindResource("NxBodyStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Only these three views get buttons, and any other view shows text alone. The actions
        // panel is attached only when at least one button was added.
        switch (view)
        {
            case SkinAccessView.NoAccess:
                var discord = SkinAccessPresentation.CommunityUrl(App.Branding.CommunityUrl);
                // CommunityUrl can yield null, and then no Discord button is offered.
                if (discord != null)
                {
                    actions.Children.Add(SkinButton(Loc.T("Skin_Discord"), "SkinDiscord",
                        () => OpenExternal(discord)));
                }
                // Support only where the support feature is registered.
                if (OverlayFeatureRegistry.Current.Has("support"))
                {
                    actions.Children.Add(SkinButton(Loc.T("Skin_Support"), "SkinSupport", OpenSupportFromSkinEditor));
                }
                break;
            case SkinAccessView.NotConnected:
                actions.Children.Add(SkinButton(Loc.T("Skin_SignIn"), "SkinSignIn", SkinSignInFromAccess, primary: true));
                break;
            case SkinAccessView.TemporarilyUnavailable:
                actions.Children.Add(SkinButton(Loc.T("Skin_Retry"), "SkinRetry", SkinRetryFromAccess));
                break;
        }
        if (actions.Children.Count > 0)
        {
            headerStack.Children.Add(actions);
        }

        headerBox.Child = headerStack;
        panel.Children.Add(headerBox);
        _skinMain.Child = panel;
    }

    private void OpenSupportFromSkinEditor()
    {
        // The support panel opens on the owning window when there is one, otherwise on this
        // window. That window is shown and activated first so the panel is visible.
        var owner = _owner ?? this;
        owner.ShowOverlay();
        owner.Activate();
        owner.SetSupportPanelOpen(true);
    }

    /// <summary>
    /// Wraps the synchronous call in an already-completed Task for callers that need a
    /// Func&lt;Task&gt;.
    /// </summary>
    private Task OpenSupportFromSkinEditorAsync()
    {
        OpenSupportFromSkinEditor();
        return Task.CompletedTask;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler. Any failure is swallowed, so
    /// the click simply has no effect.
    /// </summary>
    private static Task OpenExternal(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser available */ }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adapts a synchronous action to the async overload. The returned Task is already complete, so
    /// the button re-enables as soon as the action returns.
    /// </summary>
    private Button SkinButton(string text, string automationId, Action action, bool primary = false)
        => SkinButton(text, automationId, () => { action(); return Task.CompletedTask; }, primary);

    /// <summary>
    /// One themed card button. Async buttons disable while their work runs and re-enable in
    /// a finally.
    /// </summary>
    private Button SkinButton(string text, string automationId, Func<Task> action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource(primary ? "NxPrimaryButtonStyle" : "NxSecondaryButtonStyle"),
            Height = 30,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 6),
            FontSize = 11,
        };
        AutomationProperties.SetAutomationId(button, automationId);
        // The button stays disabled while its action runs, which blocks double clicks. Exceptions
        // are swallowed, and the finally re-enables the button on every path.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); } catch { /* actions own their presentation */ }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Rebuilds the entire editor body for this model, and it runs again through _skinRefreshMain
    /// after selections change.
    /// </summary>
    private void RenderSkinMain(SkinEditorModel model)
    {
        if (_skinMain == null)
        {
            return;
        }
        // Stretch lets the DockPanel fill the height so the footer sits at the bottom edge.
        _skinMain.VerticalAlignment = VerticalAlignment.Stretch;

        // Header at the top, then the status/apply block pinned above the bottom edge;
        // the preview + controls scroll in between.
        var content = new DockPanel { LastChildFill = true };
        var header = SkinHeader(model);
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);

        // The footer must be added before the scroller: LastChildFill gives the remaining space to
        // the last child, which has to be the scroller.
        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        var notice = new TextBlock
        {
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // A new status block is created on every render, and SetSkinStatus always writes to the
        // latest one.
        _skinStatus = new TextBlock
        {
            Style = (Style)FindResource("NxHelpStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        AutomationProperties.SetAutomationId(_skinStatus, "SkinStatus");
        var apply = new Button
        {
            Style = (Style)FindResource("NxPrimaryButtonStyle"),
            Height = 38,
            FontSize = 12,
            FontWeight = FontWeights.Black,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(apply, "SkinApply");
        // The click captures this render's model. The button has no content here and is handed to
        // ApplyEntitlementAvailability together with the notice at the end of the render.
        apply.Click += async (_, _) => await ApplySkinDraftAsync(model);
        footer.Children.Add(notice);
        footer.Children.Add(_skinStatus);
        footer.Children.Add(apply);
        content.Children.Add(footer);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        scroller.Content = stack;
        content.Children.Add(scroller);

        // The redrawn model — it follows every control.
        var preview = new Border
        {
            Height = 170,
            CornerRadius = new CornerRadius(8),
            BorderBrush = (Brush)FindResource("NxBorderSubtle"),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        AutomationProperties.SetAutomationId(preview, "SkinPreview");
        // The viewer is kept in _skinRow1Viewer. With a species, the model loads with the current
        // palette as a fire-and-forget task with no cancellation. Without one, the viewer shows
        // BlockedReason or the default no-dino text.
        _skinRow1Viewer = GetSkinDinoViewer();
        var skinPreviewViewer = _skinRow1Viewer!;
        Dino3DViewerHost.Attach(skinPreviewViewer, preview);
        stack.Children.Add(preview);
        if (model.Species is { } speciesForPreview)
        {
            _ = skinPreviewViewer.LoadSpeciesAsync(speciesForPreview, SkinPreviewPalette(model), CancellationToken.None);
        }
        else
        {
            skinPreviewViewer.ShowEmpty(model.BlockedReason ?? SkinEditorModel.NoDinoText);
        }
        // 3 columns and no wrap: a WrapPanel left/right pair degenerates into 1 + 2 on a
        // side panel and would attach a label to the wrong control.
        _indices = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        for (int i = 0; i < 3; i++)
        {
            _indices.ColumnDefinitions.Add(new ColumnDefinition());
        }
        _variation = PickNumeric(model.Variation,
            value => model.SetVariation(value), "SkinVariation");
        AddSkinLabelled(Loc.T("Skin_Variation"), _variation, 0);

        // Pattern: a picker over the pattern catalog.
        _pattern = new ComboBox { Height = 28, FontSize = 12, IsEnabled = model.Loaded };
        AutomationProperties.SetAutomationId(_pattern, "SkinPattern");
        foreach (var index in model.PatternOptions)
        {
            // The label is formatted with index + 1 while Tag keeps the raw index, so pattern 0 is
            // shown to users as number 1.
            _pattern.Items.Add(new ComboBoxItem
            {
                Content = string.Format(Loc.T("Skin_PatternN"), index + 1), // the label users read
                Tag = index,
            });
        }
        // The initial selection is set before the handler is attached, so filling the picker does
        // not call SetPattern or trigger a refresh.
        SelectNumericItem(_pattern, model.Pattern);
        _pattern.SelectionChanged += (_, _) =>
        {
            // A re-render happens only when the item carries an int Tag and SetPattern reports a
            // change.
            if (_pattern.SelectedItem is ComboBoxItem { Tag: int index } && model.SetPattern(index))
            {
                RefreshSkinMain(true);
            }
        };
        AddSkinLabelled(Loc.T("Skin_Pattern"), _pattern, 1);

        _theme = PickNumeric(model.Theme,
            value => model.SetTheme(value), "SkinTheme");
        AddSkinLabelled(Loc.T("Skin_Theme"), _theme, 2);
        stack.Children.Add(_indices);

        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Skin_Colors"),
            Foreground = (Brush)FindResource("NxTextSecondary"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 4),
        });
        _colorList = new StackPanel();
        AutomationProperties.SetAutomationId(_colorList, "SkinColorList");
        stack.Children.Add(_colorList);

        var actions = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 0) };
        // A new Random is created on each render of the body.
        _rng = new Random();
        // Random, Reset, Import and Export need a loaded model; Presets is enabled in every case.
        actions.Children.Add(SkinActionButton(Loc.T("Skin_Random"), "SkinRandom", Randomize, model.Loaded));
        actions.Children.Add(SkinActionButton(Loc.T("Skin_Reset"), "SkinReset", ResetSkin, model.Loaded));
        actions.Children.Add(SkinActionButton(Loc.T("Skin_Presets"), "SkinPresets", () => OpenSkinSide("presets"), true));
        actions.Children.Add(SkinActionButton(Loc.T("Skin_Import"), "SkinImport", () => OpenSkinSide("import"), model.Loaded));
        actions.Children.Add(SkinActionButton(Loc.T("Skin_Export"), "SkinExport", () => OpenSkinSide("export"), model.Loaded));
        stack.Children.Add(actions);

        // Both closures capture this model instance, so later refreshes re-render and re-check the
        // same model.
        _skinRefreshMain = () => RenderSkinMain(model);
        _skinApplyAvailabilityRefresh = () => ApplyEntitlementAvailability(model, apply, notice);
        RefreshRow1SpeciesTiles();
        // Applied once now; the stored closure re-runs it when the busy state flips during an
        // apply.
        ApplyEntitlementAvailability(model, apply, notice);
        _skinMain.Child = content;
    }

    /// <summary>
    /// Empty text collapses the status line so it takes no space in the footer.
    /// </summary>
    private void SetSkinStatus(string text)
    {
        if (_skinStatus != null)
        {
            _skinStatus.Text = text;
            _skinStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private async Task ApplySkinDraftAsync(SkinEditorModel model)
    {
        // The busy flag stops a second click from starting another apply while one is still
        // awaiting.
        if (_skinApplyBusy || !model.CanApply)
        {
            return;
        }
        // Decided BEFORE anything mutates state — a disabled button is advisory, not the gate.
        var gate = SkinApplyPresentation.Gate(model.CanApply, App.PlayerWebsite.State, App.PlayerWebsite.CanSetSkin);
        // The same gate value later decides whether a sign-in prompt comes first.
        if (!SkinApplyPresentation.CanPress(gate))
        {
            return;
        }
        // The busy flag is set and the availability is refreshed so the button reflects it, and
        // the old status is cleared.
        _skinApplyBusy = true;
        _skinApplyAvailabilityRefresh?.Invoke();
        SetSkinStatus("");
        // Colors and indices are copied before any await, so edits made while the apply runs
        // change neither what is sent nor what MarkApplied records.
        var colors = model.Colors();
        var (variation, pattern, theme) = (model.Variation, model.Pattern, model.Theme);
        PlayerSkinApplyResult? outcome = null;
        try
        {
            // Early returns inside this try still pass through the finally, which clears the busy
            // flag.
            if (gate == SkinApplyGate.SignInOnApply)
            {
                // The prompt is local-only: declining costs nothing.
                if (!await PlayerAuthPromptWindow.AskAsync(this, App.PlayerAuth.State))
                {
                    return;
                }
                ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(this, false));
                // Success is judged from the website connection state, not from the sign-in result
                // that was just shown.
                if (App.PlayerWebsite.State != PlayerWebsiteAuthState.Connected)
                {
                    return; // declined, errored, or blocked: nothing applied
                }
                // Only an explicit false switches to the no-access card; any other value goes on
                // to prepare.
                if (App.PlayerWebsite.CanSetSkin == false)
                {
                    RenderSkinAccess(SkinAccessView.NoAccess);
                    return;
                }
            }
            // Prepare first; the website then applies the prepared payload.
            var prepared = await App.AlvefenApi.PrepareSkinApplyAsync(colors, variation, pattern, theme, CancellationToken.None);
            if (prepared.Error != null || prepared.Value == null)
            {
                // If the API returns neither an error nor a value, a generic skin_apply_failed
                // error is described instead.
                SetSkinStatus(DescribeSkinApplyError(prepared.Error ?? new ApiError("skin_apply_failed", Loc.T("Skin_ApplyFailed"))));
                return;
            }
            outcome = await App.PlayerWebsite.ApplySkinAsync(
                prepared.Value.WebsiteSlug, prepared.Value.ServerId, prepared.Value.Payload);
            // Access denied at apply time: show the no-access card; the draft stays open.
            if (outcome.Outcome == PlayerSkinApplyOutcome.AccessDenied)
            {
                RenderSkinAccess(SkinAccessView.NoAccess);
                return;
            }
            // Every other outcome, failures included, gets its text from ResultText.
            SetSkinStatus(SkinApplyPresentation.ResultText(outcome));
        }
        finally
        {
            // Runs on every exit from the try, so the apply button never stays in the busy state.
            _skinApplyBusy = false;
            _skinApplyAvailabilityRefresh?.Invoke();
        }

        // Continues only for a successful outcome; outcome stays null when an earlier step
        // returned.
        if (outcome is not { IsSuccess: true })
        {
            return;
        }
        // Records the snapshot taken before the awaits as the applied look.
        model.MarkApplied(colors, variation, pattern, theme);
        InvalidateCurrentSkinLook();
        // Done re-renders quickly; any other success leaves the notice up a little longer.
        await Task.Delay(outcome.Outcome == PlayerSkinApplyOutcome.Done ? 1500 : 4000);
        // After the delay the view is rebuilt only if the user is still on the skin tab.
        if (_tab == "skin")
        {
            RenderSkin();
        }
    }

    // ---- The right-side panel (colors / presets / import / export) ----
    private void RenderSkinSide()
    {
        // Needs the side host, a model and a chosen panel name, and does nothing otherwise.
        if (_skinSide == null || _skinModel == null || _skinSidePanel == null)
        {
            return;
        }
        var content = new DockPanel();

        // Title + close, pinned to the top; the panel body scrolls beneath it.
        var head = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Any name other than colors, presets or import is treated as export, for both the title
        // and the builder below.
        var title = _skinSidePanel switch
        {
            "colors" => Loc.T("Skin_Color"),
            "presets" => Loc.T("Skin_Presets"),
            "import" => Loc.T("Skin_ImportTitle"),
            _ => Loc.T("Skin_ExportTitle"),
        };
        head.Children.Add(new TextBlock
        {
            Text = title.ToUpper(CultureInfo.CurrentCulture),
            Foreground = (Brush)FindResource("NxAccent"),
            FontSize = 12,
            FontWeight = FontWeights.Black,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var close = new Button
        {
            Content = "✕",
            Style = (Style)FindResource("NxIconButtonStyle"),
            ToolTip = Loc.T("Skin_ClosePanel"),
        };
        AutomationProperties.SetAutomationId(close, "SkinSideClose");
        close.Click += (_, _) => CloseSkinSide();
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        // Side panel titlebar drag.
        MakeSkinDragArea(head);
        DockPanel.SetDock(head, Dock.Top);
        content.Children.Add(head);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var stack = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
        scroller.Content = stack;
        content.Children.Add(scroller);

        // Each builder fills the scrolling stack using the shared _skinModel.
        switch (_skinSidePanel)
        {
            case "colors":
                BuildColorPanel(stack, _skinModel);
                break;
            case "presets":
                BuildPresetPanel(stack, _skinModel);
                break;
            case "import":
                BuildImportPanel(stack, _skinModel);
                break;
            default:
                BuildExportPanel(stack, _skinModel);
                break;
        }
        _skinSide.Child = content;
        _skinRefreshMain?.Invoke(); // restage the body (and update the selection highlight)
    }
}
