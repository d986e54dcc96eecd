using System.Drawing;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Headless access / live-read probe for the linking flow: creates a hidden WebView2 with
/// the same admin profile folder, drives the page bridges to determine the backend access
/// state and (after the gate allows it) capture the live Population / GroupLimits config.
/// Probe-only — it captures rendered configuration and never replays it into the page and
/// NEVER saves anything.
/// The user-visible /admin window owns its own WebView2 + bridge instance.
/// </summary>
public sealed class AldaDexAccessProbe : IDisposable
{
    /// <summary>Same folder the user-visible admin window uses (one login session for both).</summary>
    public static string AdminProfileFolder
        => Path.Combine(OverlayEdition.LocalOverlayDir, "WebView2", "Admin");

    private readonly nint _parentWindow;
    private readonly Dictionary<string, TaskCompletionSource<string?>> _pending = new();

    private CoreWebView2Controller? _controller;
    private TaskCompletionSource<bool>? _navigation;

    public AldaDexAccessProbe(nint parentWindow)
    {
        _parentWindow = parentWindow;
    }

    /// <summary>
    /// Probe the backend access of the existing bound AldaDex server and let the bridge
    /// classify it. No save path exists — merely loading the page is a read, never a config write.
    /// </summary>
    public async Task<AdminGateDecision> CheckAsync(string aldaDexServerId, Guid alvefenServerId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(aldaDexServerId))
        {
            return AdminGateDecision.From(aldaDexServerId, AldaDexAccessState.Unknown, null);
        }

        try
        {
            var host = CreateHost(aldaDexServerId, alvefenServerId);
            var (state, access) = await host.RefreshAccessAsync(force: true, ct);
            return AdminGateDecision.From(aldaDexServerId, state, access);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return AdminGateDecision.From(aldaDexServerId, AldaDexAccessState.Unknown, null);
        }
    }

    /// <summary>
    /// Re-probe the allowed server, re-run the gate, then capture the live
    /// Server Population + Group Limits config into Alvefen mirror records.
    /// Read-only; never saves the AldaDex config.
    /// </summary>
    public async Task<(AdminGateOutcome Outcome, MirrorPopulationDto? Population, MirrorGroupLimitsDto? GroupLimits)>
        ReadServerLimitsConfigAsync(string aldaDexServerId, Guid alvefenServerId, CancellationToken ct)
    {
        try
        {
            var host = CreateHost(aldaDexServerId, alvefenServerId);
            var (state, access) = await host.RefreshAccessAsync(force: true, ct);
            var decision = AdminGateDecision.From(aldaDexServerId, state, access);
            if (!decision.IsAllowed)
            {
                return (decision.Outcome, null, null);
            }

            var (population, _) = await host.ReadPopulationPageStateAsync(ct);
            var (groupLimits, _) = await host.ReadGroupLimitsPageStateAsync(ct);
            return (
                AdminGateOutcome.Allowed,
                population is null ? null : ServerLimitsMirrorSync.ToMirror(population),
                groupLimits is null ? null : ServerLimitsMirrorSync.ToMirror(groupLimits));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (AdminGateOutcome.Unavailable, null, null);
        }
    }

    /// <summary>
    /// Re-probe access, then capture the upstream AldaDex Growth Rate (shop weather) +
    /// Carcass Pricing pages (read-only) into Alvefen extras mirror records.
    /// Never saves upstream content; a non-Allowed gate returns Outcome only and nulls.
    /// </summary>
    public async Task<(AdminGateOutcome Outcome, GrowthShopMirrorDto? Growth, CarcassMirrorDto? Carcass)>
        ReadExtrasShopConfigAsync(string aldaDexServerId, Guid alvefenServerId, CancellationToken ct)
    {
        try
        {
            var host = CreateHost(aldaDexServerId, alvefenServerId);
            var (state, access) = await host.RefreshAccessAsync(force: true, ct);
            var decision = AdminGateDecision.From(aldaDexServerId, state, access);
            if (!decision.IsAllowed)
            {
                return (decision.Outcome, null, null);
            }

            var (growth, carcass) = await host.ReadExtrasShopAsync(ct);
            return (AdminGateOutcome.Allowed, growth, carcass);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (AdminGateOutcome.Unavailable, null, null);
        }
    }

    /// <summary>
    /// Re-probe access, then capture the upstream AldaDex Garage & Credits page
    /// (read-only) into a Alvefen garage mirror record.
    /// </summary>
    public async Task<(AdminGateOutcome Outcome, MirrorGarageLimitsDto? Garage)>
        ReadGarageLimitsConfigAsync(string aldaDexServerId, Guid alvefenServerId, CancellationToken ct)
    {
        try
        {
            var host = CreateHost(aldaDexServerId, alvefenServerId);
            var (state, access) = await host.RefreshAccessAsync(force: true, ct);
            var decision = AdminGateDecision.From(aldaDexServerId, state, access);
            if (!decision.IsAllowed)
            {
                return (decision.Outcome, null);
            }

            var garage = (await host.ReadGarageLimitsAsync(ct)).Limits;
            return (AdminGateOutcome.Allowed, garage);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (AdminGateOutcome.Unavailable, null);
        }
    }

    /// <summary>
    /// Read-only fetch of a map style. No admin gate. Never writes AldaDex config.
    /// </summary>
    public async Task<MirrorMapStyleDto?> ReadPublicMapStyleAsync(string aldaDexServerId, Guid alvefenServerId, string slug, CancellationToken ct)
    {
        try
        {
            var host = CreateHost(aldaDexServerId, alvefenServerId);
            var (style, _) = await host.ReadMapStyleAsync(slug, ct);
            return style;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private AldaDexAdminSessionHost CreateHost(string aldaDexServerId, Guid alvefenServerId)
    {
        return new AldaDexAdminSessionHost(
            ensureWebViewReady: _ => EnsureAsync(),
            navigate: NavigateAsync,
            getCurrentSource: () => _controller?.CoreWebView2.Source,
            executeScript: (script, _) => _controller!.CoreWebView2.ExecuteScriptAsync(script),
            executeAsyncScript: ExecuteAsyncScriptAsync,
            urlMatchesPlayerPage: (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase),
            buildPlayerUrl: (_, _) => "", // the probe reads access only and opens no player page
            getExpectedAldaDexServerId: () => aldaDexServerId,
            getAlvefenServerId: () => alvefenServerId,
            getAdminIdentity: () => ("access-probe", null),
            audit: _ => { },
            buildServerSubPageUrl: (id, subPage) => !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(subPage)
                ? $"https://aldadex.eu/dashboard/servers/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(subPage)}"
                : null,
            buildServerOverviewUrl: id => !string.IsNullOrWhiteSpace(id)
                ? $"https://aldadex.eu/dashboard/servers/{Uri.EscapeDataString(id)}"
                : null);
    }

    private async Task<bool> EnsureAsync()
    {
        if (_controller is not null)
        {
            return true;
        }

        if (_parentWindow == nint.Zero)
        {
            return false;
        }

        var environment = await CoreWebView2Environment.CreateAsync(null, AdminProfileFolder);
        _controller = await environment.CreateCoreWebView2ControllerAsync(_parentWindow);
        _controller.IsVisible = false;
        _controller.Bounds = new Rectangle(0, 0, 1, 1);

        var core = _controller.CoreWebView2;
        core.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !AdminPanelWindow.IsAllowedHost(uri.Host))
            {
                e.Cancel = true;
            }
        };
        core.NavigationCompleted += (_, e) => _navigation?.TrySetResult(e.IsSuccess);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += OnWebMessage;
        return true;
    }

    private async Task<bool> NavigateAsync(string url, CancellationToken ct)
    {
        if (!await EnsureAsync())
        {
            return false;
        }

        _navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var reg = ct.Register(() => _navigation.TrySetResult(false));
        _controller!.CoreWebView2.Navigate(url);
        var navTask = await Task.WhenAny(_navigation.Task, Task.Delay(TimeSpan.FromSeconds(15), ct));
        return navTask == _navigation.Task && await _navigation.Task;
    }

    private async Task<string?> ExecuteAsyncScriptAsync(string script, string correlationId, CancellationToken ct)
    {
        if (!await EnsureAsync())
        {
            return null;
        }

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[correlationId] = tcs;
        try
        {
            _ = _controller!.CoreWebView2.ExecuteScriptAsync(script);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
            using var reg = timeoutCts.Token.Register(() => tcs.TrySetResult(null));
            return await tcs.Task;
        }
        finally
        {
            _pending.Remove(correlationId);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var uri) || !AdminPanelWindow.IsAldaDexHost(uri.Host))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "alvefen-admin-write-result")
            {
                return;
            }

            if (root.TryGetProperty("correlationId", out var cid)
                && cid.GetString() is { } key
                && _pending.TryGetValue(key, out var tcs))
            {
                tcs.TrySetResult(root.TryGetProperty("payload", out var payload) ? payload.GetRawText() : null);
            }
        }
        catch (JsonException)
        {
        }
    }

    public void Dispose()
    {
        foreach (var tcs in _pending.Values.ToList())
        {
            tcs.TrySetResult(null);
        }

        _pending.Clear();
        try
        {
            _controller?.Close();
        }
        catch
        {
        }

        _controller = null;
    }
}
