using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Alvefen.Overlay.Services;
using Brush = System.Windows.Media.Brush;

namespace Alvefen.Overlay;

// The skin editor's colour list under the preview: one tile per region of the species,
// showing the draft colour; a click opens the colour panel on that region.
public partial class MainWindow
{
    private void RefreshRow1SpeciesTiles()
    {
        _colorList.Children.Clear();
        if (_skinModel is not { } model)
        {
            return;
        }

        var regions = SkinEditorModel.Regions;
        for (int i = 0; i < regions.Count; i++)
        {
            var (regionId, label) = regions[i];
            bool locked = model.IsLocked(regionId);
            bool clickable = model.Loaded && !locked;
            var hex = model.ColorOf(regionId);

            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = Brush(hex),
                BorderBrush = (Brush)FindResource("NxBorderSubtle"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0),
            });
            var name = new TextBlock
            {
                Text = label,
                Foreground = (Brush)FindResource(clickable ? "NxTextPrimary" : "NxTextMuted"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var value = new TextBlock
            {
                Text = locked ? "🔒" : hex.ToUpperInvariant(),
                Foreground = (Brush)FindResource("NxTextSecondary"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(value, 2);
            row.Children.Add(value);

            var tile = new Border
            {
                Child = row,
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(6),
                Background = (Brush)FindResource(_skinColorIndex == i && _skinSidePanel == "colors" ? "NxAccentSoft" : "NxSurfaceRaised"),
                Cursor = clickable ? Cursors.Hand : null,
                ToolTip = locked ? Loc.T("Skin_ZoneLocked") : null,
            };
            AutomationProperties.SetAutomationId(tile, "SkinColor_" + regionId);
            if (clickable)
            {
                int index = i;
                tile.MouseLeftButtonUp += (_, _) =>
                {
                    _skinColorIndex = index;
                    OpenSkinSide("colors");
                };
            }
            _colorList.Children.Add(tile);
        }
    }
}
