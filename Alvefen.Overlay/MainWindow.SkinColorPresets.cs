/*
 * Builds the skin editor's side panels: a colour picker for one skin region and a presets panel
 * with a Presets tab and an Owned skins tab. In the picker, the locals hue, sat and val are shared
 * by the SV square, the hue bar, the hex box and the recent-colour chips. Each input updates them,
 * then writes the hex to the model and redraws the swatch and cursors. A syncing flag stops the
 * code's own writes to the hex box from re-entering its TextChanged handler. The presets panel
 * starts an async load into _skinWebsitePresets, and the callback then renders the list, which
 * shows a loading note while that field is still null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;
using WinF = System.Windows.Forms;
using WpfApp = System.Windows.Application;
using MediaColor = System.Windows.Media.Color;
using DColor = System.Drawing.Color;
using SdPoint = System.Drawing.Point;
using WpfPoint = System.Windows.Point;
using Application = System.Windows.Application;

namespace Alvefen.Overlay;

public partial class MainWindow
{
	private void BuildColorPanel(StackPanel content, SkinEditorModel model)
	{
		string regionId;
		// Clamps the stored index so an out-of-range value picks the nearest region; with 5
		// regions, an index of 7 opens region 4.
		var title = SkinEditorModel.Regions[Math.Clamp(_skinColorIndex, 0, SkinEditorModel.Regions.Count - 1)];
		regionId = title.Item1;
		var regionTitle = title.Item2;
		double hue = 0, sat = 0, val = 0;
		// True only while code itself assigns hexBox.Text, so the TextChanged handler returns
		// early instead of parsing the text again and writing the model a second time.
		var syncing = false;

		content.Children.Add(new TextBlock
		{
			Text = regionTitle,
			Foreground = (Brush)FindResource("NxTextPrimary"),
			FontSize = 15,
			FontWeight = FontWeights.SemiBold,
		});

		var swatch = new Border
		{
			Height = ShopRowPreviewSize,
			CornerRadius = new CornerRadius(6),
			Margin = new Thickness(0, 8, 0, 8),
			BorderBrush = (Brush)FindResource("NxBorderSubtle"),
			BorderThickness = new Thickness(1),
		};
		content.Children.Add(swatch);

		// ---- saturation/value square ----
		var sv = new Canvas
		{
			Width = 288,
			Height = 140,
			Cursor = Cursors.Cross,
			ClipToBounds = true,
			// touch/pen-drag target on the field
			Background = Brushes.Transparent,
		};
		AutomationProperties.SetAutomationId(sv, "SkinColorPicker");
		// svBase is filled with the pure hue by ApplyHueCursor. The white overlay fades across the
		// square so the left edge has zero saturation, and the black overlay fades down so the
		// bottom has zero value.
		var svBase = new Rectangle { Width = 288, Height = 140, RadiusX = 6, RadiusY = 6 };          // hue colour
		var svW = new Rectangle
		{
			Width = 288, Height = 140, RadiusX = 6, RadiusY = 6,
			Fill = new LinearGradientBrush(Colors.White, MediaColor.FromArgb(0, 255, 255, 255), new WpfPoint(0, 0), new WpfPoint(1, 0)),
		};  // white → transparent
		var svB = new Rectangle
		{
			Width = 288, Height = 140, RadiusX = 6, RadiusY = 6,
			Fill = new LinearGradientBrush(MediaColor.FromArgb(0, 0, 0, 0), Colors.Black, new WpfPoint(0, 0), new WpfPoint(0, 1)),
		};  // transparent → black
		var svCursor = new Ellipse
		{
			Width = 12, Height = 12,
			Stroke = Brushes.White, StrokeThickness = 2,
		};
		// Order sets the drawing order: the cursor is added last so it is drawn above all three
		// gradient layers.
		foreach (var child in new UIElement[] { svBase, svW, svB, svCursor })
			sv.Children.Add(child);
		content.Children.Add(sv);

		// ---- hue spectrum ----
		var hueBar = new Canvas
		{
			Width = 288,
			Height = 16,
			Cursor = Cursors.Hand,
			Background = Brushes.Transparent,
			Margin = new Thickness(0, 8, 0, 8),
		};
		var hueRect = new Rectangle { Width = 288, Height = 16, RadiusX = 6, RadiusY = 6 };
		hueRect.Fill = new LinearGradientBrush(new GradientStopCollection
		{
			new GradientStop(Colors.Red, 0.00),
			new GradientStop(Colors.Yellow, 0.17),
			new GradientStop(Colors.Lime, 0.33),
			new GradientStop(Colors.Cyan, 0.50),
			new GradientStop(Colors.Blue, 0.67),
			new GradientStop(Colors.Magenta, 0.83),
			new GradientStop(Colors.Red, 1.00),
		}, new WpfPoint(0, 0), new WpfPoint(1, 0));
		hueBar.Children.Add(hueRect);
		var hueCursor = new Border
		{
			Width = 6, Height = 16,
			BorderBrush = Brushes.White, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(2),
		};
		hueBar.Children.Add(hueCursor);
		content.Children.Add(hueBar);

		// ---- hex entry ----
		var hexRow = new Grid();
		hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		hexRow.ColumnDefinitions.Add(new ColumnDefinition());
		hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var hexLabel = new TextBlock
		{
			Text = "HEX",
			Foreground = (Brush)FindResource("NxTextMuted"),
			FontSize = PlayerMapLabelSize,
			FontWeight = FontWeights.Bold,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0),
		};
		hexRow.Children.Add(hexLabel);
		var hexBox = new TextBox
		{
			Height = 28,
			FontFamily = new System.Windows.Media.FontFamily("Consolas"),
			FontSize = 12,
			MaxLength = 7,
		};
		AutomationProperties.SetAutomationId(hexBox, "SkinHex");
		Grid.SetColumn(hexBox, 1);
		hexRow.Children.Add(hexBox);
		var resetRegion = new Button
		{
			Content = "↺",
			Style = (Style)FindResource("NxIconButtonStyle"),
			ToolTip = Loc.T("Skin_ResetRegion"),
			Margin = new Thickness(6, 0, 0, 0),
		};
		Grid.SetColumn(resetRegion, 2);
		hexRow.Children.Add(resetRegion);
		content.Children.Add(hexRow);

		// ---- recent colours ----
		var recentLabel = new TextBlock
		{
			Text = Loc.T("Skin_RecentColors"),
			Foreground = (Brush)FindResource("NxTextMuted"),
			FontSize = 10,
			FontWeight = FontWeights.Bold,
			Margin = new Thickness(0, 12, 0, 4),
		};
		content.Children.Add(recentLabel);
		var recent = new WrapPanel();
		content.Children.Add(recent);

		var done = new Button
		{
			Content = Loc.T("Skin_ColorDone"),
			Style = (Style)FindResource("NxPrimaryButtonStyle"),
			Height = 32,
			Margin = new Thickness(0, 14, 0, 0),
		};
		AutomationProperties.SetAutomationId(done, "SkinColorDone");
		done.Click += (_, _) => { RememberRecent(model.ColorOf(regionId)); CloseSkinSide(); }; // back to swatch picker
		content.Children.Add(done);

		// ---- interaction wiring ----
		void ApplyHueCursor()
		{
			// Centres the 6-px cursor on the hue's position along the fixed 288-px width; hue 180
			// gives 288 × 0.5 − 3 = 141.
			hueCursor.Margin = new Thickness(hueBar.Width * (hue / 360) - 3, 0, 0, 0);
			svBase.Fill = new SolidColorBrush(SkinHsv.ToColor(hue, 1, 1));
		}

		void ApplySvCursor()
		{
			// Offsets by half the 12-px ellipse. Value is inverted because the top of the square
			// is full value; sat 0.5 and val 0.25 give left 138 and top 0.75 × 140 − 6 = 99.
			Canvas.SetLeft(svCursor, sat * 288 - 6);
			Canvas.SetTop(svCursor, (1 - val) * 140 - 6);
		}

		// Text that fails to parse is ignored. The hex box is rewritten in upper case under the
		// syncing flag, so this does not write the model; callers that need that call SetColor
		// themselves.
		void ApplyHex(string hexText)
		{
			if (!SkinEditorModel.TryParseHex(hexText, out var r, out var g, out var b)) return;
			(hue, sat, val) = SkinHsv.FromRgb(r, g, b);
			syncing = true;
			hexBox.Text = hexText.ToUpperInvariant();
			syncing = false;
			UpdateSwatch(hexBox.Text);
			ApplyHueCursor();
			ApplySvCursor();
		}

		// Takes a point relative to sv. It returns before layout, when ActualWidth is 0, which
		// also avoids dividing by zero; hue is left unchanged. Clamping holds captured drags past
		// the edges at the bounds: x 144 and y 35 on 288×140 give sat 0.5 and val 0.75.
		void Pick(double clientX, double clientY)
		{
			var (px, py) = (clientX, clientY);
			if (sv.ActualWidth <= 0) return;
			sat = Math.Clamp(px / sv.ActualWidth, 0, 1);
			val = 1 - Math.Clamp(py / sv.ActualHeight, 0, 1);
			var c = SkinHsv.ToColor(hue, sat, val);
			syncing = true;
			hexBox.Text = SkinEditorModel.ToHex(c.R, c.G, c.B);
			syncing = false;
			ApplySvCursor();
			model.SetColor(regionId, hexBox.Text);
			UpdateSwatch(hexBox.Text);
		}

		// Changes only hue and keeps sat and val, so the square's cursor does not move; x 72 of
		// 288 gives hue 90.
		void PickHue(double clientX)
		{
			if (hueBar.ActualWidth <= 0) return;
			hue = Math.Clamp(clientX / hueBar.ActualWidth, 0, 1) * 360;
			var c = SkinHsv.ToColor(hue, sat, val);
			syncing = true;
			hexBox.Text = SkinEditorModel.ToHex(c.R, c.G, c.B);
			syncing = false;
			ApplyHueCursor();
			model.SetColor(regionId, hexBox.Text);
			UpdateSwatch(hexBox.Text);
		}

		// Capturing the mouse keeps MouseMove events coming while dragging outside the control;
		// moves only pick while the capture is held.
		sv.MouseLeftButtonDown += (_, e) => { sv.CaptureMouse(); Pick(e.GetPosition(sv).X, e.GetPosition(sv).Y); };
		sv.MouseMove += (_, e) => { if (sv.IsMouseCaptured) Pick(e.GetPosition(sv).X, e.GetPosition(sv).Y); };
		sv.MouseLeftButtonUp += (_, _) => sv.ReleaseMouseCapture();
		hueBar.MouseLeftButtonDown += (_, e) => { hueBar.CaptureMouse(); PickHue(e.GetPosition(hueBar).X); };
		hueBar.MouseMove += (_, e) => { if (hueBar.IsMouseCaptured) PickHue(e.GetPosition(hueBar).X); };
		hueBar.MouseLeftButtonUp += (_, _) => hueBar.ReleaseMouseCapture();
		// Handles typed input. The text is trimmed and "#" is added if missing, so "ff8800" is
		// accepted. Partial input fails to parse and changes nothing until it is a full colour.
		// The model gets the upper-case form, but the box keeps the user's text as typed.
		hexBox.TextChanged += (_, _) =>
		{
			if (syncing) return;
			var text = hexBox.Text.Trim();
			if (!text.StartsWith('#')) text = "#" + text;
			if (!SkinEditorModel.TryParseHex(text, out var r, out var g, out var b)) return;
			(hue, sat, val) = SkinHsv.FromRgb(r, g, b);
			model.SetColor(regionId, text.ToUpperInvariant());
			UpdateSwatch(text);
			// Moves the caret to the end only if it lies past the text's length.
			if (!(hexBox.CaretIndex <= hexBox.Text.Length)) hexBox.CaretIndex = hexBox.Text.Length;
			ApplyHueCursor();
			ApplySvCursor();
		};
		resetRegion.Click += (_, _) =>
		{
			// back to the last loaded/applied colour of this region
			model.ResetRegion(regionId);
			// ResetRegion has already restored the model, so ApplyHex only resyncs the HSV state,
			// the hex box, the swatch and the cursors.
			ApplyHex(model.ColorOf(regionId));
		};

		// open on the region that's showing, hue/saturation/value from its hex
		SkinEditorModel.TryParseHex(model.ColorOf(regionId), out var r0, out var g0, out var b0);
		(hue, sat, val) = SkinHsv.FromRgb(r0, g0, b0);
		UpdateSwatch(model.ColorOf(regionId));
		void UpdateSwatch(string hexText)
		{
			swatch.Background = Brush(hexText);
		}

		// Keeps recents newest first with case-insensitive de-duplication. With a cap of 3,
		// [A,B,C] plus D becomes [D,A,B], and remembering B gives [B,A,C]. One insert adds at most
		// one entry, so a single trim keeps the cap. Only the Done button calls this.
		void RememberRecent(string hexText)
		{
			_skinRecentColors.RemoveAll(h => string.Equals(h, hexText, StringComparison.OrdinalIgnoreCase));
			_skinRecentColors.Insert(0, hexText);
			if (_skinRecentColors.Count > SkinRecentColorsMax)
				_skinRecentColors.RemoveAt(_skinRecentColors.Count - 1);
		}

		// Chips are built once, when the panel is built, so a colour remembered by Done shows up
		// the next time the panel opens.
		recentLabel.Visibility = _skinRecentColors.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		foreach (var recentHex in _skinRecentColors)
		{
			var chip = new Border
			{
				Width = 22, Height = 22,
				CornerRadius = new CornerRadius(4),
				Background = Brush(recentHex),
				BorderBrush = (Brush)FindResource("NxBorderSubtle"),
				BorderThickness = new Thickness(1),
				Margin = new Thickness(0, 0, 4, 4),
				Cursor = Cursors.Hand,
				ToolTip = recentHex,
			};
			// After a successful ApplyHex the box holds the upper-cased hex, and that is what is
			// written to the model.
			chip.MouseLeftButtonUp += (_, _) => { ApplyHex(recentHex); model.SetColor(regionId, hexBox.Text); };
			recent.Children.Add(chip);
		}
		// Places both cursors and the SV base fill from the hue, sat and val derived from the
		// model above.
		ApplyHueCursor();
		ApplySvCursor();
	}

	/// <summary>
	/// Builds the two tabs over a shared body. Each tab click re-renders the tabs, because the
	/// selected state is passed into the buttons at creation, and then re-renders the body. Only
	/// the tabs are rendered at once; the body first fills when the website load calls back, and
	/// that callback skips the re-render if the Owned tab is showing.
	/// </summary>
	private void BuildPresetPanel(StackPanel content, SkinEditorModel model)
	{
		var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
		content.Children.Add(tabs);
		var body = new StackPanel();
		content.Children.Add(body);

		var showOwned = false;
		void RenderTabs()
		{
			tabs.Children.Clear();
			tabs.Children.Add(PresetTabButton(Loc.T("Skin_Presets"), !showOwned, () => { showOwned = false; RenderTabs(); RenderBody(); }));
			tabs.Children.Add(PresetTabButton(Loc.T("Skin_OwnedSkins").ToUpper(CultureInfo.CurrentCulture), showOwned, () => { showOwned = true; RenderTabs(); RenderBody(); }));
		}
		void RenderBody()
		{
			body.Children.Clear();
			if (showOwned) BuildOwnedList(body);
			else BuildPresetList(body, model);
		}
		RenderTabs();
		_ = LoadWebsitePresetsAsync(() => { if (!showOwned) RenderBody(); });
	}

	/// <summary>
	/// When the website is not connected, it records NotSignedIn with no presets and makes no read.
	/// ConfigureAwait(true) resumes on the UI context so the callback can rebuild controls.
	/// </summary>
	private async Task LoadWebsitePresetsAsync(Action rendered)
	{
		if (App.PlayerWebsite.State != PlayerWebsiteAuthState.Connected)
		{
			_skinWebsitePresets = new WebsitePresetsRead(WebsitePresetsAvailability.NotSignedIn, Array.Empty<WebsiteSkinPreset>());
			rendered();
			return;
		}

		_skinWebsitePresets = await App.PlayerWebsite.ReadSkinPresetsAsync().ConfigureAwait(true);
		rendered();
	}

	private void BuildPresetList(StackPanel body, SkinEditorModel model)
	{
		// A null value means the website load has not finished; cloud is false in that case.
		var owned = _skinWebsitePresets;
		var cloud = owned?.Availability == WebsitePresetsAvailability.Cloud;

		// ---- save current colours ----
		var saveRow = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
		var nameBox = new TextBox
		{
			Height = 28,
			FontSize = 12,
			MaxLength = 60,
			ToolTip = Loc.T("Skin_PresetName"),
		};
		AutomationProperties.SetAutomationId(nameBox, "SkinPresetName");
		saveRow.Children.Add(new TextBlock
		{
			Text = Loc.T("Skin_SaveCurrent"),
			Foreground = (Brush)FindResource("NxTextSecondary"),
			FontSize = 11,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0, 0, 0, 4),
		});
		var saveGrid = new Grid();
		saveGrid.ColumnDefinitions.Add(new ColumnDefinition());
		saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		saveGrid.Children.Add(nameBox);
		// The name box is cleared after the save's await has finished.
		var saveBtn = SkinButton(Loc.T("Skin_Save"), "SkinPresetSave", async () =>
		{
			await SavePresetAsync(model, nameBox.Text).ConfigureAwait(true);
			nameBox.Text = "";
		}, true);
		saveBtn.Margin = new Thickness(6, 0, 0, 0);
		// Saving stays disabled until the model reports Loaded.
		saveBtn.IsEnabled = model.Loaded;
		Grid.SetColumn(saveBtn, 1);
		saveGrid.Children.Add(saveBtn);
		saveRow.Children.Add(saveGrid);
		// Website availability picks the help text: Cloud and BrowserOnly each get their own
		// message, and every other state, including null, says the preset saves to the overlay.
		saveRow.Children.Add(new TextBlock
		{
			Text = cloud
				? Loc.T("Skin_SavesToWebsite")
				: owned?.Availability == WebsitePresetsAvailability.BrowserOnly
					? Loc.T("Skin_WebsiteBrowserOnly")
				: Loc.T("Skin_SavesToOverlay"),
			Style = (Style)FindResource("NxHelpStyle"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 4, 0, 0),
		});
		body.Children.Add(saveRow);

		var presets = SkinPresetCatalog.Merge(owned?.Presets ?? Array.Empty<WebsiteSkinPreset>(),
			_skinAlvefenPresets, model.Species);

		if (owned is null)
			body.Children.Add(new TextBlock { Style = (Style)FindResource("NxHelpStyle"), Text = Loc.T("Skin_PresetsLoading") });

		// A group with no rows adds nothing, not even its heading.
		void AddGroup(string heading, IEnumerable<SkinPresetRow> items)
		{
			var list = items.ToList();
			if (list.Count == 0) return;
			body.Children.Add(new TextBlock
			{
				Text = heading,
				Foreground = (Brush)FindResource("NxTextMuted"),
				FontSize = 10,
				FontWeight = FontWeights.Bold,
				Margin = new Thickness(0, 14, 0, 6),
			});
			foreach (var row in list)
			{
				body.Children.Add(PresetRow(row, model, cloud));
			}
		}

		// ---- presets that fit the current species ----
		bool RowMatchesSpecies(SkinPresetRow r) => r.Matches;

		// A null species shows as an empty name in the matching heading.
		AddGroup(string.Format(Loc.T("Skin_PresetsMatching"),
			(model.Species ?? "").ToUpper(CultureInfo.CurrentCulture)),
			presets.Where(RowMatchesSpecies));

		AddGroup(Loc.T("Skin_PresetsOther"), presets.Where(r => !RowMatchesSpecies(r)));

		// Shown only after loading ends, so a pending load shows the loading note rather than "no
		// presets".
		if (presets.Count == 0 && owned is not null)
			body.Children.Add(new TextBlock { Style = (Style)FindResource("NxHelpStyle"), Text = Loc.T("Skin_NoPresets") });

		if (owned?.Availability == WebsitePresetsAvailability.NotSignedIn)
			body.Children.Add(new TextBlock
			{
				Style = (Style)FindResource("NxHelpStyle"),
				Text = Loc.T("Skin_WebsitePresetsSignIn"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 10, 0, 0),
			});
	}
}
