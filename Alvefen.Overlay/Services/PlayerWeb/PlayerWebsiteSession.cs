using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>Owns the offscreen WebView2 that talks to the player's website
/// account. The cookie lives only in this isolated profile and never reaches
/// the native overlay process. Every script drives the website's own HTTP
/// calls; the overlay only receives a coarse outcome.</summary>
public sealed class PlayerWebsiteSession
{
    private readonly Dictionary<string, TaskCompletionSource<string>> _pending = new(StringComparer.Ordinal);
    private Func<IntPtr>? _hostWindow;
    private CoreWebView2Environment? _environment;
    private CoreWebView2Controller? _controller;
    private TaskCompletionSource<bool>? _navigation;
    private Task<bool>? _hostReady;
    private string? _slug;
    private bool _slugLoaded;
    private Task<PlayerWebsiteRules.EntitlementRefreshOutcome>? _entitlementRefresh;

    public PlayerWebsiteAuthState State { get; private set; }

    /// <summary>Account skin entitlement from the web app — null while unknown.</summary>
    public bool? CanSetSkin { get; private set; }

    public string? ServerId { get; private set; }

    public event Action? StateChanged;

    /// <summary>When the website last confirmed the account skin entitlement.
    /// Entitlement can change while the overlay is open; a grant made after the
    /// last look is otherwise stuck on "no access".</summary>
    public DateTime? EntitlementCheckedAt { get; private set; }

    /// <summary>Any entitlement refresh still running.</summary>
    public bool EntitlementChecking
    {
        get
        {
            Task<PlayerWebsiteRules.EntitlementRefreshOutcome>? refresh = _entitlementRefresh;
            return refresh is not null && !refresh.IsCompleted;
        }
    }

    /// <summary>The last entitlement refresh could not reach the website. The UI
    /// may then say "unavailable" instead of silently looking unauthorized.</summary>
    public bool EntitlementTransient { get; private set; }

    public void AttachHost(Func<IntPtr> hostWindow) => _hostWindow = hostWindow;

    private void SetState(PlayerWebsiteAuthState state, bool? canSetSkin = null, string? serverId = null)
    {
        bool changed = state != State || canSetSkin != CanSetSkin;
        State = state;
        CanSetSkin = canSetSkin;
        ServerId = serverId;
        if (!changed) return;
        OverlayRuntimeLog.PlayerWebAuth(state.ToString());
        StateChanged?.Invoke();
    }

    public async Task<string?> SlugAsync()
    {
        if (_slugLoaded) return _slug;
        if (App.AlvefenApi is null) return null;
        var info = await App.AlvefenApi.GetPlayerWebsiteAsync(CancellationToken.None);
        if (info.Error is not null) return null;
        _slug = PlayerWebsiteRules.IsValidSlug(info.Value?.WebsiteSlug) ? info.Value!.WebsiteSlug : null;
        _slugLoaded = true;
        return _slug;
    }

    /// <summary>Drop the cached slug so a changed deployment URL is picked up.</summary>
    public void ForgetSlug()
    {
        _slug = null;
        _slugLoaded = false;
    }

    /// <summary>One silent check at overlay start. Builds no host window while
    /// signed out — a dead Create Skin card must not cost a WebView2.</summary>
    public async Task InitializeAsync()
    {
        bool profileExists = Directory.Exists(PlayerWebsiteRules.ProfileFolder)
            || Directory.Exists(PlayerWebsiteRules.LegacyProfileFolder);
        if (!profileExists && !App.Settings.PlayerWebsiteEverConnected)
        {
            string? slug = await SlugAsync();
            if (slug is null)
            {
                SetState(PlayerWebsiteAuthState.Error);
                return;
            }
            SetState(PlayerWebsiteAuthState.Missing);
            return;
        }
        await CheckAsync();
    }

    public async Task<PlayerWebsiteAuthState> CheckAsync()
    {
        string? slug = await SlugAsync();
        if (slug is null)
        {
            SetState(PlayerWebsiteAuthState.Error);
            return State;
        }
        // Re-checking an established session is silent: keep the controls until
        // the answer proves them wrong. Only the first look shows "Checking".
        (PlayerWebsiteAuthState setState, bool? setEntitlement, string? setServerId) =
            (State, CanSetSkin, ServerId);
        if (State != PlayerWebsiteAuthState.Connected) SetState(PlayerWebsiteAuthState.Checking, setEntitlement, setServerId);
        string? raw = await RunAsync(id => PlayerWebsiteRules.BuildCheckScript(slug, id), TimeSpan.FromSeconds(12));
        PlayerWebsiteCheck check = PlayerWebsiteRules.ParseCheck(raw);
        PlayerWebsiteAuthState state =
            PlayerWebsiteRules.StateAfterCheck(check, App.Settings.PlayerWebsiteEverConnected);
        // Only a check that actually reached the website is fresh evidence;
        // an unreachable answer must stay a retry.
        if (!check.NetworkError)
        {
            EntitlementCheckedAt = DateTime.UtcNow;
            EntitlementTransient = false;
        }
        if (state == PlayerWebsiteAuthState.Connected && !App.Settings.PlayerWebsiteEverConnected)
        {
            App.Settings.PlayerWebsiteEverConnected = true;
            App.SaveSettings();
        }
        SetState(state, check.LoggedIn ? check.CanSetSkin : null, check.ServerId);
        return state;
    }

    public async Task DisconnectAsync()
    {
        if (await EnsureHostAsync() && _controller?.CoreWebView2 is { } web)
            web.CookieManager.DeleteAllCookies();
        App.Settings.PlayerWebsiteEverConnected = false;
        App.SaveSettings();
        SetState(PlayerWebsiteAuthState.Missing);
    }

    /// <summary>Applies a live skin through the website's own request path and
    /// waits for the command to finish.</summary>
    public async Task<PlayerSkinApplyResult> ApplySkinAsync(string slug, string expectedServerId, JsonElement payload)
    {
        bool everConnected = App.Settings.PlayerWebsiteEverConnected;
        string? immediate = await RunAsync(
            id => PlayerWebsiteRules.BuildApplyScript(slug, expectedServerId, payload, id),
            TimeSpan.FromSeconds(20));
        PlayerSkinApplyResult result = PlayerWebsiteRules.ParseApply(immediate, everConnected);
        switch (result.Outcome)
        {
            case PlayerSkinApplyOutcome.AuthExpired:
                SetState(PlayerWebsiteAuthState.Expired);
                return result;
            case PlayerSkinApplyOutcome.AuthMissing:
                SetState(PlayerWebsiteAuthState.Missing);
                return result;
            case PlayerSkinApplyOutcome.AccessDenied:
                // The website rejected the write: entitlement was revoked or
                // changed. Remember it, so no later refresh shows the controls
                // as usable when the answer is already known.
                EntitlementCheckedAt = DateTime.UtcNow;
                SetState(PlayerWebsiteAuthState.Connected, canSetSkin: false, serverId: ServerId);
                return result;
            case PlayerSkinApplyOutcome.Queued when result.JobId is { } jobId:
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1200);
                    PlayerSkinApplyResult? polled = PlayerWebsiteRules.ParseCommandStatus(
                        await RunAsync(id => PlayerWebsiteRules.BuildCommandStatusScript(jobId, id),
                        TimeSpan.FromSeconds(8)), jobId);
                    if (polled is not null) return polled;
                }
                return result;
            }
            default:
                return result;
        }
    }

    /// <summary>Extras-Seite einmal lesen. null = nicht lesbar oder nicht angemeldet.</summary>
    public async Task<string?> ReadMapPageAsync()
    {
        if (State != PlayerWebsiteAuthState.Connected) return null;
        string? slug = await SlugAsync();
        if (slug is null) return null;
        string? raw = await RunAsync(id => PlayerWebsiteRules.BuildMapPageReadScript(slug, id),
            TimeSpan.FromSeconds(20));
        return PlayerWebsiteRules.ParseMapPageRead(raw);
    }

    /// <summary>Extras über die Website kaufen. Eine Anmelde-Antwort setzt den
    /// Sitzungsstatus zurück; die Fehlercodes siehe ExtrasWebRules.</summary>
    public async Task<(string Status, string? ETag)> BuyExtrasAsync(
        string slug, string page, string action, string? offerId)
    {
        string? raw = await RunAsync(
            id => ExtrasWebRules.BuildBuyScript(slug, page, action, offerId, id),
            TimeSpan.FromSeconds(30));
        var result = ExtrasWebRules.ParseBuy(raw);
        if (result.Outcome == "auth")
            SetState(App.Settings.PlayerWebsiteEverConnected
                ? PlayerWebsiteAuthState.Expired : PlayerWebsiteAuthState.Missing);
        return result;
    }

    public async Task<WebsitePresetsRead> ReadSkinPresetsAsync()
    {
        if (State != PlayerWebsiteAuthState.Connected)
            return new WebsitePresetsRead(WebsitePresetsAvailability.NotSignedIn, Array.Empty<WebsiteSkinPreset>());
        string? slug = await SlugAsync();
        if (slug is null)
            return new WebsitePresetsRead(WebsitePresetsAvailability.NotSignedIn, Array.Empty<WebsiteSkinPreset>());
        string? raw = await RunAsync(id => PlayerWebsiteRules.BuildSkinDraftsReadScript(slug, id),
            TimeSpan.FromSeconds(12));
        return WebsiteSkinPresets.ParseRead(raw);
    }

    /// <summary>Replaces the website's saved defaults through its own write,
    /// then reads them back to confirm. A read-modify-write, because the save is a
    /// full replace. Returns null when the website could not be read, could not be
    /// written, or the write did not read back as expected — the caller keeps its
    /// local copy.</summary>
    public async Task<WebsitePresetsRead?> UpdateSkinPresetsAsync(
        Func<IReadOnlyList<WebsiteSkinPreset>, IReadOnlyList<System.Text.Json.Nodes.JsonObject>> change,
        Func<WebsitePresetsRead, bool> verify)
    {
        string? slug = await SlugAsync();
        if (slug is null) return null;

        WebsitePresetsRead current = await ReadSkinPresetsAsync();
        if (current.Availability != WebsitePresetsAvailability.Cloud) return null;

        string draftsJson = WebsiteSkinPresets.ToDraftsJson(change(current.Presets));
        string? raw = await RunAsync(id => PlayerWebsiteRules.BuildSkinDraftsWriteScript(slug, draftsJson, id),
            TimeSpan.FromSeconds(12));
        if (raw is null || !raw.Contains("\"status\":200", StringComparison.Ordinal)) return null;

        WebsitePresetsRead after = await ReadSkinPresetsAsync();
        return verify(after) ? after : null;
    }

    public async Task<CoreWebView2Environment> EnvironmentAsync()
    {
        if (_environment is not null) return _environment;
        // Move an existing legacy store instead of starting signed out.
        try
        {
            if (Directory.Exists(PlayerWebsiteRules.LegacyProfileFolder)
                && !Directory.Exists(PlayerWebsiteRules.ProfileFolder))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PlayerWebsiteRules.ProfileFolder)!);
                Directory.Move(PlayerWebsiteRules.LegacyProfileFolder, PlayerWebsiteRules.ProfileFolder);
            }
        }
        catch
        {
            // Locked or already moved: keep both stores instead of aborting startup.
        }

        return _environment ??= await CoreWebView2Environment.CreateAsync(
            userDataFolder: PlayerWebsiteRules.ProfileFolder);
    }

    private Task<bool> EnsureHostAsync()
    {
        if (_hostReady is { IsCompleted: true } done && (!done.IsCompletedSuccessfully || !done.Result))
            _hostReady = null;
        return _hostReady ??= CreateHostAsync();
    }

    private async Task<bool> CreateHostAsync()
    {
        try
        {
            IntPtr parent = _hostWindow?.Invoke() ?? IntPtr.Zero;
            if (parent == IntPtr.Zero)
                return false;
            CoreWebView2Environment environment = await EnvironmentAsync();
            _controller = await environment.CreateCoreWebView2ControllerAsync(parent);
            _controller.IsVisible = false;
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, 1, 1);
            CoreWebView2 web = _controller.CoreWebView2;
            web.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) || !PlayerWebsiteRules.IsAllowedHost(uri.Host))
                    e.Cancel = true;
            };
            web.NavigationCompleted += (_, e) => _navigation?.TrySetResult(e.IsSuccess);
            web.NewWindowRequested += (_, e) => e.Handled = true;
            web.WebMessageReceived += OnWebMessage;
            bool ready = await NavigateAsync(PlayerWebsiteRules.HostPageUrl);
            if (!ready)
            {
                _controller.Close();
                _controller = null;
            }
            return ready;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> NavigateAsync(string url)
    {
        _navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _controller!.CoreWebView2.Navigate(url);
        bool done = await Task.WhenAny(_navigation.Task, Task.Delay(TimeSpan.FromSeconds(15))) == _navigation.Task;
        return done && await _navigation.Task;
    }

    private async Task<string?> RunAsync(Func<string, string> buildScript, TimeSpan timeout)
    {
        if (!await EnsureHostAsync()) return null;
        var core = _controller!.CoreWebView2;
        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? current)
            || current.Host != new Uri(PlayerWebsiteRules.Origin).Host)
        {
            // Recover from a stray navigation.
            if (!await NavigateAsync(PlayerWebsiteRules.HostPageUrl)) return null;
        }
        string correlationId = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[correlationId] = tcs;
        try
        {
            core.ExecuteScriptAsync(buildScript(correlationId));
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task ? await tcs.Task : null;
        }
        finally
        {
            _pending.Remove(correlationId);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? uri) || uri.Host != new Uri(PlayerWebsiteRules.Origin).Host)
            return;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("type", out var type) || type.GetString() != "alvefen-player-web")
                return;
            if (!root.TryGetProperty("correlationId", out var idElement) || idElement.GetString() is not { } id
                || !_pending.TryGetValue(id, out var tcs))
                return;
            tcs.TrySetResult(root.TryGetProperty("payload", out var payload) ? payload.GetRawText() : null!);
        }
        catch (JsonException)
        {
        }
    }

    public void InvalidateEntitlement() => EntitlementCheckedAt = null;

    /// <summary>Re-reads the server-side entitlement from the player's website
    /// account (CanSetSkin). Coalesces overlapping attempts, runs only when the
    /// refresh rules allow it unless forced, and a transient failure keeps the
    /// previous state instead of asserting "no access".</summary>
    public Task<PlayerWebsiteRules.EntitlementRefreshOutcome> RefreshEntitlementAsync(bool force)
    {
        Task<PlayerWebsiteRules.EntitlementRefreshOutcome>? running = _entitlementRefresh;
        if (running is not null && !running.IsCompleted) return running;
        if (!PlayerWebsiteRules.ShouldRefreshEntitlement(State, EntitlementCheckedAt, DateTime.UtcNow, force))
            return Task.FromResult(PlayerWebsiteRules.EntitlementRefreshOutcome.Skipped);
        _entitlementRefresh = RunEntitlementRefreshAsync();
        return _entitlementRefresh;
    }

    private async Task<PlayerWebsiteRules.EntitlementRefreshOutcome> RunEntitlementRefreshAsync()
    {
        // Yield first so the caller holds the task before any work starts.
        await Task.Yield();
        StateChanged?.Invoke();
        try
        {
            try
            {
                PlayerWebsiteCheck check;
                string? slug = await SlugAsync();
                if (slug is null)
                {
                    check = new PlayerWebsiteCheck(false, null, null, true);
                }
                else
                {
                    string? raw = await RunAsync(id => PlayerWebsiteRules.BuildCheckScript(slug, id),
                        TimeSpan.FromSeconds(12));
                    check = PlayerWebsiteRules.ParseCheck(raw);
                }

                (PlayerWebsiteAuthState nextState, bool? nextCanSetSkin, string? nextServerId,
                    PlayerWebsiteRules.EntitlementRefreshOutcome outcome) =
                    PlayerWebsiteRules.ApplyEntitlementRefresh(
                        State, CanSetSkin, ServerId, check, App.Settings.PlayerWebsiteEverConnected);

                EntitlementTransient = outcome == PlayerWebsiteRules.EntitlementRefreshOutcome.Transient;
                if (!EntitlementTransient)
                {
                    EntitlementCheckedAt = DateTime.UtcNow;
                    OverlayRuntimeLog.PlayerWebAuth(
                        $"skin-entitlement refreshed canSetSkin={nextCanSetSkin?.ToString() ?? "unknown"} state={nextState}");
                    SetState(nextState, nextCanSetSkin, nextServerId);
                }
                else
                {
                    OverlayRuntimeLog.PlayerWebAuth(
                        $"skin-entitlement refresh transient (kept previous state)");
                }
                return outcome;
            }
            catch
            {
                EntitlementTransient = true;
                return PlayerWebsiteRules.EntitlementRefreshOutcome.Transient;
            }
        }
        finally
        {
            _entitlementRefresh = null;
            StateChanged?.Invoke();
        }
    }
}
