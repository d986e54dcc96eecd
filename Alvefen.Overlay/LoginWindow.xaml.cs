/*
 * A borderless WPF login window that signs the player in, stores the session and hands off to
 * server bootstrap before the main overlay opens. Login gets an exchange code, trades it for a
 * session, saves the token, loads the account and then asks the app to resolve a server. The
 * Login, Retry and Connect handlers all pass their bootstrap result to
 * HandleBootstrapOutcomeAsync. That method either opens the main window and closes this one, or
 * shows the server list or a status message. Each handler disables its own button while it awaits
 * and re-enables it in a finally block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        Title = OverlayEdition.Decorate(Title);
        // A non-blank brand name saved from an earlier session wins over the current branding's
        // name.
        BrandTitle.Text = string.IsNullOrWhiteSpace(App.Settings.LastBrandName)
            ? App.Branding.BrandName
            : App.Settings.LastBrandName;
        var logoSource = App.Branding.Logo;
        if (logoSource != null)
            BrandLogo.Source = logoSource;
    }

    private void SetStatus(string? text)
    {
        StatusText.Text = text ?? "";
        // A null, empty or whitespace message hides the status line entirely instead of leaving an
        // empty gap.
        StatusText.Visibility = string.IsNullOrWhiteSpace(text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is actually held, so the press state is
        // checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    public void ShowStatus(string message)
    {
        // Blank messages are ignored, so whatever status is already shown stays visible.
        if (!string.IsNullOrWhiteSpace(message))
            SetStatus(message);
    }

    public void ShowServerPicker(IReadOnlyList<ServerSummaryDto> servers)
    {
        ServerListTitle.Text = Loc.T("Login_ServerTitle");
        // Only servers that ServerSelectionPlanner deems selectable are offered with Connect,
        // whereas ShowServerAvailability lists every server and offers Retry instead.
        ServerList.SetServers(ServerSelectionPlanner.Selectable(servers));
        ConnectBtn.Visibility = Visibility.Visible;
        RetryBtn.Visibility = Visibility.Collapsed;
        ServerPickerPanel.Visibility = Visibility.Visible;
    }

    public void ShowServerAvailability(IReadOnlyList<ServerSummaryDto> servers)
    {
        ServerListTitle.Text = Loc.T("Login_ServerStatusTitle");
        ServerList.SetServers(servers);
        ConnectBtn.Visibility = Visibility.Collapsed;
        RetryBtn.Visibility = Visibility.Visible;
        ServerPickerPanel.Visibility = Visibility.Visible;
    }

    public void ShowResumeRetry()
    {
        ResumeBtn.Visibility = Visibility.Visible;
        SetStatus(Loc.T("Login_ApiUnreachable"));
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        ResumeBtn.IsEnabled = false;
        SetStatus(Loc.T("Login_Resuming"));
        try
        {
            // Makes a single resume attempt, and the window stays open when it returns false.
            if (await App.ResumeStoredSessionAsync(attempts: 1))
                Close();
        }
        finally
        {
            ResumeBtn.IsEnabled = true;
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RetryBtn.IsEnabled = false;
            SetStatus(Loc.T("Login_CheckingServers"));
            var outcome = await App.TryResolveServerAndBootstrapAsync(CancellationToken.None);
            await HandleBootstrapOutcomeAsync(outcome);
        }
        catch (Exception)
        {
            SetStatus(Loc.T("Login_CheckFailed"));
        }
        finally
        {
            RetryBtn.IsEnabled = true;
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LoginBtn.IsEnabled = false;
            ServerPickerPanel.Visibility = Visibility.Collapsed;
            SetStatus(Loc.T("Auth_InProgress"));

            string? exchangeCode;
            try
            {
                // Any exception here, including a cancellation, falls back to the Steam login flow
                // rather than ending the attempt.
                exchangeCode = await App.PlayerAuth.RunAlvefenLoginAsync(this);
            }
            catch
            {
                exchangeCode = await App.SteamLogin
                    .LoginAndGetExchangeCodeAsync(App.ApiBaseUrl, CancellationToken.None);
            }

            // A null or blank code from either flow is reported as a cancelled login.
            if (string.IsNullOrWhiteSpace(exchangeCode))
            {
                SetStatus(Loc.T("Auth_LoginCancelled"));
                return;
            }
            // The flag is set as soon as a code exists, before the API connection or the exchange
            // has been checked.
            PlayerAuthCoordinator.ContinueAfterAlvefenLogin = true;

            if (App.AlvefenApi == null)
            {
                SetStatus(Loc.T("Login_NotConnected"));
                return;
            }

            var session = await App.AlvefenApi.ExchangeSessionAsync(exchangeCode, CancellationToken.None);
            if (session == null)
            {
                SetStatus(Loc.T("Login_Failed"));
                return;
            }

            // The token is saved before the profile request, so it stays stored even if GetMeAsync
            // then returns null.
            App.SessionStore.Save(session.SessionToken, session.ExpiresAt);
            var me = await App.AlvefenApi.GetMeAsync(CancellationToken.None);
            if (me == null)
            {
                SetStatus(Loc.T("Login_Failed"));
                return;
            }

            AccountIdentity.Apply(App.Settings, me);
            App.SaveSettings();
            SetStatus(Loc.T("Login_FindingServer"));

            var outcome = await App.TryResolveServerAndBootstrapAsync(CancellationToken.None);
            await HandleBootstrapOutcomeAsync(outcome);
        }
        catch (OperationCanceledException)
        {
            // This catch must stay above the general Exception catch, so cancellations show the
            // cancelled message rather than a failure.
            SetStatus(Loc.T("Auth_LoginCancelled"));
        }
        catch (Exception)
        {
            SetStatus(Loc.T("Login_Failed"));
        }
        finally
        {
            LoginBtn.IsEnabled = true;
        }
    }

    private async void ConnectServer_Click(object sender, RoutedEventArgs e)
    {
        var selected = ServerList.SelectedServer;
        // With nothing selected the click does nothing, and the button is never disabled.
        if (selected == null)
            return;

        try
        {
            ConnectBtn.IsEnabled = false;
            SetStatus(Loc.F("Login_ConnectingTo", selected.ServerName));
            var outcome = await App.SelectServerAndBootstrapAsync(selected.ServerId, CancellationToken.None);
            await HandleBootstrapOutcomeAsync(outcome);
        }
        catch (Exception)
        {
            SetStatus(Loc.T("Login_Failed"));
        }
        finally
        {
            ConnectBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Cases are tested in order: Ready, then server selection, then Unavailable. Each of the last
    /// two needs a non-null server list, otherwise control falls through to the generic message. An
    /// outcome message replaces the default text whenever one is given.
    /// </summary>
    private async Task HandleBootstrapOutcomeAsync(App.ResumeOutcome outcome)
    {
        if (outcome.Ready)
        {
            SetStatus(Loc.T("Login_Starting"));
            ServerPickerPanel.Visibility = Visibility.Collapsed;
            // The main window is awaited before this one closes, so a failure while opening it
            // leaves the login window on screen.
            await App.OpenMainAsync();
            Close();
            return;
        }

        if (outcome.NeedsServerSelection && outcome.Servers != null)
        {
            ShowServerPicker(outcome.Servers);
            SetStatus(outcome.Message ?? Loc.T("Login_ChooseServer"));
            return;
        }

        if (outcome.Kind == App.ResumeOutcomeKind.Unavailable && outcome.Servers != null)
        {
            ShowServerAvailability(outcome.Servers);
            SetStatus(outcome.Message ?? Loc.T("Login_ServersUnavailable"));
            return;
        }

        SetStatus(outcome.Message ?? Loc.T("Login_Failed"));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The close button asks the whole app to shut down instead of only closing this window,
        // passing a reason string.
        App.RequestShutdown("login-window close-button");
    }
}
