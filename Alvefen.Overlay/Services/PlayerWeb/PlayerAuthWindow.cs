/*
 * Runs up to three sign-in steps in an embedded WebView2 window, always in the order Alvefen,
 * Website, Overlay, and gathers what they yield into one PlayerAuthOutcome. RunAsync builds and
 * shows the window and returns a task that Finish completes. On Loaded, StartAsync initializes the
 * browser, wires the navigation handlers and calls Next, which advances _index and navigates to
 * that step's start page. The handlers intercept redirects that carry a code or token, store the
 * value and call Next again. Running out of steps, closing the window or failing startup all end
 * in Finish, which resolves the task once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace Alvefen.Overlay.Services.PlayerWeb;

public sealed record PlayerAuthPlan(
    bool Alvefen,
    bool Website,
    bool Overlay,
    string? Slug,
    string ApiBaseUrl);

public sealed record PlayerAuthOutcome(
    bool Completed,
    string? AlvefenCode,
    bool WebsiteReached,
    string? WebsiteSteamId,
    string? OverlayToken,
    string? OverlaySid);

public sealed class PlayerAuthWindow : Window
{
    private readonly CoreWebView2Environment _environment;
    private readonly PlayerAuthPlan _plan;
    private readonly List<PlayerAuthStep> _steps = new();
    private readonly TaskCompletionSource<PlayerAuthOutcome> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Picks a random port from 49152 to 65534, since the upper bound is exclusive. The URL is only
    /// used as a prefix to recognise the Alvefen redirect, and that navigation is cancelled before
    /// it loads.
    /// </summary>
    private readonly string _returnUrl = PlayerWebsiteRules.LoopbackReturnUrl(Random.Shared.Next(49152, 65535));
    private readonly WebView2 _browser = new();
    private readonly TextBlock _stepText;
    /// <summary>
    /// Starts at -1 so the first call to Next moves to step 0.
    /// </summary>
    private int _index = -1;
    private string? _alvefenCode;
    private string? _websiteSteamId;
    private string? _overlayToken;
    private string? _overlaySid;
    private bool _websiteReached;
    /// <summary>
    /// Closed runs after a completed flow too, so this flag keeps that first outcome from being
    /// replaced by a Completed=false one.
    /// </summary>
    private bool _finished;

    private PlayerAuthWindow(CoreWebView2Environment environment, PlayerAuthPlan plan)
    {
        _environment = environment;
        _plan = plan;
        if (plan.Alvefen) _steps.Add(PlayerAuthStep.Alvefen);
        // The Website step is skipped without a Slug, because both its login URL and its
        // completion check need one.
        if (plan.Website && plan.Slug != null) _steps.Add(PlayerAuthStep.Website);
        if (plan.Overlay) _steps.Add(PlayerAuthStep.Overlay);
        Title = Loc.T("Auth_WindowTitle");
        Width = 560;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Topmost = true;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("NxWindowBackground");

        var dock = new DockPanel();
        var header = new StackPanel { Margin = new Thickness(18, 14, 18, 12) };
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("Auth_SignInPlayerAccount"),
            Style = (Style)Application.Current.FindResource("NxSectionTitleStyle")
        });
        _stepText = new TextBlock
        {
            Style = (Style)Application.Current.FindResource("NxSecondaryStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        header.Children.Add(_stepText);
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        dock.Children.Add(_browser);
        Content = dock;

        Loaded += async (_, _) => await StartAsync();
        // If the user closes early, the task still resolves, with Completed=false and whatever
        // values were already captured.
        Closed += (_, _) =>
        {
            Finish(completed: false);
            try { _browser.Dispose(); } catch { }
        };
    }

    public static Task<PlayerAuthOutcome> RunAsync(
        Window? owner,
        CoreWebView2Environment environment,
        PlayerAuthPlan plan)
    {
        var window = new PlayerAuthWindow(environment, plan);
        if (owner != null && owner.IsLoaded) window.Owner = owner;
        // An empty plan never shows the window and reports success at once with no values.
        if (window._steps.Count == 0)
            return Task.FromResult(new PlayerAuthOutcome(true, null, false, null, null, null));
        window.Show();
        window.Activate();
        return window._result.Task;
    }

    private async Task StartAsync()
    {
        try
        {
            await _browser.EnsureCoreWebView2Async(_environment);
            var core = _browser.CoreWebView2!;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;    // the flow never opens pop-ups itself
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)
                    && PlayerWebsiteRules.IsAllowedHost(u.Host, _plan.ApiBaseUrl))
                    core.Navigate(e.Uri);
                else
                    SafeBrowserLauncher.TryOpen(e.Uri);
            };
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess) return;
                // The Website step has no redirect to catch, so reaching the skin page for the
                // slug is what completes it.
                if (CurrentStep == PlayerAuthStep.Website
                    && _plan.Slug != null
                    && PlayerWebsiteRules.ReachedSkinPage(core.Source, _plan.Slug))
                {
                    _websiteReached = true;
                    Next();
                }
            };
            Next();
        }
        catch
        {
            Finish(completed: false);
            Close();
        }
    }

    private PlayerAuthStep? CurrentStep => _index >= 0 && _index < _steps.Count ? _steps[_index] : null;

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // This check runs before the host allow-list, so the loopback URL is never passed to the
        // external launcher. A code arriving outside the Alvefen step is dropped.
        if (e.Uri.StartsWith(_returnUrl, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            if (CurrentStep == PlayerAuthStep.Alvefen)
            {
                var code = PlayerWebsiteRules.AlvefenCodeFrom(e.Uri, _returnUrl);
                if (code != null) { _alvefenCode = code; Next(); }
            }
            return;
        }
        if (e.Uri.StartsWith("isle-overlay://", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            var (sid, token) = PlayerWebsiteRules.OverlayRedirect(e.Uri);
            // A blank token leaves the step open, while a null sid is accepted.
            if (CurrentStep == PlayerAuthStep.Overlay && !string.IsNullOrWhiteSpace(token))
            {
                _overlaySid = sid;
                _overlayToken = token;
                Next();
            }
            return;
        }
        // Relative or unparsable URIs and hosts outside the allow-list are cancelled here and
        // handed to SafeBrowserLauncher.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
            || !PlayerWebsiteRules.IsAllowedHost(target.Host, _plan.ApiBaseUrl))
        {
            e.Cancel = true;
            SafeBrowserLauncher.TryOpen(e.Uri);
            return;
        }
        // The navigation is not cancelled, so the callback still loads while the Steam ID is taken
        // from its query.
        if (target.Host == "skinportal.example" && target.AbsolutePath == "/api/player/steam/callback")
        {
            var sid = PlayerWebsiteRules.SteamIdFromOpenIdResponse(e.Uri);
            if (sid != null) _websiteSteamId = sid;
        }
    }

    private void Next()
    {
        _index++;
        // When the index is past the last step, the flow counts as completed and the window
        // closes.
        if (CurrentStep is not { } step)
        {
            Finish(completed: true);
            Close();
            return;
        }
        // For example, with three steps and _index 1, this shows step 2 of 3.
        _stepText.Text = Loc.F("Auth_Step", _index + 1, _steps.Count, Loc.T(step switch
        {
            PlayerAuthStep.Alvefen => "Auth_StepAlvefen",
            PlayerAuthStep.Website => "Auth_StepWebsite",
            _ => "Auth_StepOverlay"
        }));
        var core = _browser.CoreWebView2!;
        var url = step switch
        {
            PlayerAuthStep.Alvefen => PlayerWebsiteRules.AlvefenLoginUrl(_plan.ApiBaseUrl, _returnUrl),
            PlayerAuthStep.Website => PlayerWebsiteRules.LoginUrl(_plan.Slug!),
            _ => "https://skinportal.example/api/overlay/auth/steam"
        };
        core.Navigate(url);
    }

    private void Finish(bool completed)
    {
        if (_finished) return;
        _finished = true;
        // TrySetResult keeps this from throwing if the task is somehow already resolved.
        _result.TrySetResult(new PlayerAuthOutcome(
            completed, _alvefenCode, _websiteReached, _websiteSteamId, _overlayToken, _overlaySid));
    }
}
