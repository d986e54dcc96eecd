using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Alvefen.Overlay;

// The skin editor's index pickers, action row and access actions (RenderSkinMain, RenderSkinAccess).
public partial class MainWindow
{
    private Dino3DViewerControl? _skinRow1Viewer;
    private Grid _indices = null!;
    private TextBox _variation = null!;
    private ComboBox _pattern = null!;
    private TextBox _theme = null!;
    private StackPanel _colorList = null!;
    private Random _rng = new();

    // Variation and theme are open-ended 0-based indices: a number box that writes into the model.
    private TextBox PickNumeric(int? value, Func<int, bool> set, string automationId)
    {
        var box = new TextBox
        {
            Height = 28,
            FontSize = 12,
            Text = value?.ToString(CultureInfo.InvariantCulture) ?? "",
            IsEnabled = _skinModel?.Loaded == true,
        };
        AutomationProperties.SetAutomationId(box, automationId);
        box.LostFocus += (_, _) =>
        {
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && set(parsed))
                RefreshSkinMain(true);
            else
                box.Text = value?.ToString(CultureInfo.InvariantCulture) ?? "";
        };
        return box;
    }

    private void AddSkinLabelled(string label, FrameworkElement control, int column)
    {
        var cell = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 4, 0, column == 2 ? 0 : 4, 0) };
        cell.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (System.Windows.Media.Brush)FindResource("NxTextSecondary"),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4),
        });
        cell.Children.Add(control);
        Grid.SetColumn(cell, column);
        _indices.Children.Add(cell);
    }

    private static void SelectNumericItem(ComboBox combo, int? value)
    {
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is int tag && tag == value);
    }

    private Button SkinActionButton(string text, string automationId, Action action, bool enabled)
    {
        var button = SkinButton(text, automationId, action);
        button.IsEnabled = enabled;
        return button;
    }

    // A rebuild of the editor body shows the model's new values (and the preview follows them).
    private void RefreshSkinMain(bool changed)
    {
        if (changed) _skinRefreshMain?.Invoke();
    }

    private static SkinPalette SkinPreviewPalette(SkinEditorModel model) => SkinPalette.FromRegionDictionary(model.Colors());

    // Every unlocked region gets a random colour.
    private void Randomize()
    {
        if (_skinModel is not { Loaded: true } model) return;
        foreach (var (id, _) in SkinEditorModel.Regions)
            model.SetColor(id, SkinEditorModel.ToHex(_rng.Next(256), _rng.Next(256), _rng.Next(256)));
        RefreshSkinMain(true);
    }

    private void ResetSkin()
    {
        if (_skinModel is not { Loaded: true } model) return;
        model.ResetAll();
        RefreshSkinMain(true);
    }

    private async Task SkinSignInFromAccess() => ShowPlayerAuthResult(await App.PlayerAuth.SignInAsync(_owner ?? this));

    private async Task SkinRetryFromAccess()
    {
        await App.PlayerWebsite.RefreshEntitlementAsync(true);
        RenderSkin();
    }
}
