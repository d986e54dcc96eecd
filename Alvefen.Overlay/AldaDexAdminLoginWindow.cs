/*
 * Shows a topmost browser window that loads one server's admin home page and reports, through a
 * task, whether the user reached that server's dashboard. SignInAsync opens the window without
 * blocking and returns the task at once, and the embedded browser is only created after the window
 * has loaded. The navigation handlers keep the embedded browser on allowed hosts and send every
 * other URL to the external launcher. The task becomes true when a successful navigation ends on
 * the dashboard path, and false when setup throws or the window closes first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public sealed class AldaDexAdminLoginWindow : Window
{
    private readonly string _serverId;
    private readonly WebView2 _browser = new();
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting the task from running inline inside
    /// TrySetResult, for example inside the Closed handler or a navigation event.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private AldaDexAdminLoginWindow(string aldaDexServerId)
    {
        _serverId = aldaDexServerId;

        Title = Loc.T("Admin_Login_Title");
        Width = 520;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x10, 0x16));

        var container = new DockPanel();
        var hint = new TextBlock
        {
            Text = Loc.T("Admin_Login_Hint"),
            Foreground = new SolidColorBrush(Color.FromRgb(0xBF, 0xCB, 0xD5)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 12, 16, 12),
            FontSize = 12.5,
        };
        DockPanel.SetDock(hint, Dock.Top);
        container.Children.Add(hint);
        container.Children.Add(_browser);
        Content = container;

        Loaded += async (_, _) => await StartAsync();
        // When sign-in already succeeded the result is true, so this TrySetResult does nothing;
        // closing before that resolves the task as false.
        Closed += (_, _) =>
        {
            _result.TrySetResult(false);
            try { _browser.Dispose(); } catch { }
        };
    }

    /// <summary>
    /// The window is not modal, so this returns before sign-in finishes and the caller awaits the
    /// task instead.
    /// </summary>
    public static Task<bool> SignInAsync(Window? owner, string aldaDexServerId)
    {
        var window = new AldaDexAdminLoginWindow(aldaDexServerId) { Owner = owner };
        window.Show();
        return window._result.Task;
    }

    private async Task StartAsync()
    {
        try
        {
            // The null first argument selects the installed WebView2 runtime, and the admin
            // profile folder holds this browser's user data, such as cookies.
            var environment = await CoreWebView2Environment.CreateAsync(null, AldaDexAccessProbe.AdminProfileFolder);
            await _browser.EnsureCoreWebView2Async(environment);
            var core = _browser.CoreWebView2;

            core.NavigationStarting += (_, e) =>
            {
                // A URL that cannot be parsed as absolute fails this test, so it is cancelled and
                // handed to the external launcher.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && AdminPanelWindow.IsAllowedHost(uri.Host))
                {
                    return;
                }

                e.Cancel = true;
                SafeBrowserLauncher.TryOpen(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled means no popup window is ever created; an allowed
                // target loads in this same view instead.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && AdminPanelWindow.IsAllowedHost(uri.Host))
                {
                    core.Navigate(e.Uri);
                }
                else
                {
                    SafeBrowserLauncher.TryOpen(e.Uri);
                }
            };

            core.NavigationCompleted += (_, e) =>
            {
                // The check reads core.Source after the navigation completes, so a dashboard
                // reached through redirects still counts.
                if (e.IsSuccess && ReachedDashboard(core.Source, _serverId))
                {
                    _result.TrySetResult(true);
                    Close();
                }
            };

            core.Navigate(AdminPanelWindow.BuildHomeUrl(_serverId));
        }
        catch
        {
            // Any failure while creating or configuring the browser resolves the task as false and
            // closes the window.
            _result.TrySetResult(false);
            Close();
        }
    }

    /// <summary>
    /// For serverId "42", "/dashboard/servers/42" and "/dashboard/servers/42/users" match, but
    /// "/dashboard/servers/420" does not, because the prefix test requires the trailing slash. The
    /// host must pass IsAldaDexHost, which is a different check from the IsAllowedHost test used
    /// for navigation.
    /// </summary>
    internal static bool ReachedDashboard(string? url, string serverId)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !AdminPanelWindow.IsAldaDexHost(uri.Host) || string.IsNullOrWhiteSpace(serverId))
        {
            return false;
        }

        return uri.AbsolutePath == "/dashboard/servers/" + serverId
            || uri.AbsolutePath.StartsWith("/dashboard/servers/" + serverId + "/", StringComparison.Ordinal);
    }
}
