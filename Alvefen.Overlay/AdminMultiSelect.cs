/*
 * Keeps an ordered, duplicate-free list of selected values and shows each as a removable chip.
 * Below the chips, a searchable picker offers only the options not yet selected. Every change goes
 * through Toggle, which adds or removes a value, rebuilds the chips and picker from scratch via
 * Render, and raises Changed. Selected values missing from the options still appear as chips with
 * a shortened label and warning border; they can be removed but never re-added.
 */
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>
/// A list of value chips with a searchable picker to add more (keyboard-only). Values must be identifier-safe.
/// </summary>
public sealed class AdminMultiSelect : StackPanel
{
    /// <summary>
    /// Insertion order is the chip order.
    /// </summary>
    private readonly List<string> _selected;
    private readonly List<AdminOption> _options;
    private readonly WrapPanel _chips = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly Grid _pickerHost = new();
    private string AddPlaceholder { get; }
    private double PickerWidth { get; }

    public event EventHandler? Changed;

    public AdminMultiSelect(IEnumerable<AdminOption> options, IEnumerable<string> selectedValues,
        string? addPlaceholder = null, double pickerWidth = 260)
    {
        _options = options.ToList();
        // Blank entries and repeats are dropped, so ["a", "", "a", "b"] becomes ["a", "b"].
        _selected = selectedValues.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
        AddPlaceholder = addPlaceholder ?? AdminText.ChooseOption;
        PickerWidth = pickerWidth;
        Children.Add(_chips);
        Children.Add(_pickerHost);
        Render();
    }

    public IReadOnlyList<string> SelectedValues => _selected;

    public void Toggle(string value)
    {
        // A value that is neither offered nor already selected is ignored, while a selected
        // unknown value can still be removed.
        if (_options.All(o => o.Value != value) && !_selected.Contains(value)) return; // never demote unknown/inactive entries
        // Remove returns false when the value is absent, so one call either removes or adds.
        if (!_selected.Remove(value)) _selected.Add(value);
        Render();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Render()
    {
        _chips.Children.Clear();
        foreach (var value in _selected)
        {
            var known = _options.FirstOrDefault(o => o.Value == value);
            // Unknown values over 8 characters are cut, e.g. "abcdefghij" shows as "abcdefgh…",
            // and the tooltip keeps the full value.
            var label = known?.Label ?? Loc.F("Admin_Input_UnknownValue", value.Length > 8 ? value[..8] + "…" : value);
            var chip = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 2, 4, 2), Margin = new Thickness(0, 0, 8, 8)
            };
            chip.SetResourceReference(Border.BackgroundProperty, "AdminRowSelectedBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, known is null ? "AdminWarningBrush" : "AdminCardBorderHoverBrush");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var text = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, ToolTip = known is null ? value : null };
            text.SetResourceReference(TextBlock.ForegroundProperty, "AdminHeadingTextBrush");
            panel.Children.Add(text);
            var remove = new Button { Content = "\uE711", Width = 20, Height = 20, Padding = new Thickness(0), Margin = new Thickness(4, 0, 0, 0), FontSize = 8, ToolTip = AdminText.Remove };
            remove.SetResourceReference(StyleProperty, "AdminIconButtonStyle");
            var captured = value;
            remove.Click += (_, _) => Toggle(captured);
            panel.Children.Add(remove);
            chip.Child = panel;
            _chips.Children.Add(chip);
        }
        _chips.Visibility = _selected.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        _pickerHost.Children.Clear();
        var remaining = _options.Where(o => !_selected.Contains(o.Value)).ToList();
        // When every option is selected, no picker is shown.
        if (remaining.Count == 0) return;
        var picker = new AdminSearchableSelect(remaining, null, AddPlaceholder) { Width = PickerWidth };
        picker.SelectionChanged += (_, _) =>
        {
            // Toggle is queued rather than called directly because Render clears this host and
            // replaces the picker, which would otherwise happen inside the picker's own event.
            if (picker.SelectedValueKey is { } v) Dispatcher.BeginInvoke((Action)(() => Toggle(v)));
        };
        _pickerHost.Children.Add(picker);
    }
}
