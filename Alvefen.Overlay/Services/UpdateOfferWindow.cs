using System;
using System.Threading;
using System.Windows;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay.Services;

internal sealed class UpdateOfferWindow : Window
{
    public UpdateOfferWindow(
        AlvefenUpdateService service,
        UpdateManifest manifest,
        bool mandatory,
        Window? owner = null)
    {
        // WPF rejects an Owner that has never been shown, so an unloaded owner is left unset.
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
        }
        Title = "Alvefen Update";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // AllowsTransparency requires WindowStyle.None. With a transparent background, only the
        // rounded border is visible.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var content = new System.Windows.Controls.StackPanel();
        content.Margin = new Thickness(26, 22, 26, 22);
        var border = new System.Windows.Controls.Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = OverlayResource<System.Windows.Media.Brush>("NxOverlayPanelBackground")
                ?? System.Windows.Media.Brushes.Black,
            BorderBrush = OverlayResource<System.Windows.Media.Brush>("NxBorderSubtle")
                ?? System.Windows.Media.Brushes.Gray,
        };
        // With no title bar, this is how the window is moved. DragMove throws unless the left
        // button is down.
        border.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
        Content = border;

        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Loc.T(mandatory ? "Update_Mandatory" : (OverlayEdition.IsDevBeta ? "Update_BetaAvailable" : "Update_Available")),
            Style = OverlayResource<System.Windows.Style>("NxPageTitleStyle"),
            FontSize = 19,
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = OverlayEdition.IsDevBeta
                ? Loc.F(
                    "Update_VersionFromTo",
                    AlvefenUpdateService.BuildVersion,
                    manifest.Version)
                : Loc.T("Update_Version") + " " + manifest.Version,
            Style = OverlayResource<System.Windows.Style>("NxSecondaryStyle"),
            Margin = new Thickness(0, 6, 0, 12),
        });
        var localizedNotes = Loc.PickLocalized(
            manifest.ReleaseNotes,
            Loc.Language);
        // The notes block is omitted when the picked text is empty. Long notes are clipped at 90
        // pixels.
        if (localizedNotes.Length > 0)
        {
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = localizedNotes,
                Style = OverlayResource<System.Windows.Style>("NxBodyStyle"),
                MaxHeight = 90,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        status = new System.Windows.Controls.TextBlock
        {
            Style = OverlayResource<System.Windows.Style>("NxSecondaryStyle"),
            Margin = new Thickness(0, 12, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        content.Children.Add(status);

        bar = new System.Windows.Controls.ProgressBar
        {
            Height = 6,
            Maximum = 100,
            Visibility = Visibility.Collapsed,
            Foreground = OverlayResource<System.Windows.Media.Brush>("NxAccent"),
            Background = OverlayResource<System.Windows.Media.Brush>("NxProgressTrack"),
            BorderThickness = new Thickness(0),
        };
        content.Children.Add(bar);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        later = new System.Windows.Controls.Button
        {
            Content = mandatory ? Loc.T("App_Quit") : Loc.T("Update_Later"),
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            Style = OverlayResource<System.Windows.Style>("NxSecondaryButtonStyle"),
        };
        update = new System.Windows.Controls.Button
        {
            Content = Loc.T("Update_Install"),
            Height = 34,
            Style = OverlayResource<System.Windows.Style>("NxPrimaryButtonStyle"),
        };
        buttons.Children.Add(later);
        buttons.Children.Add(update);
        content.Children.Add(buttons);

        downloadCancellation = new CancellationTokenSource();
        // Closing is refused while the download runs. Once finished is set, closing goes through
        // and a mandatory offer no longer forces shutdown.
        Closing += (_, args) =>
        {
            if (installing && !finished)
            {
                // Keep the window open while the download is under way.
                args.Cancel = true;
                return;
            }

            downloadCancellation.Cancel();
            if (mandatory && !finished)
            {
                App.RequestShutdown("mandatory update declined");
            }
        };
        // Closing has already called Cancel by this point, so disposal follows cancellation.
        Closed += (_, _) => downloadCancellation.Dispose();
        later.Click += (_, _) => Close();
        update.Click += async (_, _) =>
        {
            // Buttons are disabled and installing is set before the first await, so neither Later
            // nor a window close can interrupt the download.
            update.IsEnabled = false;
            later.IsEnabled = false;
            installing = true;
            try
            {
                status.Text = Loc.T("Update_Downloading");
                bar.Visibility = Visibility.Visible;
                // Progress<T> posts to the context it was created on, which is the UI thread here,
                // so the callback can update controls.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    bar.Value = p.Percentage;
                    status.Text = Loc.T("Update_Downloading") + " " + Loc.Percent(p.Percentage, 0);
                });
                var fresh = await service.Client.DownloadAsync(
                    manifest,
                    progress,
                    downloadCancellation.Token);
                status.Text = Loc.T("Update_Restarting");
                // Set before InstallAsync so a close during the restart is allowed and is not
                // treated as declining a mandatory update.
                finished = true;
                await service.InstallAsync(
                    manifest,
                    fresh,
                    downloadCancellation.Token);
            }
            catch (Exception ex)
            {
                // Cleared so that a later close of a mandatory offer shuts the app down again.
                finished = false;
                service.Client.SetState(UpdateState.Failed);
                // Only the exception type is logged; the user sees a
                // friendly message unless the failure is an
                // InvalidOperationException.
                UpdatePaths.Log($"install initiation failed: {ex.GetType().Name}");
                status.Text = ex is InvalidOperationException
                    ? ex.Message
                    : Loc.T("Update_InstallFailed");
                update.IsEnabled = true;
                later.IsEnabled = true;
            }
            finally
            {
                // Runs after both success and failure, so closing is not blocked once the attempt
                // ends.
                installing = false;
            }
        };
    }

    /// <summary>
    /// Returns null when there is no current application, when the key is absent or when the
    /// resource is another type. Brush callers supply fallbacks for this.
    /// </summary>
    internal static T? OverlayResource<T>(string key) where T : class
    {
        return System.Windows.Application.Current?.TryFindResource(key) as T;
    }

    private readonly System.Windows.Controls.Button update;
    private readonly System.Windows.Controls.Button later;
    private readonly System.Windows.Controls.TextBlock status;
    private readonly System.Windows.Controls.ProgressBar bar;
    private readonly CancellationTokenSource downloadCancellation;
    private bool installing;
    private bool finished;
}
