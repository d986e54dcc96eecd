using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Default implementation. Owns the rules of the admin session: access knowledge and its freshness,
/// the capability model, single-flight discovery and the catalogues.
/// </summary>
public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    // -- access knowledge --------------------------------------------------------------------
    private AldaDexServerAccess? _access;
    private AldaDexAccessState _accessState = AldaDexAccessState.Unknown;
    private DateTimeOffset? _accessReadAt;

    /// <summary>Which server the current access knowledge belongs to, so a snapshot left over from the
    /// previous server does not survive a switch.</summary>
    private string? _accessServerId;

    private readonly EnsureWebViewReadyDelegate _ensureWebViewReady;
    private readonly NavigateDelegate _navigate;
    private readonly GetCurrentSourceDelegate _getCurrentSource;
    private readonly ExecuteScriptDelegate _executeScript;
    private readonly ExecuteAsyncScriptDelegate _executeAsyncScript;
    private readonly Func<string?, string?, bool> _urlMatchesPlayerPage;
    private readonly Func<string, string, string> _buildPlayerUrl;
    private readonly Func<string, string, string> _buildTicketUrl;
    private readonly Func<string, string, string> _buildServerSubPageUrl;
    private readonly Func<string, string> _buildServerOverviewUrl;
    private readonly Func<string?> _getExpectedAldaDexServerId;
    private readonly Func<Guid> _getAlvefenServerId;
    private readonly Func<(string? Name, string? DiscordId)> _getAdminIdentity;
    private readonly Action<AdminAuditRecord> _audit;

    private string? _capabilityCacheServerId;

    public AldaDexServerAccess? CurrentAccess => AccessKnown() ? _access : null;
    public AldaDexAccessState AccessState => _accessState;
    public event EventHandler? AccessChanged;

    /// <summary>Seed the access knowledge from the connection probe. The settings item refuses without
    /// own access, so without this seed the very access it exists to manage could not be obtained.</summary>
    public void SetInitialAccess(AldaDexServerAccess access)
    {
        // Only for the server this instance is bound to: each panel keeps its own server and may be
        // switched independently, so an access snapshot of another server must not be mixed in.
        if (!string.Equals(access.ServerId, _getExpectedAldaDexServerId(), StringComparison.Ordinal))
            return;
        SetAccess(AldaDexAccessState.Granted, access);
    }

    /// <summary>True if the held access is granted, the access map allows the capability and AldaDex
    /// has not recently rejected it.</summary>
    public bool AccessAllows(AdminCapability capability) =>
        AccessKnown() && AdminAccessMap.Allows(_access, capability) && !IsDeniedByServer(capability);

    /// <summary>True if the held access is granted and the access map allows the admin area.</summary>
    public bool AccessAllows(AdminArea area) =>
        AccessKnown() && AdminAccessMap.Allows(_access, area);

    /// <summary>False while the access knowledge is not Granted. A server change is taken into account
    /// beforehand.</summary>
    private bool AccessKnown()
    {
        ResetAccessIfServerChanged();
        return _accessState == AldaDexAccessState.Granted && _access is not null;
    }

    /// <summary>Reads the access from the server overview page, at most once during the freshness
    /// window. Only a missing session counts as <see cref="AldaDexAccessState.SessionMissing"/>; any
    /// other failure leaves the held state as it was.</summary>
    public async Task<(AldaDexAccessState State, AldaDexServerAccess? Access)> RefreshAccessAsync(
        bool force, CancellationToken ct = default)
    {
        ResetAccessIfServerChanged();
        if (!force && AccessFresh())
            return (_accessState, _access);
        // Only a deliberate retry forgets the self-correcting memory.
        if (force)
            _deniedByServer.Clear();

        var expected = _getExpectedAldaDexServerId();
        var (read, reason) = await ReadServerPageAsync("overview", "",
            AccessReadResult.From(expected), ct);

        if (read is not null)
            SetAccess(read.State, read.Access);
        else if (reason == "session_missing")
            SetAccess(AldaDexAccessState.SessionMissing, null);
        // Everything else: leave the held state as it was.
        return (_accessState, AccessUsable() ? _access : null);
    }

    /// <summary>Whether <see cref="_access"/> was read recently enough to be trusted without another read.</summary>
    private bool AccessFresh() =>
        _accessReadAt.HasValue && DateTimeOffset.UtcNow - _accessReadAt.Value <= AccessTtl;

    /// <summary>Held access that is granted AND still fresh — the actual trust condition for executing
    /// anything.</summary>
    private bool AccessUsable()
    {
        ResetAccessIfServerChanged();
        return _accessState == AldaDexAccessState.Granted && _access is not null && AccessFresh();
    }

    /// <summary>Drops the access knowledge as soon as the expected server changes, so the granted
    /// snapshot of the previous server is not kept. Compared against the server the knowledge belongs
    /// to, so the very first read seeds rather than wipes.</summary>
    private void ResetAccessIfServerChanged()
    {
        var current = _getExpectedAldaDexServerId();
        if (_accessServerId is null || string.Equals(_accessServerId, current, StringComparison.Ordinal))
            return;

        LogSession($"Access: server changed ({_accessServerId} -> {Describe(current)}) — access dropped");
        _access = null;
        _accessState = AldaDexAccessState.Unknown;
        _accessReadAt = null;
        _accessServerId = null;
        // A rejection on the previous server says nothing about the new one.
        _deniedByServer.Clear();
        AccessChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetAccess(AldaDexAccessState state, AldaDexServerAccess? access)
    {
        var changed = state != _accessState || !Equivalent(access, _access);
        _accessState = state;
        _access = state == AldaDexAccessState.Granted ? access : null;
        _accessReadAt = DateTimeOffset.UtcNow;
        _accessServerId = _getExpectedAldaDexServerId();
        // Server-anchored rejections are bound to granted access: once access is lost they are
        // forgotten.
        if (state != AldaDexAccessState.Granted)
            _deniedByServer.Clear();

        if (!changed) return;
        LogSession($"Access: {state} owner={access?.IsOwner} perms={access?.Permissions.Count} features={access?.Features.Count}");
        AccessChanged?.Invoke(this, EventArgs.Empty);
    }

    private static bool Equivalent(AldaDexServerAccess? a, AldaDexServerAccess? b) =>
        a is not null && b is not null &&
        a.ServerId == b.ServerId && a.IsOwner == b.IsOwner && a.PlatformOwner == b.PlatformOwner &&
        a.CanManageAdmins == b.CanManageAdmins &&
        a.Features.SetEquals(b.Features) && a.Permissions.SetEquals(b.Permissions) ||
        a is null && b is null;

    private void UpdateAccessFromPayload(AldaDexRscPayload payload)
    {
        var (state, access) = AldaDexAccessParser.Parse(payload, _getExpectedAldaDexServerId());
        if (state == AldaDexAccessState.Unknown) return;   // not in this payload: keep the held state
        SetAccess(state, access);
    }

    /// <summary>The session ended within feature code (a read hit the login screen).</summary>
    private void MarkSessionLost()
    {
        if (_accessState == AldaDexAccessState.SessionMissing) return;
        SetAccess(AldaDexAccessState.SessionMissing, null);
    }

    /// <summary>True while the capability had an <b>AldaDex</b> rejection within the access TTL,
    /// independent of the held access state.</summary>
    private bool IsDeniedByServer(AdminCapability capability) =>
        _deniedByServer.TryGetValue(capability, out var at) && DateTimeOffset.UtcNow - at <= AccessTtl;

    /// <summary>Shared precondition of the implicit player page actions. Returns the error code the
    /// caller passes on (`permission_denied`, or `session_missing` if the session is gone), else
    /// <c>null</c>. Re-reads access while it is not usable.</summary>
    private async Task<string?> AuthorizeAsync(AdminCapability capability, CancellationToken ct)
    {
        // Coverage guard: a capability missing from the access map is never allowed.
        if (!AdminAccessMap.IsMapped(capability))
            return "permission_denied";

        // Self-correcting: if AldaDex recently rejected this action as unauthorized, refuse it even
        // though the map would still let the player through.
        if (IsDeniedByServer(capability))
            return "permission_denied";

        if (!AccessUsable()) await RefreshAccessAsync(force: false, ct);
        if (_accessState == AldaDexAccessState.SessionMissing) return "session_missing";
        if (!AccessUsable()) return "permission_denied";
        return AdminAccessMap.Allows(_access, capability) ? null : "permission_denied";
    }

    /// <summary>Mutating actions: the action name must map back to its capability, must not be a
    /// never-whitelisted name, and the usable access must allow the capability.</summary>
    private bool AuthorizedToSend(string actionName)
    {
        var matches = AdminCapabilityNames.ActionNames
            .Where(kv => kv.Value == actionName)
            .Select(kv => kv.Key)
            .ToArray();
        var capability = matches.FirstOrDefault();
        if (!AdminCapabilityNames.ActionNames.TryGetValue(capability, out var mapped) || mapped != actionName)
            return false;
        // Never-whitelisted names never pass, regardless of access.
        if (AdminCapabilityNames.NeverWhitelistedActionNames.Contains(actionName))
            return false;
        return AccessUsable() && AccessAllows(capability);
    }

    /// <summary>Self-correction of the access map: if AldaDex reports no authorization for an action
    /// (`permission_denied` or its rejection text), the capability is hidden for the access TTL, the
    /// access read is brought forward and the result becomes `permission_denied`. Any other result is
    /// returned unchanged.</summary>
    private AdminActionResult NormalizePermissionRejection(AdminCapability capability, AdminActionResult result)
    {
        if (result.Success || result.ErrorCode is null)
            return result;
        if (result.ErrorCode != "permission_denied" && !PermissionRejectionText.IsMatch(result.ErrorCode))
            return result;

        LogSession($"Access: {capability} rejected by AldaDex as unauthorized — hidden for {AccessTtl.TotalMinutes} min, access re-read");
        _deniedByServer[capability] = DateTimeOffset.UtcNow;
        _accessReadAt = null;
        AccessChanged?.Invoke(this, EventArgs.Empty);
        return AdminActionResult.Failed("permission_denied");
    }

    /// <summary>Whether the own session may manage the given ticket: uses the cached ticket detail, else
    /// reads it, and requires the detail to describe that very ticket.</summary>
    private async Task<bool> TicketCanManageAsync(TicketTarget target, CancellationToken ct)
    {
        var detail = GetCachedPageState<TicketDetailState>("tickets/" + target.PageNumber).Item1;
        if (detail is null)
            detail = (await ReadTicketDetailPageStateAsync(target.PageNumber, ct)).Item1;
        return detail is not null && detail.CanManage && detail.TicketId == target.TicketId;
    }

    // ---- admin catalogues -------------------------------------------------------------------
    //
    // They come from the player page and are the only source for the valid mutation and species
    // values. No freeform entry is accepted and no hardcoded fallback exists.

    /// <summary>The catalogues, tied to the current server and build ID.</summary>
    public AdminCatalogs? Catalogs =>
        _catalogs.ValidFor(_getExpectedAldaDexServerId(), _currentBuildId);

    public AdminCatalogStatus CatalogStatus =>
        Catalogs is null || _catalogs.Status != AdminCatalogStatus.Ready
            ? _catalogs.Status == AdminCatalogStatus.Ready ? AdminCatalogStatus.Unknown : _catalogs.Status
            : AdminCatalogStatus.Ready;

    public string? CatalogFailureReason => _catalogs.FailureReason;

    public async Task<AdminCatalogs?> EnsureCatalogsAsync(string steamId, bool force = false,
        CancellationToken ct = default)
    {
        if (force)
            InvalidateCatalogs("explicit refresh");

        var current = Catalogs;
        if (current is not null && _catalogs.Status == AdminCatalogStatus.Ready)
            return current;

        // Without a steam ID there is nothing to read — a 'loading' state that runs no request would
        // hang.
        if (string.IsNullOrWhiteSpace(steamId))
        {
            _catalogs.Fail("no player available to read the catalogs from");
            return null;
        }

        _catalogs.MarkLoading();

        var (page, reason) = await ReadPlayerAdminPageStateAsync(steamId, ct);
        if (page is null)
        {
            _catalogs.Fail(reason switch
            {
                "session_missing" => "session missing (AldaDex login)",
                "network_error" => "route players/[steamId]: HTTP error",
                "unexpected_response" => "route players/[steamId]: component not found or parse failed",
                "server_context_mismatch" => "no AldaDex server context",
                "target_invalid" => "invalid player route",
                // Any other reason stays visible in clear text.
                null => "unknown",
                var other => "route players/[steamId]: " + other,
            });
            return null;
        }
        return Catalogs;
    }

    /// <summary>Drops the catalogues; the next <see cref="EnsureCatalogsAsync"/> reads them again.</summary>
    public void InvalidateCatalogs(string reason)
    {
        LogSession("Catalogs invalidated: " + reason);
        _catalogs.Invalidate(reason);
    }

    private string? _currentBuildId;

    /// <summary>Stores the catalogues for the current server and build ID; without a server context
    /// nothing is accepted.</summary>
    private void AcceptCatalogs(PlayerAdminPageState page)
    {
        var serverId = _getExpectedAldaDexServerId();
        if (string.IsNullOrWhiteSpace(serverId)) return;    // same gate as Ensure: no context, no trust
        _catalogs.Accept(serverId, _currentBuildId, page);
    }

    private IReadOnlyList<string> ValidMutationCatalog => Catalogs?.Mutations ?? Array.Empty<string>();
    private IReadOnlyList<string> ValidSpeciesCatalog => Catalogs?.Species ?? Array.Empty<string>();

    // -- capability model ---------------------------------------------------------

    /// <summary>Server-anchored rejections: the capability AldaDex rejected as unauthorized, with
    /// timestamp.</summary>
    private readonly Dictionary<AdminCapability, DateTimeOffset> _deniedByServer = new();

    private readonly AdminCatalogCache _catalogs = new();

    public IReadOnlyDictionary<AdminCapability, AdminCapabilityState> Capabilities => _capabilities;

    /// <summary>Shown reasons for the capabilities, separate from the states.</summary>
    public IReadOnlyDictionary<AdminCapability, string> CapabilityReasons => _capabilityReasons;

    /// <summary>Persisted result of the last player-page check. false = page loaded and AldaDex said no. null = probe failed, no statement.</summary>
    public bool? LastPlayerPageLoaded { get; private set; }

    /// <summary>Last <c>Scanned X of Y scripts</c> snapshot of the probe.</summary>
    public int LastScriptsDiscovered { get; private set; }
    public int LastScriptsScanned { get; private set; }

    /// <summary>Last proof-surface counts of the player page read.</summary>
    public int LastTotalDocumentScripts { get; private set; }
    public int LastTotalPerformanceResources { get; private set; }
    public int LastTotalCombinedUrls { get; private set; }

    // -- weather page ----------------------------------------------------------
    //
    // <see cref="LastWeatherReadFailed"/> tells the caller its snapshot was a failed read.

    /// <summary>Cached weather-page state.</summary>
    public WeatherPageState? CachedWeatherPageState { get; private set; }
    public DateTimeOffset? WeatherPageStateFetchedAt { get; private set; }
    public bool LastWeatherReadFailed { get; private set; }

    // -- group-limits page ------------------------------------------------
    //
    // <see cref="LastGroupLimitsReadFailed"/> = the form or its baseline was not found.

    public GroupLimitsPageState? CachedGroupLimitsPageState { get; private set; }
    public DateTimeOffset? GroupLimitsPageStateFetchedAt { get; private set; }
    public bool LastGroupLimitsReadFailed { get; private set; }

    // -- implementation ---------------------------------------------------------

    private static string CapabilityCacheKey(string scope, AdminCapability capability) => $"{scope}:{capability}";

    /// <summary>Hard reset of everything built on capability discovery, including the page states and
    /// the server-scoped catalogues. Before the first discovery everything is a no-op (no log
    /// spam).</summary>
    private void InvalidateAllCaches(string reason)
    {
        if (_capabilityCache.Count == 0 && CachedWeatherPageState is null &&
            CachedGroupLimitsPageState is null && _pageStates.Count == 0 && _catalogs.Current is null)
            return;

        LogSession("InvalidateAllCaches: " + reason);

        _capabilityCache.Clear();
        _lastHashFingerprintByCapability.Clear();
        _pageStates.Clear();
        _currentBuildId = null;
        _catalogs.Invalidate(reason);

        CachedWeatherPageState = null;
        WeatherPageStateFetchedAt = null;
        CachedGroupLimitsPageState = null;
        GroupLimitsPageStateFetchedAt = null;
    }

    /// <summary>Writes the discovery result into the cache. A changed frontend hash fingerprint clears
    /// the entire cache (redeploy). Only for relevant capabilities; others get no entry.</summary>
    private void RecordDiscoveryInCache(string scope,
        IEnumerable<KeyValuePair<AdminCapability, string>> relevantCapabilities,
        IReadOnlyDictionary<AdminCapability, string?> resolved,
        IReadOnlyDictionary<AdminCapability, AdminCapabilityState> states,
        IReadOnlyDictionary<AdminCapability, string> reasons)
    {
        foreach (var (capability, _) in relevantCapabilities)
        {
            // If the fingerprint of the last recorded hash is different, the entire cache is
            // cleared. Otherwise a state that is still fresh could outlive a frontend redeploy.
            if (resolved.TryGetValue(capability, out var hash))
            {
                var fingerprint = hash![..Math.Min(12, hash.Length)];
                if (_lastHashFingerprintByCapability.TryGetValue(capability, out var oldFingerprint) &&
                    oldFingerprint != fingerprint)
                {
                    LogSession($"RecordDiscoveryInCache: {capability} hash fingerprint changed ({oldFingerprint} -> {fingerprint}) — treating as a frontend redeploy, clearing entire cache");
                    InvalidateAllCaches("hash fingerprint changed for " + capability);
                }
                _lastHashFingerprintByCapability[capability] = fingerprint;
            }

            if (states.TryGetValue(capability, out var state))
                _capabilityCache[CapabilityCacheKey(scope, capability)] = new CapabilityCacheEntry
                {
                    State = state,
                    Reason = reasons.GetValueOrDefault(capability, ""),
                    FetchedAt = DateTimeOffset.UtcNow
                };
        }
    }

    /// <summary>Keyed single-flight core: a second caller of an already running query gets the running
    /// task instead of starting another request. The task is stored under <c>_inFlightByKey[key]</c>
    /// before the work starts. Key design: <c>server:{subPage}</c> / <c>ticket</c> / <c>player</c>.</summary>
    private Task<T> SingleFlight<T>(string key, Func<Task<T>> action)
    {
        if (_inFlightByKey.TryGetValue(key, out var running) && running is Task<T> existing)
            return existing;

        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _inFlightByKey[key] = tcs.Task;
        Run();
        return tcs.Task;

        async void Run()
        {
            try
            {
                tcs.TrySetResult(await action());
            }
            catch (OperationCanceledException ex)
            {
                tcs.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            finally
            {
                if (_inFlightByKey.TryGetValue(key, out var current) && ReferenceEquals(current, tcs.Task))
                    _inFlightByKey.Remove(key);
            }
        }
    }

    private Task SingleFlight(string key, Func<Task> action) =>
        SingleFlight<object?>(key, async () =>
        {
            await action();
            return null;
        });

    private readonly WebViewAccessGate _gate = new();

    private readonly Dictionary<AdminCapability, string> _capabilityReasons = new();

    private readonly Dictionary<AdminCapability, string> _lastHashFingerprintByCapability = new();

    private readonly Dictionary<AdminCapability, AdminCapabilityState> _capabilities =
        AdminCapabilityNames.ActionNames.Keys.ToDictionary(c => c, _ => AdminCapabilityState.Unavailable);

    private readonly Dictionary<string, object> _inFlightByKey = new();

    private readonly Dictionary<string, CapabilityCacheEntry> _capabilityCache = new();

    private readonly Dictionary<string, (object Value, DateTimeOffset Observed)> _pageStates = new();

    private readonly LinkedList<AdminPerfSample> _perf = new();

    public AldaDexAdminSessionHost(
        EnsureWebViewReadyDelegate ensureWebViewReady,
        NavigateDelegate navigate,
        GetCurrentSourceDelegate getCurrentSource,
        ExecuteScriptDelegate executeScript,
        ExecuteAsyncScriptDelegate executeAsyncScript,
        Func<string?, string?, bool> urlMatchesPlayerPage,
        Func<string, string, string> buildPlayerUrl,
        Func<string?> getExpectedAldaDexServerId,
        Func<Guid> getAlvefenServerId,
        Func<(string? Name, string? DiscordId)> getAdminIdentity,
        Action<AdminAuditRecord>? audit = null,
        Func<string, string, string>? buildTicketUrl = null,
        Func<string, string, string>? buildServerSubPageUrl = null,
        Func<string, string>? buildServerOverviewUrl = null,
        // Seed from the connection probe, so the settings item does not have to wait for its own
        // access read.
        AldaDexServerAccess? initialAccess = null)
    {
        _ensureWebViewReady = ensureWebViewReady;
        _navigate = navigate;
        _getCurrentSource = getCurrentSource;
        _executeScript = executeScript;
        _executeAsyncScript = executeAsyncScript;
        _urlMatchesPlayerPage = urlMatchesPlayerPage;
        _buildPlayerUrl = buildPlayerUrl;
        _buildTicketUrl = buildTicketUrl ?? ((_, _) => null);
        _buildServerSubPageUrl = buildServerSubPageUrl ?? ((_, _) => null);
        // Optional like the other server delegates — without it the overview URL is unknown (null).
        _buildServerOverviewUrl = buildServerOverviewUrl ?? (_ => null);
        _getExpectedAldaDexServerId = getExpectedAldaDexServerId;
        _getAlvefenServerId = getAlvefenServerId;
        _getAdminIdentity = getAdminIdentity;
        _audit = audit ?? AldaDexAdminAuditLog.Write;
        // A host that seeds access from the connection probe gets the access map filled immediately.
        if (initialAccess is not null)
            SetInitialAccess(initialAccess);
    }

    /// <summary>Queries the authentication status and whether the expected server context is reachable.
    /// The protected dashboard page is the probe: landing outside <c>/dashboard</c> counts as not
    /// authenticated.</summary>
    public async Task<AdminSessionStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var _ = await _gate.EnterNavigationAsync(ct);
        try
        {
            var expectedServerId = _getExpectedAldaDexServerId();
            LogSession($"GetStatusAsync start expectedServerId={Describe(expectedServerId)}");
            var ready = await _ensureWebViewReady(ct);
            LogSession($"GetStatusAsync webViewReady={ready}");
            if (!ready)
                return new AdminSessionStatus(AdminAuthenticationState.Unknown, AdminServerContextState.Unknown, null, expectedServerId, _getCurrentSource(), WebViewInitialized: false);

            var authOk = await _navigate("https://aldadex.eu/dashboard", ct);
            var landed = _getCurrentSource();
            LogSession($"GetStatusAsync authProbe navOk={authOk} landed={Describe(landed)}");
            var authenticated = authOk && IsUnderDashboard(landed);
            LogSession($"GetStatusAsync authenticated={authenticated}");
            if (!authenticated)
            {
                InvalidateAllCaches("GetStatusAsync: not authenticated (logout or session loss detected)");
                MarkSessionLost();
                return new AdminSessionStatus(AdminAuthenticationState.NotAuthenticated, AdminServerContextState.Unknown, null, expectedServerId, landed, WebViewInitialized: true);
            }

            if (string.IsNullOrWhiteSpace(expectedServerId))
            {
                LogSession("GetStatusAsync expectedServerId missing -> ServerContext=Unknown (never Mismatch)");
                // Expected is empty -> ServerContext is Unknown, never Mismatch.
                return new AdminSessionStatus(AdminAuthenticationState.Authenticated, AdminServerContextState.Unknown, null, expectedServerId, landed, WebViewInitialized: true);
            }

            // Server via dashboard path: the server context matches when the server page is where the
            // navigation lands.
            var serverProbeUrl = "https://aldadex.eu/dashboard/servers/" + Uri.EscapeDataString(expectedServerId);
            var navOk = await _navigate(serverProbeUrl, ct);
            var landedServer = _getCurrentSource();
            var matched = navOk &&
                          landedServer is not null && landedServer.Contains(serverProbeUrl, StringComparison.OrdinalIgnoreCase);
            LogSession($"GetStatusAsync serverProbe navOk={navOk} landed={Describe(landedServer)} matched={matched}");
            return new AdminSessionStatus(
                AdminAuthenticationState.Authenticated,
                matched ? AdminServerContextState.Matched : AdminServerContextState.Mismatch,
                matched ? expectedServerId : null,
                expectedServerId,
                landedServer,
                WebViewInitialized: true);
        }
        finally { _?.Dispose(); }
    }

    internal static bool IsUnderDashboard(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Host.Equals("aldadex.eu", StringComparison.OrdinalIgnoreCase) &&
               uri.AbsolutePath.StartsWith("/dashboard", StringComparison.OrdinalIgnoreCase);
    }

    private static string Describe(string? value) => string.IsNullOrEmpty(value) ? "(null)" : value;

    /// <summary>Appends one timestamped line to <c>admin-session-diagnostics.log</c> in the logs folder.
    /// A logging error never interrupts the overlay.</summary>
    private static void LogSession(string line)
    {
        try
        {
            var path = Path.Combine(OverlayEdition.LogsDir, "admin-session-diagnostics.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
        }
        catch { /* logging must never affect the software */ }
    }

    /// <summary>Scope label of a capability: <c>ticket</c>, <c>server:{subPage}</c> or <c>player</c>.</summary>
    private static string ScopeOf(AdminCapability capability)
    {
        if (TicketScopedCapabilities.Contains(capability))
            return "ticket";
        return ServerSubPageByCapability.TryGetValue(capability, out var subPage) ? "server:" + subPage : "player";
    }

    private void WriteAudit(AdminCapability capability, string target, IReadOnlyList<string> changedFields,
        string reason, bool success, string? error, string correlationId,
        IReadOnlyDictionary<string, string>? details = null)
    {
        var (name, discordId) = _getAdminIdentity();
        _audit(new AdminAuditRecord(
            DateTimeOffset.UtcNow,
            name,
            discordId,
            _getAlvefenServerId(),
            target,
            AdminCapabilityNames.ActionNames[capability],
            reason,
            changedFields,
            success,
            error,
            correlationId,
            _getExpectedAldaDexServerId(),
            ScopeOf(capability),
            details is { Count: > 0 } ? details : null));
    }

    public Task RefreshCapabilitiesAsync(string steamId, CancellationToken ct = default) =>
        SingleFlight("player", () => RefreshCapabilitiesCoreAsync(false, steamId, false, ct));

    public Task RefreshTicketCapabilitiesAsync(string ticketId, CancellationToken ct = default) =>
        SingleFlight("ticket", () => RefreshCapabilitiesCoreAsync(true, ticketId, false, ct));

    public Task ForceRecheckPlayerCapabilitiesAsync(string steamId, CancellationToken ct = default) =>
        SingleFlight("player", () => RefreshCapabilitiesCoreAsync(false, steamId, true, ct));

    public Task RefreshServerCapabilitiesAsync(string subPage, CancellationToken ct = default) =>
        SingleFlight("server:" + subPage, () => RefreshServerCapabilitiesCoreAsync(subPage, false, ct));

    public Task ForceRecheckServerCapabilitiesAsync(string subPage, CancellationToken ct = default) =>
        SingleFlight("server:" + subPage, () => RefreshServerCapabilitiesCoreAsync(subPage, true, ct));

    private Task RefreshServerCapabilitiesCoreAsync(string subPage, bool forceRefresh, CancellationToken ct)
    {
        MaybeInvalidateForServerChange();
        var relevant = AdminCapabilityNames.ActionNames
            .Where(kv => ServerSubPageByCapability.TryGetValue(kv.Key, out var page) && page == subPage)
            .ToList();
        if (relevant.Count == 0)
            return Task.CompletedTask;
        return RefreshRouteCapabilitiesAsync("server:" + subPage, ServerPageUrl(subPage), relevant, forceRefresh, ct);
    }
}
