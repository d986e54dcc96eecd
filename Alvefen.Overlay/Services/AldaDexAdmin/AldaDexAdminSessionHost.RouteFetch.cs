using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The one approved WebView2 entry point for AldaDex admin actions.
/// Every request goes through the WebView2 with <c>ExecuteScriptAsync</c>, using a
/// <c>createServerReference</c>'d server action captured from the page's own Next.js chunks.
/// Execution is serialized and the transport is gated to the AldaDex origin.
///
/// <para>Per-action hash: the hash differs per route/deployment. When a known route does not yield
/// a hash, the host fetches that route once, scans the page's own chunks (same-origin fetch)
/// for <c>createServerReference("&lt;hash&gt;", …, void 0, …, "&lt;actionName&gt;")</c>, caches the
/// result keyed by route + frontend build identifier, and marks the capability
/// <see cref="AdminCapabilityState.Unavailable"/> with a stated reason if the route can't be read.</para>
/// </summary>
public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    private sealed partial record AccessReadResult(AldaDexAccessState State, AldaDexServerAccess? Access)
    {
        public static Func<AldaDexRscPayload, AccessReadResult?> From(string serverId) =>
            (AldaDexRscPayload payload) =>
            {
                var (state, access) = AldaDexAccessParser.Parse(payload, serverId);
                return state == AldaDexAccessState.Unknown ? null : new AccessReadResult(state, access);
            };
    }

    // ---- Cache / scoping -------------------------------------------------------------

    private static readonly TimeSpan RouteCapabilityTtl = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CapabilityCacheTtl = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan PageStateTtl = TimeSpan.FromMinutes(2);

    // Hybrid Authoritative Access: short cache for the server access list from the last
    // Access Manage read (awareness/preflight display, not the sole authorization source). 3 minutes.
    public static readonly TimeSpan AccessTtl = TimeSpan.FromMinutes(3);

    private static readonly Regex PermissionRejectionText = new(
        "forbidden|unauthori[sz]ed|not allowed|no permission|missing permission|permission denied|insufficient|access denied|not a member|owner only|only (the )?owner",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly (object?[]? Args, string? ErrorCode) MissingRead = (null, "read_state_missing");

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private static readonly IReadOnlySet<string> NotSentCodes = new HashSet<string>
    {
        "read_state_missing",
        "server_context_mismatch",
        "target_invalid",
        "capability_unavailable",
        "session_missing",
        "validation_failed",
    };

    private static readonly IReadOnlySet<AdminCapability> TicketScopedCapabilities = new HashSet<AdminCapability>
    {
        AdminCapability.SetTicketStatus,
        AdminCapability.StaffReply,
        AdminCapability.SetTicketPriority,
        AdminCapability.EscalateTicket,
        AdminCapability.AddTicketAssignee,
        AdminCapability.RemoveTicketAssignee,
        AdminCapability.HideTicketMessage,
    };

    private static readonly IReadOnlyDictionary<AdminCapability, string> ServerSubPageByCapability = new Dictionary<AdminCapability, string>
    {
        [AdminCapability.SetWeatherCycleConfig] = "weather",
        [AdminCapability.JumpToWeather] = "weather",
        [AdminCapability.SetNightBrightness] = "weather",
        [AdminCapability.SetGroupLimits] = "group-limits",
        [AdminCapability.SetDayCycleConfig] = "day-cycle",
        [AdminCapability.SetPopulationConfig] = "population",
        [AdminCapability.SetPopulationRestoreBlock] = "population",
        [AdminCapability.SetPopulationBoard] = "population",
        [AdminCapability.SetMixpackConfig] = "mixpacking",
        [AdminCapability.SetMixpackRules] = "mixpack-rules",
        [AdminCapability.CreateAnnouncement] = "announcements",
        [AdminCapability.UpdateAnnouncement] = "announcements",
        [AdminCapability.DeleteAnnouncement] = "announcements",
        [AdminCapability.RequestServerControl] = "overview",
        [AdminCapability.SetAutoRestartConfig] = "auto-restart",
        [AdminCapability.SetAiWipeConfig] = "ai-wipe",
        [AdminCapability.PurgePopulation] = "netcode",
        [AdminCapability.SetChatLogConfig] = "logs",
        [AdminCapability.AddLogsFeed] = "logs",
        [AdminCapability.RemoveLogsFeed] = "logs",
        [AdminCapability.SetKillfeedConfig] = "killfeed",
        [AdminCapability.SetLiveFeedEnabled] = "live-feed",
        [AdminCapability.EditGarageDino] = "garage",
        [AdminCapability.EditGarageDinoMutations] = "garage",
        [AdminCapability.SendMessages] = "messages",
        [AdminCapability.SetGrowthShop] = "growth-shop",
        [AdminCapability.SetCarcassDrop] = "carcass",
        [AdminCapability.SetMemberIngameAdmin] = "admins",
    };

    // ---- Route/chunk fetch + script result types -------------------------------------

    private async Task<(AldaDexRscPayload? Payload, string? ErrorCode, long FetchMs)> FetchRouteAsync(string url,
        CancellationToken ct)
    {
        var originError = await EnsureAldaDexOriginAsync(ct);
        if (originError is not null) return (null, originError, 0L);

        var correlationId = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();
        string? rawResult;

        // WebView2 queues script execution internally — our gate is what makes that
        // serialization explicit so nothing interleaves silently.
        using (await _gate.EnterFetchAsync(ct))
        {
            try
            {
                rawResult = await _executeAsyncScript(BuildRouteFetchScript(url, correlationId), correlationId, ct);
            }
            catch (Exception ex)
            {
                LogSession($"RouteFetch: script execution THREW {ex.GetType().Name}: {ex.Message}");
                return (null, "unexpected_response", sw.ElapsedMilliseconds);
            }
        }

        var fetchMs = sw.ElapsedMilliseconds;
        if (rawResult is null)
        {
            LogSession($"RouteFetch [{correlationId}] {url}: no result message received");
            return (null, "unexpected_response", fetchMs);
        }

        RscFetchResult? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<RscFetchResult>(rawResult, JsonOpts);
        }
        catch (JsonException ex)
        {
            LogSession($"RouteFetch [{correlationId}]: JSON deserialization FAILED {ex.Message}");
            return (null, "unexpected_response", fetchMs);
        }

        if (parsed is null) return (null, "unexpected_response", fetchMs);

        LogSession($"RouteFetch [{correlationId}] {url} httpOk={parsed.HttpOk} status={parsed.HttpStatus} contentType={Describe(parsed.ContentType)} redirected={parsed.Redirected} viaHtml={parsed.ViaHtml} bodyLength={(parsed.Body?.Length ?? 0)} ms={fetchMs}");

        if (parsed.Redirected)
        {
            InvalidateAllCaches("route read was redirected (session loss or no access)");
            MarkSessionLost();
            return (null, "session_missing", fetchMs);
        }

        if (!parsed.HttpOk) return (null, "network_error", fetchMs);

        if (parsed.ContentType is null
            || !parsed.ContentType.Contains("text/x-component", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(parsed.Body))
        {
            return (null, "unexpected_response", fetchMs);
        }

        var payload = AldaDexRscPayload.Parse(parsed.Body);
        var buildId = payload.BuildId;
        if (buildId is not null)
        {
            if (_currentBuildId is not null && _currentBuildId != buildId)
            {
                LogSession($"Frontend build changed ({_currentBuildId} -> {buildId}) — capability cache cleared");
                _capabilityCache.Clear();
                _lastHashFingerprintByCapability.Clear();
                _catalogs.Invalidate("frontend build changed");
            }
            _currentBuildId = buildId;
        }

        UpdateAccessFromPayload(payload);
        return (payload, null, fetchMs);
    }

    /// <summary>
    /// Fetches a route, confines it to the AldaDex origin, parses the RSC payload, and returns the
    /// caller's parsed value — caching it as the Server Page Cache/Ticket Page Cache.
    /// </summary>
    private Task<(T? State, string? ErrorCode)> ReadRouteAsync<T>(string pageKey, string url,
        Func<AldaDexRscPayload, T?> parse, CancellationToken ct) where T : class
        => SingleFlight("read:" + pageKey, async () =>
        {
            MaybeInvalidateForServerChange();

            var expectedServerId = _getExpectedAldaDexServerId();
            if (string.IsNullOrWhiteSpace(expectedServerId))
                return ((T?)null, (string?)"server_context_mismatch");

            if (url is null) return ((T?)null, "target_invalid");

            var total = Stopwatch.StartNew();
            var (payload, errorCode, fetchMs) = await FetchRouteAsync(url, ct);
            if (payload is null)
            {
                RecordPerf(new AdminPerfSample(DateTimeOffset.UtcNow, pageKey, "read-failed", false, fetchMs, 0, 0, total.ElapsedMilliseconds));
                return ((T?)null, errorCode);
            }

            var parseSw = Stopwatch.StartNew();
            var state = parse(payload);
            parseSw.Stop();
            RecordPerf(new AdminPerfSample(DateTimeOffset.UtcNow, pageKey, "read", false, fetchMs, parseSw.ElapsedMilliseconds, 0, total.ElapsedMilliseconds));
            if (state is null)
            {
                LogSession($"RouteRead {pageKey}: payload did not match the expected component shape — fail closed");
                return ((T?)null, "unexpected_response");
            }

            _pageStates[PageStateKey<T>(pageKey)] = (state, DateTimeOffset.UtcNow);
            return (state, null);
        });

    /// <summary>
    /// Serves a route/chunk scan from the cached capability entries instead of re-walking the
    /// chunk graph, when the last discovery of this exact scope happened for the current deployment
    /// build and within <see cref="RouteCapabilityTtl"/>. Returns false when the cache can't
    /// fully answer (never discovered, build changed, or stale) — caller falls through to a real
    /// networked scan.
    /// </summary>
    private bool TryServeRouteCapabilitiesFromCache(string scope, IReadOnlyList<KeyValuePair<AdminCapability, string>> relevant)
    {
        if (_currentBuildId is null) return false;
        var now = DateTimeOffset.UtcNow;

        var fromCache = new List<(AdminCapability Capability, CapabilityCacheEntry Entry)>();
        foreach (var (capability, _) in relevant)
        {
            if (!_capabilityCache.TryGetValue(CapabilityCacheKey(scope, capability), out var entry)) return false;
            if (entry.BuildId != _currentBuildId || now - entry.FetchedAt > RouteCapabilityTtl) return false;
            fromCache.Add((capability, entry));
        }

        foreach (var (capability, entry) in fromCache)
        {
            _capabilities[capability] = entry.State;
            _capabilityReasons[capability] = entry.Reason;
        }
        return true;
    }

    /// <summary>
    /// Reads the route once and classifies *every* relevant capability on `scope` from one scan of
    /// the route's own chunks, recording the result in the capability cache.
    /// Non-null return = route not reachable; everything got marked `Unavailable`.
    /// </summary>
    private async Task<string?> RefreshRouteCapabilitiesAsync(string scope, string? url,
        IReadOnlyList<KeyValuePair<AdminCapability, string>> relevant, bool forceRefresh,
        CancellationToken ct)
    {
        if (relevant.Count == 0) return null;

        if (!forceRefresh && TryServeRouteCapabilitiesFromCache(scope, relevant))
        {
            RecordPerf(new AdminPerfSample(DateTimeOffset.UtcNow, scope, "discovery", true, 0, 0, 0, 0));
            return null;
        }

        if (url is null)
        {
            MarkRouteUnavailable("target_invalid");
            return "target_invalid";
        }

        var total = Stopwatch.StartNew();
        var (payload, shortReason, fetchMs) = await FetchRouteAsync(url, ct);
        if (payload is null)
        {
            MarkRouteUnavailable(shortReason ?? "unexpected_response");
            return shortReason;
        }

        var discoverySw = Stopwatch.StartNew();
        var correlationId = Guid.NewGuid().ToString("N");
        (IReadOnlyDictionary<AdminCapability, string> Hashes, DiscoveryReport Report) result;
        using (await _gate.EnterFetchAsync(ct))
        {
            result = await RunDiscoveryScriptAsync(BuildChunkScanScript(payload.ChunkUrls, correlationId), correlationId, ct);
        }
        RecordPerf(new AdminPerfSample(DateTimeOffset.UtcNow, scope, "discovery", false, fetchMs, 0, discoverySw.ElapsedMilliseconds, total.ElapsedMilliseconds));
        var reasons = LogDiscoveryReport(result.Report, result.Hashes);

        var perCapability = new Dictionary<AdminCapability, AdminCapabilityState>();
        foreach (var (capability, actionName) in relevant)
        {
            var state = ClassifyCapability(capability, actionName, result.Hashes, result.Report);
            _capabilities[capability] = state;
            _capabilityReasons[capability] = reasons.GetValueOrDefault(capability, "");
            perCapability[capability] = state;
        }

        RecordDiscoveryInCache(scope, relevant, result.Hashes, perCapability, reasons);

        // Keep the cache hash in sync with what the fresh scan found for the current build.
        foreach (var (capability, _) in relevant)
        {
            if (_capabilityCache.TryGetValue(CapabilityCacheKey(scope, capability), out var entry))
            {
                entry.Hash = result.Hashes.GetValueOrDefault(capability);
                entry.BuildId = _currentBuildId;
            }
        }

        return null;

        void MarkRouteUnavailable(string code)
        {
            foreach (var (capability, actionName) in relevant)
            {
                _capabilities[capability] = AdminCapabilityState.Unavailable;
                _capabilityReasons[capability] = "target page not reachable (" + code + ")";
                LogSession($"Action: {actionName} Route: {scope} Capability: Unavailable Reason: target page not reachable ({code})");
            }
        }
    }

    /// <summary>
    /// Resolves the current Action ID for a capability on its route (keyed off
    /// <see cref="_capabilities"/>/<see cref="_capabilityCache"/>). Returns
    /// (hash, null) when ready to execute, or (null, terminal short reason) once discovery has been
    /// tried and the capability is honestly unavailable.
    /// </summary>
    private async Task<(string? Hash, string? ErrorCode)> ResolveRouteHashAsync(AdminCapability capability,
        string scope, string? routeUrl, CancellationToken ct)
    {
        // Prefer a fresh, build-matched Ticket Page/Server Page Cache hash without re-scanning.
        var key = CapabilityCacheKey(scope, capability);
        if (_capabilityCache.TryGetValue(key, out var entry)
            && entry.State == AdminCapabilityState.Verified
            && entry.Hash is not null && entry.BuildId is not null
            && entry.BuildId == _currentBuildId
            && DateTimeOffset.UtcNow - entry.FetchedAt <= RouteCapabilityTtl)
        {
            _capabilities[capability] = AdminCapabilityState.Verified;
            return (entry.Hash, null);
        }

        var relevant = AdminCapabilityNames.ActionNames
            .Where(kv => scope == "ticket"
                ? TicketScopedCapabilities.Contains(kv.Key)
                : ServerSubPageByCapability.TryGetValue(kv.Key, out var p) && "server:" + p == scope)
            .ToList();

        var refreshError = await RefreshRouteCapabilitiesAsync(scope, routeUrl, relevant, forceRefresh: true, ct);
        if (refreshError is not null) return (null, refreshError);

        return _capabilityCache.TryGetValue(key, out var fresh) && fresh.State == AdminCapabilityState.Verified && fresh.Hash is not null
            ? (fresh.Hash, null)
            : (null, "capability_unavailable");
    }

    /// <summary>
    /// Resolves the route-scoped hash (refreshing discovery as needed) and runs the action.
    /// Flips this capability to Broken and evicts its cached hash when a reachable, live
    /// server then produces <c>unexpected_response</c> (effectively a stale chunk-map id).
    /// </summary>
    private async Task<AdminActionResult> ExecuteOnRouteAsync(AdminCapability capability,
        string scope, string? routeUrl,
        Func<string, CancellationToken, Task<AdminActionResult>> execute, CancellationToken ct)
    {
        var originError = await EnsureAldaDexOriginAsync(ct);
        if (originError is not null) return AdminActionResult.Failed(originError);

        var (hash, shortReason) = await ResolveRouteHashAsync(capability, scope, routeUrl, ct);
        if (hash is null) return AdminActionResult.Failed(shortReason ?? "capability_unavailable");

        AdminActionResult result;
        using (await _gate.EnterFetchAsync(ct)) result = await execute(hash, ct);

        if (!result.Success && result.ErrorCode == "unexpected_response")
        {
            _capabilities[capability] = AdminCapabilityState.Broken;
            _capabilityReasons[capability] = "last execution returned an unexpected response — id evicted, will rediscover";
            _capabilityCache.Remove(CapabilityCacheKey(scope, capability));
        }
        return result;
    }

    /// <summary>
    /// Runs one server action against the active server's own page route, resolving the route's
    /// cached current Action ID (falling back to a one-route chunk scan when none is cached or the
    /// cached one went stale). Fails closed (never guesses across servers) when no server
    /// context is established.
    /// </summary>
    private async Task<AdminActionResult> ExecuteServerAsyncCore(AdminCapability capability,
        Func<string, CancellationToken, Task<(object?[]? Args, string? ErrorCode)>> buildArgs,
        IReadOnlyList<string> changedFields, CancellationToken ct, string targetLabel = "server",
        IReadOnlyDictionary<string, string>? auditDetails = null)
    {
        var correlationId = Guid.NewGuid().ToString("N");
        var subPage = ServerSubPageByCapability[capability];
        var serverId = _getExpectedAldaDexServerId();
        if (string.IsNullOrWhiteSpace(serverId))
            return FailAndAudit(capability, targetLabel, changedFields, null, correlationId, "server_context_mismatch", auditDetails);

        var routeUrl = ServerPageUrl(subPage);
        if (routeUrl is null) return FailAndAudit(capability, targetLabel, changedFields, null, correlationId, "target_invalid", auditDetails);

        // ── Authorization Source ──
        var authError = await AuthorizeAsync(capability, ct);
        if (authError is not null)
            return FailAndAudit(capability, targetLabel, changedFields, null, correlationId, authError, auditDetails);

        // ADMIN-POST-APPROVED: Server Action executed with the captured hash from this server's own
        // page route.
        var (args, readError) = await buildArgs(serverId, ct);
        if (readError is not null) return FailAndAudit(capability, targetLabel, changedFields, null, correlationId, readError, auditDetails);

        var result = await ExecuteOnRouteAsync(capability, "server:" + subPage, routeUrl,
            (hash, token) => ExecuteHashAsync(AdminCapabilityNames.ActionNames[capability], hash, args!, token, routeUrl), ct);

        // Server-owned permission rejection → unauthorized (access list was a preflight, not the
        // source).
        result = NormalizePermissionRejection(capability, result);

        if (result.Success)
            InvalidatePageState(subPage);

        WriteAudit(capability, targetLabel, changedFields, null, result.Success, result.ErrorCode, correlationId, auditDetails);
        return result;
    }

    // ---- Shared JS snippet: RSC/HTML read -> __flight reassembly -> one message -------

    private const string RouteReadSnippet = @"function __alvefenFlightFromHtml(html) {
  let out = '';
  const re = /self\.__next_f\.push\((\[1,""(?:[^""\\]|\\.)*""\])\)/g;
  let m;
  while ((m = re.exec(html)) !== null) { try { const a = JSON.parse(m[1]); if (typeof a[1] === 'string') out += a[1]; } catch (e) {} }
  return out;
}
function __alvefenIsChallenge(res, text) { return res.headers.get('cf-mitigated') === 'challenge' || /<title>Just a moment/i.test(text); }
async function __alvefenReadRoute(path) {
  const wanted = new URL(path, location.href);
  const res = await fetch(wanted.href, { method: 'GET', credentials: 'same-origin', cache: 'no-store', headers: { 'RSC': '1' } });
  const text = await res.text();
  const contentType = res.headers.get('content-type') || '';
  if (contentType.indexOf('text/x-component') >= 0) return { ok: res.ok, status: res.status, text: text, contentType: contentType, url: res.url, viaHtml: false };
  if (res.status === 429 || (res.status >= 500 && !__alvefenIsChallenge(res, text))) return { ok: false, status: res.status, text: text, contentType: contentType, url: res.url, viaHtml: false };
  const page = await fetch(wanted.href, { method: 'GET', credentials: 'same-origin', cache: 'no-store' });
  const html = await page.text();
  if (__alvefenIsChallenge(page, html)) return { ok: false, status: 503, text: '', contentType: page.headers.get('content-type') || '', url: page.url, viaHtml: true };
  return { ok: page.ok, status: page.status, text: page.ok ? __alvefenFlightFromHtml(html) : html, contentType: page.ok ? 'text/x-component' : (page.headers.get('content-type') || ''), url: page.url, viaHtml: true };
}";

    // The route is passed to the script only as a JSON-serialized string value and is refused when
    // it resolves to another origin.
    private static string BuildRouteFetchScript(string url, string correlationId) => $@"(async () => {{
  const __correlationId = {JsonSerializer.Serialize(correlationId)};
  try {{
    {RouteReadSnippet}
    const wanted = new URL({JsonSerializer.Serialize(url)}, location.href);
    if (wanted.origin !== location.origin) throw new Error('cross-origin route refused');
    const read = await __alvefenReadRoute(wanted.href);
    const body = read.text;
    let redirected = false;
    try {{ redirected = new URL(read.url, location.href).pathname !== wanted.pathname; }} catch (e) {{ redirected = true; }}
    const nextRedirect = body.match(/(?:^|\n)[0-9a-f]+:E\{{""digest"":""NEXT_REDIRECT;(?:replace|push);([^;""]*);/);
    if (!redirected && nextRedirect && !/""(AppSidebar|AppShell)""/.test(body)) {{
      try {{ redirected = new URL(nextRedirect[1], location.href).pathname !== wanted.pathname; }} catch (e) {{ redirected = true; }}
    }}
    window.chrome.webview.postMessage({{ type: 'alvefen-admin-write-result', correlationId: __correlationId, payload: {{ httpOk: read.ok, httpStatus: read.status, contentType: read.contentType, redirected: redirected, viaHtml: read.viaHtml, body: body }} }});
  }} catch (e) {{
    try {{
      window.chrome.webview.postMessage({{ type: 'alvefen-admin-write-result', correlationId: __correlationId, error: String(e && e.message || e) }});
    }} catch (e2) {{ /* postMessage itself unavailable — caller will time out */ }}
  }}
}})()";

    // Chunk URLs are filtered to same-origin Next.js chunk paths and only ever appear as fetch()
    // arguments inside the script, never as literal script source.
    private static string BuildChunkScanScript(IReadOnlyList<string> chunkUrls, string correlationId) => $@"(async () => {{
  const __correlationId = {JsonSerializer.Serialize(correlationId)};
  try {{
    const whitelist = {JsonSerializer.Serialize(AdminCapabilityNames.WhitelistedActionNames)};
    const urls = {JsonSerializer.Serialize(chunkUrls.Where(u => u.StartsWith("/_next/static/chunks/", StringComparison.Ordinal) && u.EndsWith(".js", StringComparison.Ordinal)))};
    const perAction = {{}};
    for (const n of whitelist) perAction[n] = {{ nameFoundInAnyScript: false, nameFoundInScriptUrl: null, hashes: [] }};
    const refRe = /createServerReference\)?\(\s*""([0-9a-f]{{20,64}})""\s*,[^,]+,\s*void\s*\(?\s*0\s*\)?\s*,[^,]+,\s*""([A-Za-z0-9_]+)""\s*\)/g;
    const scanErrors = [];
    let scriptsScanned = 0;
    await Promise.all(urls.map(async function (u) {{
      try {{
        const target = new URL(u, location.origin);
        if (target.origin !== location.origin) return;
        const res = await fetch(target.href, {{ credentials: 'omit' }});
        if (!res.ok) {{ scanErrors.push(u + ' -> HTTP ' + res.status); return; }}
        const text = await res.text();
        scriptsScanned++;
        for (const name of whitelist) {{
          if (text.indexOf('""' + name + '""') !== -1) {{
            perAction[name].nameFoundInAnyScript = true;
            if (!perAction[name].nameFoundInScriptUrl) perAction[name].nameFoundInScriptUrl = u;
          }}
        }}
        const re = new RegExp(refRe.source, 'g');
        let mm;
        while ((mm = re.exec(text))) {{
          if (perAction[mm[2]]) {{
            perAction[mm[2]].nameFoundInAnyScript = true;
            if (!perAction[mm[2]].nameFoundInScriptUrl) perAction[mm[2]].nameFoundInScriptUrl = u;
            perAction[mm[2]].hashes.push(mm[1]);
          }}
        }}
      }} catch (e) {{ scanErrors.push(u + ' -> ' + String(e && e.message || e)); }}
    }}));
    window.chrome.webview.postMessage({{ type: 'alvefen-admin-discovery-result', correlationId: __correlationId, payload: {{
      readyState: 'route', title: '', totalDocumentScripts: 0, totalPerformanceResources: 0,
      totalCombinedUrls: urls.length, totalAfterFilter: urls.length, urlsScanned: urls.length, scriptsScanned: scriptsScanned,
      scanErrorsCount: scanErrors.length, scanErrorsSample: scanErrors.slice(0, 5), fetchLog: [], attempts: 1, perAction: perAction }} }});
  }} catch (e) {{
    try {{
      window.chrome.webview.postMessage({{ type: 'alvefen-admin-discovery-result', correlationId: __correlationId, error: String(e && e.message || e) }});
    }} catch (e2) {{ /* postMessage itself unavailable — caller will time out */ }}
  }}
}})()";
}
