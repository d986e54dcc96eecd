/*
 * Lists diagnostic log entries in a grid that can be filtered by search text, with a detail pane
 * and copy and clear actions. RefreshEntries reads the full log again each time it runs: when the
 * window opens, when the search text changes, on Refresh, and whenever DiagnosticLog raises
 * Changed. The Changed handler is marshalled through the Dispatcher so the refresh always runs on
 * this window's thread. The subscription is removed when the window closes, so a closed window
 * stops refreshing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class DiagnosticsWindow : Window
{
    /// <summary>
    /// This holds the unfiltered list from the last read, so Copy All copies every entry even while
    /// the search filter hides some of them.
    /// </summary>
    private IReadOnlyList<DiagnosticEntry> _entries = [];

    public DiagnosticsWindow()
    {
        InitializeComponent();
        DiagnosticLog.Changed += DiagnosticLog_Changed;
        Closed += (_, _) => DiagnosticLog.Changed -= DiagnosticLog_Changed;
        RefreshEntries();
    }

    private void DiagnosticLog_Changed()
    {
        Dispatcher.BeginInvoke(RefreshEntries);
    }

    private void RefreshEntries()
    {
        _entries = DiagnosticLog.Read();
        var query = SearchBox.Text.Trim();
        var visible = string.IsNullOrWhiteSpace(query)
            ? _entries
            : _entries.Where(entry => entry.CopyText.Contains(query, System.StringComparison.OrdinalIgnoreCase)).ToList();

        DiagnosticGrid.ItemsSource = visible;
        // The format receives the visible count first and then the total count.
        CountText.Text = Loc.F("Ov_Diag_Count", visible.Count, _entries.Count);

        // Selecting the first row fills DetailBox through SelectionChanged, and an existing
        // selection is left as it is.
        if (DiagnosticGrid.SelectedItem is null && visible.Count > 0)
        {
            DiagnosticGrid.SelectedIndex = 0;
        }

        if (visible.Count == 0)
        {
            // With nothing visible, the detail pane shows a "no matches" message instead of stale
            // text.
            DetailBox.Text = Loc.T("Ov_Diag_NoMatches");
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshEntries();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshEntries();
    }

    private void DiagnosticGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DetailBox.Text = (DiagnosticGrid.SelectedItem as DiagnosticEntry)?.CopyText ?? "";
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        if (DiagnosticGrid.SelectedItem is DiagnosticEntry entry)
        {
            Clipboard.SetText(entry.CopyText);
        }
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        if (_entries.Count > 0)
        {
            Clipboard.SetText(string.Join("\n\n----------------\n\n", _entries.Select(entry => entry.CopyText)));
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The log is cleared only after the user confirms in the modal dialog; declining leaves it
        // untouched.
        if (!ConfirmDialogWindow.Ask(this, Loc.T("Ov_Diag_ClearTitle"), Loc.T("Ov_Diag_ClearConfirm"), Loc.T("Skin_Delete"), Loc.T("Common_Cancel")))
        {
            return;
        }

        DiagnosticLog.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
