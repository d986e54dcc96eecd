/*
 * Form helpers for the Admin panel: options displayed by their label, an attached link from an
 * input to its own error line, number validation, and an option combo box. TryRead parses and
 * range-checks a box, then passes the result to AdminFieldError.Show. Show writes the message into
 * the linked TextBlock and marks the control invalid through Tag, or through SetInvalid for
 * AdminSearchableSelect. Numeric and AdminSelect clear that state again on the next edit or
 * selection change.
 */
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public sealed record AdminOption(string Value, string Label)
{
    /// <summary>
    /// Any display path that falls back to ToString shows the label instead of the record's
    /// generated text.
    /// </summary>
    public override string ToString() => Label;
}

// Inline validation messages for the Admin panel.
public static class AdminFieldError
{
    /// <summary>
    /// An attached property lets any control point at a separate message line without subclassing;
    /// the field is private, so access goes through the Get/Set pair.
    /// </summary>
    private static readonly DependencyProperty ErrorTextProperty =
        DependencyProperty.RegisterAttached("ErrorText", typeof(TextBlock), typeof(AdminFieldError));

    public static void SetErrorText(DependencyObject control, TextBlock value) => control.SetValue(ErrorTextProperty, value);
    public static TextBlock? GetErrorText(DependencyObject control) => (TextBlock?)control.GetValue(ErrorTextProperty);

    // message == null clears the error state and hides the message line.
    public static void Show(FrameworkElement control, string? message)
    {
        var error = GetErrorText(control);
        if (error != null)
        {
            error.Text = message ?? "";
            error.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Tag is set to the string "invalid" or reset to null. AdminSelect is a ComboBox, so it
        // also takes this branch.
        if (control is TextBox or ComboBox)
            control.Tag = message != null ? "invalid" : null;
        if (control is AdminSearchableSelect select)
            select.SetInvalid(message != null);
    }
}

public static class AdminNumber
{
    public static string RangeMessage => Loc.T("Admin_Input_RangeMessage");
    public static string IntegerMessage => Loc.T("Admin_Input_IntegerMessage");
    public static string InvalidMessage => Loc.T("Admin_Input_InvalidMessage");
    public static string RequiredMessage => Loc.T("Admin_Input_RequiredMessage");

    // Reads + validates a number box: shows an inline message on failure and returns false.
    public static bool TryRead(TextBox box, double min, double max, bool integer, out double? value, bool allowEmpty = false)
    {
        value = null;
        var text = box.Text.Trim();
        string? error = null;
        // Checks stop at the first failure, in this order: empty, unparsable or not finite, not
        // whole, out of range. For example " 2.5 " with integer gives IntegerMessage, and "12"
        // with range 1..10 gives the range message formatted with 1 and 10.
        if (text.Length == 0)
        {
            if (!allowEmpty) error = RequiredMessage;
        }
        else if (!AdminPanelWindow.TryParseLocaleTolerantDouble(text, out var parsed) || !double.IsFinite(parsed))
        {
            error = InvalidMessage;
        }
        else if (integer && Math.Abs(parsed - Math.Round(parsed)) > 1e-9)
        {
            error = IntegerMessage;
        }
        else if (parsed < min || parsed > max)
        {
            error = Loc.F("Admin_Input_RangeMessage", min, max);
        }
        else
        {
            value = parsed;
        }

        // Also runs on success with null, which clears any error shown earlier.
        AdminFieldError.Show(box, error);
        return error == null;
    }

    /// <summary>
    /// Overload for required fields: an empty box fails because allowEmpty is false, and value is 0
    /// on any failure.
    /// </summary>
    public static bool TryRead(TextBox box, double min, double max, bool integer, out double value)
    {
        var ok = TryRead(box, min, max, integer, out double? read);
        value = read.GetValueOrDefault();
        return ok;
    }

    // Clears the error the moment the admin edits the field.
    public static TextBox Numeric(this TextBox box)
    {
        box.TextChanged += (_, _) => AdminFieldError.Show(box, null);
        box.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Returns the same box so the call can be chained where the box is created.
        return box;
    }
}

public sealed class AdminSelect : ComboBox
{
    public AdminSelect(IEnumerable<AdminOption> options, string? selectedValue)
    {
        // A subclass does not pick up the implicit style keyed by typeof(ComboBox), so that style
        // is bound explicitly.
        SetResourceReference(StyleProperty, typeof(ComboBox));
        DisplayMemberPath = nameof(AdminOption.Label);
        var list = options.ToList();
        ItemsSource = list;
        // Matching is by Value, so a selectedValue that matches no option leaves nothing selected.
        SelectedItem = list.FirstOrDefault(o => o.Value == selectedValue);
        Margin = new Thickness(0, 0, 0, 2);
        SelectionChanged += (_, _) => AdminFieldError.Show(this, null);
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public string? SelectedValueKey => (SelectedItem as AdminOption)?.Value;
}
