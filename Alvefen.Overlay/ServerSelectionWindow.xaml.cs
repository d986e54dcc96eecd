/*
 * Shows one reusable overlay window that either lets the user pick a server to switch to or, in
 * availability mode, reports the servers and offers a retry. ShowSelection and ShowUnavailable
 * both go through Show, which reuses the instance held in _current, reconfigures its texts, list
 * and buttons, and brings it forward. Connect passes the chosen server to the app's switch
 * coordinator. The window closes on a successful result or when the coordinator raises
 * ServerSwitched.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class ServerSelectionWindow : System.Windows.Window
{
    /// <summary>
    /// Holds the open instance; the Closed handler clears it only while it still points at this
    /// window, so the next Show builds a fresh one.
    /// </summary>
    private static ServerSelectionWindow? _current;

    private ServerSelectionWindow()
    {
        InitializeComponent();
        if (App.SwitchCoordinator is not null) App.SwitchCoordinator.ServerSwitched += OnServerSwitched;
        // Unsubscribing on close stops the coordinator from holding a closed window and calling
        // Close on it again.
        Closed += (_, _) =>
        {
            if (App.SwitchCoordinator is not null) App.SwitchCoordinator.ServerSwitched -= OnServerSwitched;
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    /// <summary>
    /// Selection mode lists only what ServerSelectionPlanner.Selectable returns, while
    /// ShowUnavailable passes the list unfiltered.
    /// </summary>
    public static void ShowSelection(System.Windows.Window owner, IReadOnlyList<Alvefen.Contracts.ServerSummaryDto> servers)
        => Show(owner, ServerSelectionPlanner.Selectable(servers), availabilityMode: false);

    public static void ShowUnavailable(System.Windows.Window owner, IReadOnlyList<Alvefen.Contracts.ServerSummaryDto> servers)
        => Show(owner, servers, availabilityMode: true);

    private static void Show(System.Windows.Window owner, IReadOnlyList<Alvefen.Contracts.ServerSummaryDto> servers, bool availabilityMode)
    {
        var window = _current ?? (_current = new ServerSelectionWindow());
        window.Owner = owner;
        window.Configure(servers, availabilityMode);
        if (!window.IsVisible) window.Show();
        window.Activate();
    }

    private void Configure(IReadOnlyList<Alvefen.Contracts.ServerSummaryDto> servers, bool availabilityMode)
    {
        TitleText.Text = Loc.T(availabilityMode ? "Ov_ServerSelect_UnavailableTitle" : "Ov_ServerSelect_Title");
        SubtitleText.Text = Loc.T(availabilityMode ? "Ov_ServerSelect_UnavailableSubtitle" : "Ov_ServerSelect_Subtitle");
        RetryBtn.Content = Loc.T("Ov_Loading_Retry");
        ConnectBtn.Content = Loc.T("Ov_ServerSelect_Connect");
        CloseBtn.Content = Loc.T("Ov_Chat_Close");
        CloseIconBtn.ToolTip = Loc.T("Ov_Chat_CloseTooltip");
        ServerList.SetServers(servers);
        // Availability mode swaps Connect for Retry, and clearing StatusText drops any message
        // left from an earlier call.
        ConnectBtn.Visibility = availabilityMode ? Visibility.Collapsed : Visibility.Visible;
        RetryBtn.Visibility = availabilityMode ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = "";
    }

    private void OnServerSwitched(Alvefen.Contracts.BootstrapResponseDto bootstrap)
    {
        // The close is queued on the dispatcher, and IsLoaded keeps it from closing a window that
        // is no longer loaded.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (IsLoaded) Close();
        });
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var selected = ServerList.SelectedServer;
        if (selected is null)
        {
            StatusText.Text = Loc.T("Ov_ServerSelect_PickServer");
            return;
        }

        if (App.SwitchCoordinator is null) return;

        SetBusy(true);
        try
        {
            var result = await App.SwitchCoordinator.SwitchAsync(selected.ServerId, "manual", CancellationToken.None);
            // Any result other than the four named cases shows the load-failed message.
            switch (result)
            {
                case ServerSwitchResult.Switched:
                case ServerSwitchResult.AlreadyCurrent:
                    Close();
                    break;
                case ServerSwitchResult.InProgress:
                    StatusText.Text = Loc.T("Ov_ServerSelect_InProgress");
                    break;
                case ServerSwitchResult.Rejected:
                    StatusText.Text = Loc.T("Ov_ServerSelect_Rejected");
                    break;
                default:
                    StatusText.Text = Loc.T("Ov_ServerSelect_LoadFailed");
                    break;
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during the await so repeated clicks cannot overlap, and
        // finally re-enables them even if the call throws.
        SetBusy(true);
        try
        {
            await App.HandleActiveServerLostAsync();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        ConnectBtn.IsEnabled = !busy;
        RetryBtn.IsEnabled = !busy;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
