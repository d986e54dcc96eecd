/*
 * A WPF drop-down built entirely in code: a borderless text box over a placeholder inside a
 * rounded border, a glyph button beside it, and a popup holding a list of options. Typing filters
 * the options by label or value and opens the popup. A click on the field or the glyph opens the
 * full list once the mouse is released, using a flag shared between the press and release
 * handlers. Picking an option by click, Enter or CommitSearch stores it, closes the popup, writes
 * its label back into the text and raises SelectionChanged. Leaving the field, Escape and Tab
 * instead restore the text to the current selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Alvefen.Overlay;

// A select styled to match the admin text fields: the same box, with the
// choices shown as you type. Typing replaces the chosen value's label.
public sealed class AdminSearchableSelect : ContentControl
{
    private readonly List<AdminOption> _options;
    private readonly TextBox _text;
    private readonly Popup _popup;
    private readonly System.Windows.Controls.ListBox _list;
    private readonly Border _box;
    private readonly TextBlock _placeholder;
    /// <summary>
    /// Raised only while Revert writes the selected label into the text box, so the TextChanged
    /// handler skips clearing the error and reopening the popup for that write.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// When true, UpdateBorder shows the danger brush, which takes priority over the focus and
    /// hover brushes.
    /// </summary>
    private bool _invalid;
    /// <summary>
    /// Set on a press on the field or glyph and used up by OpenOnRelease on the release, so the
    /// full list opens after the click completes. Closing the popup clears it, so a release after
    /// an outside click does not reopen the list.
    /// </summary>
    private bool _openOnRelease;
    /// <summary>
    /// Either null or an instance taken from _options, because the constructor and the setter both
    /// look it up by Value.
    /// </summary>
    private AdminOption? _selected;

    public event EventHandler? SelectionChanged;

    public AdminSearchableSelect(IEnumerable<AdminOption> options, string? selectedValue, string? placeholder = null)
    {
        // Copies the options, so later changes to the caller's sequence do not alter the choices.
        _options = [.. options];
        Focusable = false;
        Height = 32;
        Margin = new Thickness(0, 0, 0, 2);
        HorizontalAlignment = HorizontalAlignment.Stretch;

        _text = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Height = 30,
            Padding = new Thickness(8, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The plain template drops the text box's own chrome, so the border comes only from _box.
        _text.Template = PlainTextBoxTemplate();
        _text.SetResourceReference(Control.ForegroundProperty, "AdminHeadingTextBrush");
        _text.SetResourceReference(TextBoxBase.CaretBrushProperty, "AdminHeadingTextBrush");
        // The placeholder shares the text box's grid cell; because it is not hit-testable, clicks
        // pass through to the text box.
        _placeholder = new TextBlock
        {
            Text = placeholder ?? AdminText.ChooseOption,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            FontSize = 12.5
        };
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "AdminMutedTextBrush");

        var arrow = new TextBlock
        {
            Text = "\uE70D",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = Cursors.Hand,
            Width = 26,
            Background = Brushes.Transparent,
            TextAlignment = TextAlignment.Center
        };
        arrow.SetResourceReference(TextBlock.FontFamilyProperty, "AdminIconFont");
        arrow.SetResourceReference(TextBlock.ForegroundProperty, "AdminMutedTextBrush");
        // The press is marked handled and only focuses the text, which selects all of it through
        // GotKeyboardFocus; the list opens on release.
        arrow.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (!IsEnabled)
            {
                return;
            }
            _text.Focus();
            _openOnRelease = true;
        };
        arrow.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenOnRelease();
        };

        var dock = new Grid();
        dock.ColumnDefinitions.Add(new ColumnDefinition());
        dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dock.Children.Add(_text);
        dock.Children.Add(_placeholder);
        Grid.SetColumn(arrow, 1);
        dock.Children.Add(arrow);

        _box = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = dock
        };
        _box.SetResourceReference(Border.BackgroundProperty, "AdminInputBrush");

        _list = new System.Windows.Controls.ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MaxHeight = 280,
            Focusable = false,
            DisplayMemberPath = "Label"
        };
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        // Maps the clicked element to its row, so a click anywhere on a row picks that row's
        // option; clicks that hit no row are ignored.
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            var row = (_list.ContainerFromElement((DependencyObject)e.OriginalSource) as System.Windows.Controls.ListBoxItem);
            if (row is not null && row.DataContext is AdminOption option)
            {
                Pick(option);
            }
        };

        var popupBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = _list,
            Padding = new Thickness(3),
            Margin = new Thickness(0, 4, 0, 0)
        };
        popupBorder.SetResourceReference(Border.BackgroundProperty, "AdminCardBrush");
        popupBorder.SetResourceReference(Border.BorderBrushProperty, "AdminInputBorderBrush");

        _popup = new Popup
        {
            Child = popupBorder,
            PlacementTarget = _box,
            Placement = PlacementMode.Bottom,
            AllowsTransparency = true,
            StaysOpen = false,
            PopupAnimation = PopupAnimation.Fade
        };
        // Each time the popup opens, it is made at least as wide as the control currently is.
        _popup.Opened += (_, _) => popupBorder.MinWidth = ActualWidth;
        _popup.Closed += (_, _) => _openOnRelease = false;

        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_popup);
        Content = grid;

        // The placeholder is updated even for synced writes; only user edits clear the invalid
        // state and open the filtered list.
        _text.TextChanged += (_, _) =>
        {
            UpdatePlaceholder();
            if (_syncing){ return; }
            SetInvalid(false);
            Open(showAll: false);
        };
        _text.GotKeyboardFocus += (_, _) =>
        {
            UpdateBorder();
            _text.SelectAll();    // click into the field, then type straight over it
        };
        // While the field is unfocused, the press focuses it and is then swallowed, so the caret
        // placement does not undo the SelectAll from GotKeyboardFocus.
        _text.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!IsEnabled || _popup.IsOpen)
            {
                return;
            }
            _openOnRelease = true;
            if (!_text.IsKeyboardFocusWithin)
            {
                _text.Focus();
                e.Handled = true;
            }
        };
        _text.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_openOnRelease)
            {
                e.Handled = true;
                OpenOnRelease();
            }
        };
        // When focus moves somewhere other than into the popup, any uncommitted search text is
        // replaced by the selected label.
        _text.LostKeyboardFocus += (_, _) =>
        {
            if (!_popup.IsKeyboardFocusWithin)
            {
                Revert();
            }
            UpdateBorder();
        };
        _text.LostMouseCapture += (_, _) => { };
        _text.PreviewKeyDown += OnKey;
        MouseEnter += (_, _) => UpdateBorder();
        MouseLeave += (_, _) => UpdateBorder();
        // Fade the whole control while it is disabled.
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.5;
        // Compares values with ordinal string equality; a null or unknown value leaves nothing
        // selected, so the placeholder shows.
        _selected = _options.FirstOrDefault(o => o.Value == selectedValue);
        Revert();
        UpdateBorder();
    }

    public IReadOnlyList<AdminOption> Options => _options;

    public AdminOption? SelectedOption
    {
        get => _selected;
        set
        {
            // Looks the value up by Value, so an equal option from elsewhere maps to this list's
            // instance and an unknown one to null; the event fires even when nothing changed.
            _selected = value is null ? null : _options.FirstOrDefault(o => o.Value == value.Value);
            Revert();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? SelectedValueKey => _selected?.Value;
    public string SearchText { get => _text.Text; set => _text.Text = value; }
    /// <summary>
    /// Reflects what the list holds now: the filtered items after typing, or every option after
    /// Revert.
    /// </summary>
    public IReadOnlyList<AdminOption> VisibleOptions => [.. _list.Items.Cast<AdminOption>()];
    public bool IsDropDownOpen => _popup.IsOpen;

    /// <summary>
    /// Acts at most once per press, because the flag is cleared before anything else happens.
    /// </summary>
    private void OpenOnRelease()
    {
        if (!_openOnRelease)
        {
            return;
        }

        _openOnRelease = false;
        Trace($"open options={_options.Count} popupOpen={_popup.IsOpen}");
        if (IsEnabled && !_popup.IsOpen)
        {
            Open(showAll: true);
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string what)
    {
    }

    internal void SetInvalid(bool invalid)
    {
        _invalid = invalid;
        UpdateBorder();
    }

    /// <summary>
    /// Keeps the current selection when the trimmed text equals its label; otherwise takes the
    /// first filtered option. For example, with Red, Green and Greenish, the text " gre" trims to
    /// "gre" and picks Green. Empty text picks the first option, and an empty option list reverts
    /// and returns false.
    /// </summary>
    public bool CommitSearch()
    {
        var match = _selected is not null && (_text.Text ?? "").Trim() == _selected.Label
            ? _selected
            : Filter(_text.Text).FirstOrDefault();
        if (match is null)
        {
            Revert();
            return false;
        }

        Pick(match);
        return true;
    }

    /// <summary>
    /// Matches a case-insensitive substring in the label or the value. Text that is still the
    /// selected label returns every option, so focusing a filled field does not narrow the list to
    /// one entry.
    /// </summary>
    private IEnumerable<AdminOption> Filter(string? text)
    {
        var term = (text ?? "").Trim();
        if (term.Length == 0 || _selected is not null && term == _selected.Label)
        {
            return _options;
        }

        return _options.Where(o => o.Label.Contains(term, StringComparison.OrdinalIgnoreCase)
            || o.Value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Highlights the current selection if it is shown, otherwise the first item. The popup closes,
    /// or stays closed, when nothing matches or the control is disabled.
    /// </summary>
    private void Open(bool showAll)
    {
        var items = (showAll ? _options : Filter(_text.Text)).ToList();
        _list.ItemsSource = items;
        _list.SelectedItem = items.FirstOrDefault(o => o == _selected) ?? items.FirstOrDefault();
        if (_list.SelectedItem is not null)
        {
            _list.ScrollIntoView(_list.SelectedItem);
        }

        _popup.IsOpen = IsEnabled && items.Count > 0;
    }

    /// <summary>
    /// Revert rewrites the text under the sync flag, so this write does not reopen the popup that
    /// was just closed.
    /// </summary>
    private void Pick(AdminOption option)
    {
        _selected = option;
        _popup.IsOpen = false;
        Revert();
        SetInvalid(false);
        // Calls the field error helper with null for this control after the invalid state is
        // cleared.
        AdminFieldError.Show(this, null);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// UpdatePlaceholder is called again here because TextChanged does not fire when the label
    /// equals the text already shown.
    /// </summary>
    private void Revert()
    {
        _syncing = true;
        _text.Text = _selected?.Label ?? "";
        _syncing = false;
        UpdatePlaceholder();
        _list.ItemsSource = _options;
    }

    /// <summary>
    /// Arrow keys open the full list if it is closed and move the highlight. Escape is handled only
    /// while the popup is open, so otherwise it reaches outer handlers. Tab is left unhandled, so
    /// focus still moves on after the text reverts.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
            case Key.Up:
                if (!_popup.IsOpen)
                {
                    Open(showAll: true);
                }

                var count = _list.Items.Count;
                if (count == 0)
                {
                    break;
                }

                // The highlight is clamped to the ends. With nothing highlighted (index -1), Up
                // gives clamp(-2, 0, n-1) = 0, and Down on the last row stays on the last row.
                var index = Math.Clamp(_list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, count - 1);
                _list.SelectedIndex = index;
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;

            case Key.Enter:
                if (_popup.IsOpen && _list.SelectedItem is AdminOption pick)
                {
                    Pick(pick);
                }
                else
                {
                    CommitSearch();
                }

                e.Handled = true;
                break;

            case Key.Escape:
                if (!_popup.IsOpen)
                {
                    break;
                }

                _popup.IsOpen = false;
                Revert();
                e.Handled = true;
                break;

            case Key.Tab:
                _popup.IsOpen = false;
                Revert();
                break;
        }
    }

    private void UpdatePlaceholder() => _placeholder.Visibility = _text.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateBorder()
    {
        // Priority is invalid, then keyboard focus, then hover, then the resting border.
        var key = _invalid ? "AdminDangerBrush" :
            _text.IsKeyboardFocusWithin ? "AdminInputBorderFocusBrush" :
            IsMouseOver ? "AdminCardBorderHoverBrush" : "AdminInputBorderBrush";
        _box.SetResourceReference(Border.BorderBrushProperty, key);
    }

    /// <summary>
    /// The template holds only the scroll viewer named PART_ContentHost, the part a TextBox renders
    /// its text into.
    /// </summary>
    private static ControlTemplate PlainTextBoxTemplate()
    {
        var template = new ControlTemplate(typeof(TextBox));
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Use the text box's padding as the content host's margin.
        host.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
        template.VisualTree = host;
        return template;
    }
}
