using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>
/// Owns the player's sign-in and reconciles the two credentials the overlay has:
/// the website session inside its embedded browsers and the Alvefen overlay
/// connection. Surfaces talk to this instead of to either credential, so an
/// opened dialog or window always sees the same, current state.
/// </summary>
public sealed class PlayerAuthCoordinator
{
    private readonly PlayerWebsiteSession _website;

    private Func<string, string, Task<ApiError?>>? _connectOverlay;
    private bool? _overlayConnected;
    private bool _accountMismatch;
    private bool _signingIn;
    private Task<PlayerConnectionState>? _signInFlight;

    public PlayerAuthCoordinator(PlayerWebsiteSession website)
    {
        _website = website;
        _website.StateChanged += Raise;
    }

    /// <summary>
    /// Raised whenever any input changes.
    /// </summary>
    public event Action? StateChanged;

    public PlayerConnectionState State => Compute(_website.State, _overlayConnected, _accountMismatch);

    public PlayerWebsiteAuthState WebsiteState => _website.State;

    public bool? OverlayConnected => _overlayConnected;

    public bool IsSigningIn => _signingIn;

    /// <summary>
    /// One-shot signal that a Alvefen sign-in was started so the overlay can
    /// finish that flow.
    /// </summary>
    public static bool ContinueAfterAlvefenLogin { get; set; }

    /// <summary>
    /// Pure, so it can be unit-tested without WebView2 or window construction.
    ///
    /// Checking is deliberately declared rather than guessed: an unknown check is
    /// not a sign-out.
    /// </summary>
    public static PlayerConnectionState Compute(
        PlayerWebsiteAuthState website,
        bool? overlay,
        bool mismatch)
    {
        if (mismatch) return PlayerConnectionState.AccountMismatch;
        if (website is PlayerWebsiteAuthState.NotConfigured or PlayerWebsiteAuthState.Checking
            || overlay is null)
        {
            return PlayerConnectionState.Checking;
        }

        var websiteOk = website == PlayerWebsiteAuthState.Connected;

        if (websiteOk && overlay == true) return PlayerConnectionState.Connected;

        if (website == PlayerWebsiteAuthState.Error && overlay == true) return PlayerConnectionState.Error;

        if (!websiteOk && overlay == false)
        {
            return website == PlayerWebsiteAuthState.Expired
                ? PlayerConnectionState.Expired
                : PlayerConnectionState.SignInRequired;
        }

        return website == PlayerWebsiteAuthState.Expired
            ? PlayerConnectionState.Expired
            : PlayerConnectionState.ActionRequired;
    }

    /// <summary>
    /// Lets the coordinator connect the overlay with a token from a sign-in.
    /// </summary>
    public void AttachOverlayConnector(Func<string, string, Task<ApiError?>> connectOverlay)
    {
        _connectOverlay = connectOverlay;
    }

    public void SetOverlayConnected(bool? connected)
    {
        if (_overlayConnected == connected) return;
        _overlayConnected = connected;
        Raise();
    }

    /// <summary>
    /// Flags a mismatch when the website session was last linked to a different
    /// Steam account than the one running now.
    /// </summary>
    public void CheckStoredIdentity()
    {
        var mismatch = PlayerWebsiteRules.IsAccountMismatch(
            App.Settings.PlayerWebsiteSteamId, App.Settings.SteamId);
        if (mismatch == _accountMismatch) return;
        _accountMismatch = mismatch;
        Raise();
    }

    /// <summary>
    /// Runs the Alvefen sign-in in the auth window and returns its code, if any.
    /// Reporting is up to the caller.
    /// </summary>
    public async Task<string?> RunAlvefenLoginAsync(Window owner)
    {
        var environment = await _website.EnvironmentAsync();
        var outcome = await PlayerAuthWindow.RunAsync(
            owner, environment, new PlayerAuthPlan(Alvefen: true, false, false, null, App.ApiBaseUrl));
        return outcome.AlvefenCode;
    }

    /// <summary>
    /// Asks for whatever is missing. One window carries the sign-in and reports
    /// back, so the decision and its report travel together.
    /// </summary>
    public Task<PlayerConnectionState> SignInAsync(Window owner, bool renewOverlay = false)
    {
        // One sign-in at a time. A second window costs the player a sign-in and
        // guarantees the two reports race each other.
        var running = _signInFlight;
        if (running is not null && !running.IsCompleted) return running;
        return _signInFlight = SignInCoreAsync(owner, renewOverlay);
    }

    private async Task<PlayerConnectionState> SignInCoreAsync(Window owner, bool renewOverlay)
    {
        _signingIn = true;
        Raise();
        try
        {
            var slug = await _website.SlugAsync();
            var needWebsite = _website.State != PlayerWebsiteAuthState.Connected || _accountMismatch;
            var needOverlay = renewOverlay || _overlayConnected != true || _accountMismatch;

            // A mismatched website session is signed out before signing in again.
            if (_accountMismatch) await _website.DisconnectAsync();

            var environment = await _website.EnvironmentAsync();
            var outcome = await PlayerAuthWindow.RunAsync(owner, environment, new PlayerAuthPlan(
                Alvefen: false,
                Website: needWebsite && slug is not null,
                Overlay: needOverlay,
                Slug: slug,
                ApiBaseUrl: App.ApiBaseUrl));

            if (outcome.WebsiteSteamId is { } websiteSteamId)
            {
                if (PlayerWebsiteRules.IsAccountMismatch(websiteSteamId, App.Settings.SteamId))
                {
                    // The wrong account's session is signed out.
                    await _website.DisconnectAsync();
                    _accountMismatch = true;
                    Log("website-mismatch");
                    return State;
                }

                // Remember which account the website session belongs to.
                App.Settings.PlayerWebsiteSteamId = websiteSteamId;
                App.SaveSettings();
            }

            _accountMismatch = false;

            // Connecting directly lets a sign-in finish the flow the player asked
            // for instead of waiting for the background retry.
            if (!string.IsNullOrWhiteSpace(outcome.OverlayToken) && _connectOverlay is not null)
            {
                var error = await _connectOverlay(outcome.OverlayToken, outcome.OverlaySid);
                if (error?.Code == "overlay_account_mismatch")
                {
                    _accountMismatch = true;
                    Log("overlay-mismatch");
                    return State;
                }
            }

            // Whatever answer came back, the checks settle what is true now.
            await _website.CheckAsync();
            Log(outcome.Completed ? "done" : "cancelled");
            return State;
        }
        finally
        {
            _signingIn = false;
            Raise();
        }
    }

    /// <summary>
    /// Removes both halves of this player's access. The identity link goes with
    /// them: it proves which account is connected, and a signed-out overlay must
    /// not keep proving one.
    /// </summary>
    public async Task SignOutAsync()
    {
        try { await _website.DisconnectAsync(); } catch { /* user still loses local access */ }

        App.Settings.PlayerWebsiteSteamId = "";
        App.SaveSettings();

        try
        {
            if (App.AlvefenApi is not null) await App.AlvefenApi.DisconnectOverlayAsync(CancellationToken.None);
        }
        catch { /* the player asked to sign out; the API is invisible either way */ }

        SetOverlayConnected(false);
        Log("signed-out");
    }

    private void Log(string step)
    {
        // Never contains a token, session value or raw URL.
        OverlayRuntimeLog.PlayerAuth(
            $"step={step} website={_website.State} overlay={(_overlayConnected is null ? "Unknown" : _overlayConnected == true ? "Connected" : "Missing")} accountMatch={(!_accountMismatch).ToString().ToLowerInvariant()}");
    }

    private void Raise() => StateChanged?.Invoke();
}

/// <summary>
/// The user-facing reading of a coordinator state, in one place so the settings
/// page and every dialog always agree.
/// </summary>
public static class PlayerAuthPresentation
{
    /// <returns>Localized label plus a chip key.</returns>
    public static (string Label, string ChipKey) Status(PlayerConnectionState state) => state switch
    {
        PlayerConnectionState.Connected =>
            (Loc.T("Auth_Connected"), "success"),
        PlayerConnectionState.Checking =>
            (Loc.T("Auth_Checking"), "muted"),
        PlayerConnectionState.Expired =>
            (Loc.T("Auth_Expired"), "warning"),
        PlayerConnectionState.SignInRequired =>
            (Loc.T("Auth_SignInRequired"), "warning"),
        PlayerConnectionState.ActionRequired =>
            (Loc.T("Auth_ActionRequired"), "warning"),
        PlayerConnectionState.AccountMismatch =>
            (Loc.T("Auth_AccountMismatchShort"), "warning"),
        _ =>
            (Loc.T("Auth_Error"), "warning"),
    };

    public static string Hint(PlayerConnectionState state) => state switch
    {
        PlayerConnectionState.Connected => Loc.T("Auth_HintConnected"),
        PlayerConnectionState.Expired or PlayerConnectionState.ActionRequired => Loc.T("Auth_HintRenew"),
        PlayerConnectionState.AccountMismatch => Loc.T("Auth_AccountMismatch"),
        PlayerConnectionState.Checking => "",
        _ => Loc.T("Auth_Description"),
    };

    /// <summary>
    /// True when a click amounts to doing something about the sign-in.
    /// </summary>
    public static bool OffersSignIn(PlayerConnectionState state)
        => state != PlayerConnectionState.Connected;
}

/// <summary>
/// A compact, non-blocking reason for an action that needs the sign-in, shown in
/// place of the action.
/// </summary>
public sealed class PlayerAuthPromptWindow : Window
{
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private PlayerAuthPromptWindow(PlayerConnectionState state)
    {
        Title = Loc.T("Auth_WindowTitle");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var shell = new Border
        {
            Background = R<System.Windows.Media.Brush>("NxWindowBackground"),
            BorderBrush = R<System.Windows.Media.Brush>("NxBorderStrong"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(28, 26, 28, 24),
        };
        shell.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        var panel = new StackPanel();

        var brand = new TextBlock { Text = "ALVEFEN", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 14) };
        brand.SetResourceReference(TextBlock.ForegroundProperty, "NxAccent");
        panel.Children.Add(brand);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Auth_Title"),
            Style = R<Style>("NxPageTitleStyle"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = state == PlayerConnectionState.Expired ? Loc.T("Auth_ExpiredDescription")
                : state == PlayerConnectionState.AccountMismatch ? Loc.T("Auth_AccountMismatch")
                : Loc.T("Auth_Description"),
            Style = R<Style>("NxBodyStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 22),
        });

        var signIn = new Button
        {
            Content = Loc.T("Auth_SignInButton"),
            Style = R<Style>("NxPrimaryButtonStyle"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Height = 40,
            Margin = new Thickness(0),
        };
        AutomationProperties.SetAutomationId(signIn, "AuthSignIn");
        // The result is published the moment the player commits, before the
        // window closes.
        signIn.Click += (_, _) => { _result.TrySetResult(true); Close(); };
        panel.Children.Add(signIn);

        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Auth_Via"),
            Style = R<Style>("NxHelpStyle"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        });

        var cancel = new Button
        {
            Content = Loc.T("Auth_Later"),
            Style = R<Style>("NxGhostButtonStyle"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        AutomationProperties.SetAutomationId(cancel, "AuthLater");
        cancel.Click += (_, _) => Close();
        panel.Children.Add(cancel);

        shell.Child = panel;
        Content = shell;
        Closed += (_, _) => _result.TrySetResult(false);
    }

    /// <returns>True when the player chose to sign in; false when they dismissed.</returns>
    public static Task<bool> AskAsync(Window? owner, PlayerConnectionState state)
    {
        var window = new PlayerAuthPromptWindow(state);
        if (owner is { IsLoaded: true, IsVisible: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        window.Show();
        window.Activate();
        return window._result.Task;
    }

    private static T R<T>(string key) where T : class
        => (T)Application.Current.FindResource(key);
}
