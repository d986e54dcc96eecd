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
using Alvefen.Overlay.Localization.ViewModels;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Automation;
using Alvefen.Overlay.Services.Hotkeys;
using Alvefen.Overlay.Services.Onboarding;
using Alvefen.Overlay.Services.Platform;
using Alvefen.Overlay.Services.Platform.Windows;
using Alvefen.Overlay.Services.PlayerWeb;
using Alvefen.Overlay.Services.Roster;
using Alvefen.Overlay.Services.Runemark;
using Alvefen.Overlay.Services.Updates;
using Alvefen.Overlay.Services.UseCases;
using Alvefen.Overlay.ViewModels;
using Alvefen.Overlay.Windows;
using WinF = System.Windows.Forms;
using WpfApp = System.Windows.Application;
using MediaColor = System.Windows.Media.Color;
using DColor = System.Drawing.Color;
using SdPoint = System.Drawing.Point;
using WpfPoint = System.Windows.Point;
using Application = System.Windows.Application;
using SConfirmAction = Alvefen.Overlay.Services.Onboarding.ConfirmAction;
using SOnboardingState = Alvefen.Overlay.Services.Onboarding.OnboardingState;
using SOnboardingSetupViewModel = Alvefen.Overlay.ViewModels.OnboardingSetupViewModel;

namespace Alvefen.Overlay;

public partial class MainWindow
{
	private void BuildColorPanel(StackPanel content, SkinEditorModel model)
	{
		string regionId;
		var title = SkinEditorModel.Regions[Math.Clamp(_skinColorIndex, 0, SkinEditorModel.Regions.Count - 1)];
		regionId = title.Item1;
		var regionTitle = title.Item2;
		double hue = 0, sat = 0, val = 0;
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
		done.Click += (_, _) => ShowSkinTab(SkinTab.Colors); // back to swatch picker
		content.Children.Add(done);

		// ---- interaction wiring ----
		void ApplyHueCursor()
		{
			hueCursor.Margin = new Thickness(hueBar.ActualWidth * SkinHsv.Normalize(hue) - 3, 0, 0, 0);
		}

		void ApplySvCursor()
		{
			Canvas.SetLeft(svCursor, sat * 288 - 6);
			Canvas.SetTop(svCursor, (1 - val) * 140 - 6);
		}

		void ApplyHex(string hexText)
		{
			if (!SkinEditorModel.TryParseHex(hexText, out var r, out var g, out var b)) return;
			(hue, sat, val) = SkinHsv.FromRgb(r, g, b);
			syncing = true;
			hexBox.Text = hexText.ToUpperInvariant();
			syncing = false;
			ApplyHueCursor();
			ApplySvCursor();
		}

		void Pick(double clientX, double clientY)
		{
			var (px, py) = (clientX, clientY);
			if (sv.ActualWidth <= 0) return;
			sat = Math.Clamp(px / sv.ActualWidth, 0, 1);
			val = 1 - Math.Clamp(py / sv.ActualHeight, 0, 1);
			var (r, g, b) = SkinHsv.ToRgb(hue, sat, val);
			hexBox.Text = SkinHsv.Hex(r, g, b);
			model.SetColor(regionId, hexBox.Text);
		}

		void PickHue(double clientX)
		{
			if (hueBar.ActualWidth <= 0) return;
			hue = SkinHsv.Normalize(clientX / hueBar.ActualWidth * 360);
			var (r, g, b) = SkinHsv.ToRgb(hue, sat, val);
			hexBox.Text = SkinHsv.Hex(r, g, b);
			model.SetColor(regionId, hexBox.Text);
		}

		sv.MouseLeftButtonDown += (_, e) => { sv.CaptureMouse(); Pick(e.GetPosition(sv).X, e.GetPosition(sv).Y); };
		sv.MouseMove += (_, e) => { if (sv.IsMouseCaptured) Pick(e.GetPosition(sv).X, e.GetPosition(sv).Y); };
		sv.MouseLeftButtonUp += (_, _) => sv.ReleaseMouseCapture();
		hueBar.MouseLeftButtonDown += (_, e) => { hueBar.CaptureMouse(); PickHue(e.GetPosition(hueBar).X); };
		hueBar.MouseMove += (_, e) => { if (hueBar.IsMouseCaptured) PickHue(e.GetPosition(hueBar).X); };
		hueBar.MouseLeftButtonUp += (_, _) => hueBar.ReleaseMouseCapture();
		hexBox.TextChanged += (_, _) =>
		{
			if (syncing) return;
			var text = hexBox.Text.Trim();
			if (!text.StartsWith('#')) text = "#" + text;
			if (!SkinEditorModel.TryParseHex(text, out var r, out var g, out var b)) return;
			(hue, sat, val) = SkinHsv.FromRgb(r, g, b);
			model.SetColor(regionId, text.ToUpperInvariant());
			if (!(hexBox.CaretIndex <= hexBox.Text.Length)) hexBox.CaretIndex = hexBox.Text.Length;
			ApplyHueCursor();
			ApplySvCursor();
		};
		resetRegion.Click += (_, _) =>
		{
			// shop base-skin default; fall back to the stock blue
			var baseId = SkinEditorModel.DefaultRegionSkins.TryGetValue(
				regionId.ToLowerInvariant(), out var skinId) ? skinId : "01char1";
			var def = _skinAlvefenPresets?.FirstOrDefault(p => p.Id.Equals(baseId, StringComparison.OrdinalIgnoreCase))
				?.Hues.ValueOrDefault(regionId.ToLowerInvariant());
			ApplyHex(!string.IsNullOrWhiteSpace(def) ? def! : "#0096C8");
			model.SetColor(regionId, hexBox.Text);
		};

		// open on the region that's showing, hue/saturation/value from its hex
		SkinEditorModel.TryParseHex(model.ColorOf(regionId), out var r0, out var g0, out var b0);
		(hue, sat, val) = SkinHsv.FromRgb(r0, g0, b0);
		UpdateSwatch(model.ColorOf(regionId));
		void UpdateSwatch(string hexText)
		{
			swatch.Background = SkinHsv.TryParseColor(hexText, out var c) ? new SolidColorBrush(c) : Brushes.Transparent;
		}
		ApplyHueCursor();
		ApplySvCursor();
	}

	private void BuildPresetPanel(StackPanel content, SkinEditorModel model)
	{
		var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
		content.Children.Add(tabs);
		var body = new StackPanel();
		content.Children.Add(body);

		_ = LoadWebsitePresetsAsync(() => BuildPresetList(body, model));
	}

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
		var owned = _skinWebsitePresets;
		var cloud = owned?.Availability == WebsitePresetsAvailability.Cloud;

		void Rebuild()
		{
			body.Children.Clear();
			BuildPresetList(body, model);
		}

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
		var saveBtn = SkinButton(Loc.T("Skin_Save"), "SkinPresetSave", async () =>
		{
			var presetName = nameBox.Text.Trim();
			if (presetName.Length == 0) return;
			var overlayParts = SkinPartNames.AllFor(_skinModel?.Species ?? "");
			SkinSaveOutcome outcome;
			if (cloud)
			{
				outcome = await model.SaveToWebsiteAndOverlayAsync(presetName, overlayParts).ConfigureAwait(true);
			}
			else
			{
				var bare = await App.PlayerWebsite.ReadBareMenuToggleAsync();
				if (bare == true)
				{
					var changed = await App.PlayerWebsite.WriteBareMenuToggleAsync(false);
					if (changed == false)
					{
						CustomMessageBox.ShowWarn(Loc.T("Skin_BareMenuTurnOffFailed"),
							Loc.T("Skin_SaveFormTitle"));
						return;
					}
				}

				outcome = model.SaveUserPreset(presetName, overlayParts) ? SkinSaveOutcome.Overlay : SkinSaveOutcome.NoChanges;
			}

			if (outcome == SkinSaveOutcome.NoChanges)
			{
				CustomMessageBox.ShowWarn(Loc.T("Skin_SaveNoChanges"), Loc.T("Skin_SaveFormTitle"));
				return;
			}

			if (outcome == SkinSaveOutcome.Overlay)
			{
				CustomMessageBox.ShowWarn(Loc.T("Skin_SavedOverlayNotice"), Loc.T("Skin_SaveFormTitle"));
				nameBox.Text = "";
				Rebuild();
				return;
			}

			if (_skinWebsitePresets?.Availability == WebsitePresetsAvailability.BrowserOnly)
				await OpenPlayerWebsiteSignInAsync().ConfigureAwait(true);

			nameBox.Text = "";
			await LoadWebsitePresetsAsync(Rebuild).ConfigureAwait(true);
		}, true);
		saveBtn.Margin = new Thickness(6, 0, 0, 0);
		saveBtn.IsEnabled = model.Loaded;
		Grid.SetColumn(saveBtn, 1);
		saveGrid.Children.Add(saveBtn);
		saveRow.Children.Add(saveGrid);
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
				var presetRow = new Grid { Margin = new Thickness(0, 0, 0, 5) };
				presetRow.ColumnDefinitions.Add(new ColumnDefinition());
				presetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var card = PresetCard(row);
				presetRow.Children.Add(card);

				var stockBase = SkinEditorModel.StockBaseForSpecies(row.Species);
				var canApply = SkinEditorModel.Regions.Any(region =>
					RegionBelongsToSpecies(region.Item1, row.Species)
					&& !SkinPresetCatalog.SamePresetHues(row.HuesFor(region.Item1), !row.Origin.IsShipped, stockBase, region.Item1));
				var apply = SkinButton(canApply ? Loc.T("Skin_Apply") : Loc.T("Skin_Using"),
					canApply ? "SkinApply" : null, () => ApplyPresetAsync(model, row, cloud, _skinWebsitePresets));
				apply.Margin = new Thickness(6, 0, 0, 0);
				apply.IsEnabled = model.Loaded && canApply;
				Grid.SetColumn(apply, 1);
				presetRow.Children.Add(apply);
				if (apply.IsEnabled)
				{
					void SelectPreset(object _, RoutedEventArgs __)
						=> _ = ApplyPresetAsync(model, row, cloud, _skinWebsitePresets);
					card.Click += SelectPreset;
					apply.Click += SelectPreset;
				}

				body.Children.Add(presetRow);
			}
		}

		// ---- presets that fit the current species ----
		bool RowMatchesSpecies(SkinPresetRow r) => r.Matches;

		AddGroup(string.Format(Loc.T("Skin_PresetsMatching"),
			(model.Species ?? "").ToUpper(CultureInfo.CurrentCulture)),
			presets.Where(RowMatchesSpecies));

		AddGroup(Loc.T("Skin_PresetsOther"), presets.Where(r => !RowMatchesSpecies(r)));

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
