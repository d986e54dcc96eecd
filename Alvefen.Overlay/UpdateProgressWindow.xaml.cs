/*
 * Shows the progress of an update download from one version to another, with the release-notes box
 * visible only when notes are given. The caller pushes changes through SetStatus and SetProgress
 * while the download runs.
 */
using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow(string currentVersion, string targetVersion, string releaseNotes = "")
    {
        InitializeComponent();
        VersionText.Text = $"{Loc.T("Update_Version")} {currentVersion}  ->  {targetVersion}";
        if (!string.IsNullOrWhiteSpace(releaseNotes))
        {
            ChangesText.Text = releaseNotes;
            ChangesBox.Visibility = Visibility.Visible;
        }
    }

    public void SetStatus(string status) => StatusText.Text = status;

    public void SetProgress(long downloadedBytes, long totalBytes)
    {
        if (totalBytes > 0)
        {
            // Example: 5,242,880 of 20,971,520 bytes gives 25, shown as "25%  (5.0 MB / 20.0 MB)".
            var pct = Math.Clamp(downloadedBytes * 100.0 / totalBytes, 0, 100);
            DownloadBar.IsIndeterminate = false;
            DownloadBar.Value = pct;
            DetailText.Text = $"{pct:0}%  ({FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)})";
        }
        else
        {
            // A total of zero or less means the size is unknown, so the bar animates and only the
            // bytes so far are shown.
            DownloadBar.IsIndeterminate = true;
            DetailText.Text = FormatBytes(downloadedBytes);
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Steps by 1024 with one decimal, so 1536 gives "1.5 KB"; below 1024 the raw count is
        // shown.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
