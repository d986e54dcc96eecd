/*
 * Builds a CheckBox control template in code that draws a sliding switch. A grid holds an
 * auto-width column for a rounded track with a round thumb inside it and a star-width column for
 * the checkbox content. Triggers recolour the track and move the thumb right when checked, and
 * brighten the border on hover. ApplyToggleStyle gives a CheckBox a freshly built template and a
 * hand cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Alvefen.Overlay.Utils;

public static class ToggleSwitchHelper
{
    public static ControlTemplate CreateToggleTemplate()
    {
        // Targeting CheckBox lets the IsChecked trigger and the Content template binding resolve
        // against the styled control.
        var template = new ControlTemplate(typeof(CheckBox));

        var grid = new FrameworkElementFactory(typeof(Grid));
        var col0 = new FrameworkElementFactory(typeof(ColumnDefinition));
        col0.SetValue(ColumnDefinition.WidthProperty, new GridLength(0, GridUnitType.Auto));
        var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
        col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
        grid.AppendChild(col0);
        grid.AppendChild(col1);

        // The trigger setters find "Track" and "Thumb" by these names, so renaming either element
        // silently stops its trigger from working.
        var track = new FrameworkElementFactory(typeof(Border)) { Name = "Track" };
        track.SetValue(Grid.ColumnProperty, 0);
        // A corner radius of half the 20 height gives the track rounded ends, and the thumb
        // likewise uses half its 14 size to make a circle.
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        track.SetValue(FrameworkElement.HeightProperty, 20.0);
        track.SetValue(FrameworkElement.WidthProperty, 40.0);
        track.SetValue(Border.BackgroundProperty, Brush("#334455"));
        track.SetValue(Border.BorderBrushProperty, Brush("#3A5566"));
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // The 8-pixel right margin separates the switch from its label.
        track.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        track.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var thumb = new FrameworkElementFactory(typeof(Border)) { Name = "Thumb" };
        thumb.SetValue(FrameworkElement.WidthProperty, 14.0);
        thumb.SetValue(FrameworkElement.HeightProperty, 14.0);
        thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        thumb.SetValue(Border.BackgroundProperty, Brush("#9FB1BA"));
        thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        thumb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        track.AppendChild(thumb);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(Grid.ColumnProperty, 1);
        // Shows the CheckBox's own Content in the second column.
        content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        grid.AppendChild(track);
        grid.AppendChild(content);
        template.VisualTree = grid;

        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#00C8FF"), "Track"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#00C8FF"), "Track"));
        checkedTrigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Thumb"));
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#E9FBFF"), "Thumb"));
        template.Triggers.Add(checkedTrigger);

        // This trigger is added after the checked one, and both set the track border, so hovering
        // a checked switch shows the hover colour.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#00E5FF"), "Track"));
        template.Triggers.Add(hoverTrigger);

        return template;
    }

    public static void ApplyToggleStyle(CheckBox cb)
    {
        cb.Template = CreateToggleTemplate();
        cb.Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>
    /// The null-forgiving operator relies on every hex string passed in being a colour the
    /// converter can parse.
    /// </summary>
    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
