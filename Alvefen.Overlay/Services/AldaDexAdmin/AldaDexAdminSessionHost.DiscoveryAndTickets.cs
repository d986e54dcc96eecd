/*
 * Reads admin pages and tickets through a shared route reader, turns embedded component props into
 * page-state records, sends ticket write actions, and finds server action hashes by running
 * injected scripts in a web view. Each read hands a route key, a fetch URL and a parser to
 * ReadRouteAsync; the weather and group-limits reads then store the result with a UTC timestamp
 * and a failure flag. A ticket write runs its checks in a fixed order and audits every early exit
 * under one correlation id before anything is sent, then dispatches through ExecuteOnRouteAsync.
 * Discovery keeps a hash for a capability only when exactly one distinct plausible hash appears.
 * Page scripts return results by postMessage, tagged with the correlation id that was passed to
 * _executeAsyncScript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    /// <summary>
    /// Returns the parsed ticket detail, or the failure label that ReadRouteAsync reports, using
    /// ParseTicketDetail as the parser.
    /// </summary>
    public async Task<(TicketDetailState? State, string? FailureLabel)> ReadTicketDetailPageStateAsync(
        string ticketNumber,
        CancellationToken ct = default)
    {
        // Read the expected server id once for the URL build.
        string? serverId = _getExpectedAldaDexServerId();
        // If either value is blank, no URL is built and null is passed on. For example, ticket
        // number "" gives route key "tickets/" with a null URL.
        string? routeUrl = string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(ticketNumber)
            ? null
            : _buildTicketUrl(serverId, ticketNumber);

        return await ReadRouteAsync(
            $"tickets/{ticketNumber}",
            routeUrl,
            AldaDexAdminPageParsers.ParseTicketDetail,
            ct);
    }

    // Shared scaffolding for the server sub-page reads. `query` is a
    // query-string suffix (e.g. "?q=...", "" for most) appended to both
    // the route key and the fetch URL.
    private async Task<(T? State, string? FailureLabel)> ReadServerPageAsync<T>(
        string subPage, string query, Func<AldaDexRscPayload, T?> parse, CancellationToken ct)
        where T : class
    {
        // When ServerPageUrl gives null, the query is not appended and null passes through, while
        // the route key still carries the query.
        string? fetchUrl = ServerPageUrl(subPage);
        // For subPage "weather" and query "?q=x", the route key is "weather?q=x" and the URL is
        // the page URL plus "?q=x", so each query gets its own key.
        return await ReadRouteAsync(
            subPage + query,
            fetchUrl is null ? null : fetchUrl + query,
            parse,
            ct);
    }

    /// <summary>
    /// Hands the read result back unchanged and keeps the cached snapshot, timestamp and failure
    /// flag in step with it.
    /// </summary>
    public async Task<(WeatherPageState? State, string? FailureLabel)> ReadWeatherPageStateAsync(
        CancellationToken ct = default)
    {
        var (state, failureLabel) = await ReadServerPageAsync("weather", string.Empty, ParseWeather, ct);
        // Only a non-null read updates the cache; a null read keeps any
        // previously cached snapshot and flags the miss so a later open
        // can retry.
        if (state is not null)
        {
            CachedWeatherPageState = state;
            // Records, in UTC, when the cached snapshot was taken.
            WeatherPageStateFetchedAt = DateTimeOffset.UtcNow;
            LastWeatherReadFailed = false;
        }
        else
        {
            // The old CachedWeatherPageState and WeatherPageStateFetchedAt are left as they were;
            // only the flag changes.
            LastWeatherReadFailed = true;
        }
        return (state, failureLabel);
    }

    // Pure/static: extractable, testable independently of any session.
    internal static WeatherPageState? ParseWeather(AldaDexRscPayload payload)
    {
        // Both component props must be on the page; if either is missing, the result is null and
        // nothing is logged.
        string? weatherEditorJson = payload.FindComponentPropsJson("WeatherEditor");
        string? nightEditorJson = payload.FindComponentPropsJson("NightBrightnessEditor");
        if (weatherEditorJson is null || nightEditorJson is null)
        {
            return null;
        }

        // A missing property, a wrong JSON kind or a number that does not fit is caught below and
        // becomes null, so one bad field discards the whole state rather than giving partial data.
        try
        {
            using var weatherDoc = JsonDocument.Parse(weatherEditorJson);
            var root = weatherDoc.RootElement;
            // Every step needs all four properties. A JSON null preset becomes "", and a
            // non-numeric or out-of-range count throws into the catch.
            var initialSteps = root.GetProperty("initialSteps").EnumerateArray()
                .Select(s => new WeatherStep(
                    s.GetProperty("preset").GetString() ?? string.Empty,
                    s.GetProperty("holdSec").GetInt32(),
                    s.GetProperty("transitionSec").GetInt32(),
                    s.GetProperty("chance").GetInt32()))
                .ToList();
            // Preset entries that are JSON null become empty strings, and a non-string entry
            // throws InvalidOperationException.
            var presets = root.GetProperty("presets").EnumerateArray()
                .Select(p => p.GetString() ?? string.Empty)
                .ToList();

            // The night brightness props are a separate JSON document, parsed and disposed on
            // their own.
            using var nightDoc = JsonDocument.Parse(nightEditorJson);
            var night = nightDoc.RootElement;

            // initialValue is read as a double, so both 1 and 0.75 are accepted. The enabled flags
            // must be JSON booleans.
            return new WeatherPageState(
                CycleEnabled: root.GetProperty("initialEnabled").GetBoolean(),
                Loop: root.GetProperty("initialLoop").GetBoolean(),
                Steps: initialSteps,
                Presets: presets,
                NightBrightnessEnabled: night.GetProperty("initialEnabled").GetBoolean(),
                NightBrightnessValue: night.GetProperty("initialValue").GetDouble());
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or InvalidOperationException or FormatException)
        {
            // The exception type and message are logged so that a change in the props layout can
            // be traced. The caller only sees null.
            LogSession($"ParseWeather: props shape mismatch {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // Same one-shot-and-cache pattern as ReadWeatherPageStateAsync.
    public async Task<(GroupLimitsPageState? State, string? FailureLabel)> ReadGroupLimitsPageStateAsync(
        CancellationToken ct = default)
    {
        // Same route reading as weather, with its own cache fields.
        var (state, failureLabel) = await ReadServerPageAsync(
            "group-limits", string.Empty, ParseGroupLimits, ct);
        if (state is not null)
        {
            // Cache, timestamp and flag are updated only on success, as for weather.
            CachedGroupLimitsPageState = state;
            GroupLimitsPageStateFetchedAt = DateTimeOffset.UtcNow;
            LastGroupLimitsReadFailed = false;
        }

        // A successful read is also published to the config-read listeners.
        if (state is not null)
        {
            // Listeners get the server id that is read when this lambda runs, together with the
            // parsed state. If there are no subscribers, the null-conditional invoke does nothing.
            RaiseConfigRead(() => GroupLimitsStateRead?.Invoke(_getExpectedAldaDexServerId(), state));
        }
        else
        {
            // A failed read sets the flag, keeps the old cache and raises no listener.
            LastGroupLimitsReadFailed = true;
        }

        return (state, failureLabel);
    }

    // Pure/static: extractable, testable independently of any session.
    internal static GroupLimitsPageState? ParseGroupLimits(AldaDexRscPayload payload)
    {
        // Only the GroupLimitsManager component props are used; if they are absent, the result is
        // null.
        string? json = payload.FindComponentPropsJson("GroupLimitsManager");
        if (json is null)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var species = root.GetProperty("species").EnumerateArray()
                .Select(s => s.GetString() ?? string.Empty)
                .ToList();
            // Rules are keyed by JSON property name. If a name appears twice, the indexer
            // assignment keeps the last one.
            var rules = new Dictionary<string, GroupLimitsSpeciesRule>();
            foreach (var rule in root.GetProperty("rules").EnumerateObject())
            {
                rules[rule.Name] = new GroupLimitsSpeciesRule(
                    Active: rule.Value.GetProperty("active").GetBoolean(),
                    Cap: rule.Value.GetProperty("cap").GetInt32());
            }

            // nodeId is optional. If it is missing or not a string (for example JSON null or a
            // number), it becomes null instead of throwing.
            string? nodeId = root.TryGetProperty("nodeId", out var nodeIdEl) && nodeIdEl.ValueKind == JsonValueKind.String
                ? nodeIdEl.GetString()
                : null;

            // enabled is required and must be a JSON boolean; otherwise the catch returns null.
            return new GroupLimitsPageState(
                NodeId: nodeId,
                Species: species,
                Enabled: root.GetProperty("enabled").GetBoolean(),
                Rules: rules);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or InvalidOperationException or FormatException)
        {
            // Logged like the weather parser; the caller gets null.
            LogSession($"ParseGroupLimits: props shape mismatch {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // Shared path for the ticket write actions: the caller supplies the
    // argument builder, this method handles the checks, the send and the
    // audit entry.
    private async Task<AdminActionResult> ExecuteTicketAsync(
        AdminCapability capability, TicketTarget target, Func<string, (object?[]? Args, string? FailureLabel)> buildArgs,
        IReadOnlyList<string> changedFields, CancellationToken ct, string? guardErrorCode = null)
    {
        // One id per call, shared by whichever FailAndAudit or WriteAudit entry ends this attempt.
        string correlationId = Guid.NewGuid().ToString("N");
        // Built before any checks, so a blank TicketId still audits as "ticket:".
        string auditTarget = $"ticket:{target.TicketId}";

        // Caller-supplied guard failure: audit it and send nothing.
        if (guardErrorCode is not null)
        {
            // The guard code is checked first, so it is audited even when there is no server
            // context.
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, guardErrorCode);
        }

        // Read the expected server id once and thread the SAME value into
        // args and the URL build — never a second independent read.
        string? serverId = _getExpectedAldaDexServerId();
        // A blank server id stops the call before any argument or URL is built.
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "server_context_mismatch");
        }
        // PageNumber builds the route URL and TicketId names the audit target, so both must be
        // non-blank.
        if (string.IsNullOrWhiteSpace(target.PageNumber) || string.IsNullOrWhiteSpace(target.TicketId))
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "target_invalid");
        }
        // The builder receives the server id that was just checked. A non-null label aborts with
        // that label as the audit error code.
        var (args, argsFailureLabel) = buildArgs(serverId);
        if (argsFailureLabel is not null)
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, argsFailureLabel);
        }

        // _buildTicketUrl can still reject the pair by returning null, which is audited as
        // target_invalid.
        string? routeUrl = _buildTicketUrl(serverId, target.PageNumber);
        if (routeUrl is null)
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "target_invalid");
        }

        // Centralized pre-send check of the current access verdict.
        string? failureLabel = await AuthorizeAsync(capability, ct);
        // A non-null label from AuthorizeAsync is audited as is and nothing is sent.
        if (failureLabel is not null)
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, failureLabel);
        }

        // Re-verify the ticket's own manage permission before the write
        // when the capability requires it.
        bool requiresTicketCanManage = AdminAccessMap.RequiresTicketCanManage(capability);
        // Because of short-circuiting, TicketCanManageAsync is awaited only for capabilities that
        // need it. It runs after AuthorizeAsync, so both checks must pass.
        if (requiresTicketCanManage && !await TicketCanManageAsync(target, ct))
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "permission_denied");
        }

        var actionCapability = capability;
        // ExecuteOnRouteAsync supplies the hash and token. The same routeUrl is used both to pick
        // the route and as the fetch target inside ExecuteHashAsync.
        var result = await ExecuteOnRouteAsync(
            capability,
            "ticket",
            routeUrl,
            (hash, token) => ExecuteHashAsync(AdminCapabilityNames.ActionNames[capability], hash, args!, token, routeUrl),
            ct);
        // The result is normalized before auditing, so the audit entry and the caller see the same
        // error code.
        var normalized = NormalizePermissionRejection(actionCapability, result);
        // Exactly one audit entry is written for an attempt that reaches the send, recording its
        // success flag and error code.
        WriteAudit(capability, auditTarget, changedFields, null, normalized.Success, normalized.ErrorCode, correlationId);
        return normalized;
    }

    // The multipart/form-data sibling of ExecuteTicketAsync: the body is
    // a raw string rather than an argument array.
    private async Task<AdminActionResult> ExecuteTicketMultipartAsync(
        TicketTarget target, string body, bool isInternal, CancellationToken ct)
    {
        // Regular replies and internal notes share the staff reply capability.
        var capability = AdminCapability.StaffReply;
        // The audit field label tells the two kinds apart: internal gives ["internalNote"],
        // otherwise ["reply"].
        string[] changedFields = isInternal ? ["internalNote"] : ["reply"];

        string correlationId = Guid.NewGuid().ToString("N");
        string auditTarget = $"ticket:{target.TicketId}";

        // Empty is the only size guard here (deliberately not a length cap).
        if (string.IsNullOrWhiteSpace(body))
        {
            // The body is checked before the server id, so a blank or whitespace-only body is
            // reported as validation_failed even without server context.
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "validation_failed");
        }

        string? serverId = _getExpectedAldaDexServerId();
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "server_context_mismatch");
        }
        if (string.IsNullOrWhiteSpace(target.PageNumber) || string.IsNullOrWhiteSpace(target.TicketId))
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "target_invalid");
        }
        // The URL is built from PageNumber, as on the argument-array path.
        string? routeUrl = _buildTicketUrl(serverId, target.PageNumber);
        if (routeUrl is null)
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, "target_invalid");
        }

        // Centralized pre-send check of the current access verdict.
        string? failureLabel = await AuthorizeAsync(capability, ct);
        // Same access check as ExecuteTicketAsync; this path has no TicketCanManageAsync step.
        if (failureLabel is not null)
        {
            return FailAndAudit(capability, auditTarget, changedFields, null, correlationId, failureLabel);
        }

        // The server id, TicketId, body and internal flag go straight to the multipart sender
        // instead of through an argument builder.
        var result = await ExecuteOnRouteAsync(
            capability,
            "ticket",
            routeUrl,
            (hash, token) => ExecuteHashMultipartAsync(
                AdminCapabilityNames.ActionNames[capability], hash, serverId, target.TicketId, body, isInternal, token, routeUrl),
            ct);
        // Normalized and audited once, as in ExecuteTicketAsync.
        var normalized = NormalizePermissionRejection(capability, result);
        WriteAudit(capability, auditTarget, changedFields, null, normalized.Success, normalized.ErrorCode, correlationId);
        return normalized;
    }

    // Runs the injected in-page script that enumerates the already-loaded
    // page's scripts and parses createServerReference(...) mappings. A name
    // resolves automatically ONLY when exactly one distinct plausible hash
    // maps to it.
    private async Task<(IReadOnlyDictionary<AdminCapability, string> Resolved, DiscoveryReport? RawReport)> DiscoverAsync(
        CancellationToken ct)
    {
        // Links the message the script posts back to this discovery run.
        string correlationId = Guid.NewGuid().ToString("N");
        // The whitelisted names are passed to BuildDiscoveryScript as JSON text.
        string whitelistedActionNames = JsonSerializer.Serialize(
            AdminCapabilityNames.WhitelistedActionNames);
        string script = BuildDiscoveryScript(whitelistedActionNames, correlationId);
        return await RunDiscoveryScriptAsync(script, correlationId, ct);
    }

    /// <summary>
    /// Every failure path returns an empty dictionary with a null report. LogDiscoveryReport reads
    /// that null as a failed script.
    /// </summary>
    private async Task<(IReadOnlyDictionary<AdminCapability, string> Resolved, DiscoveryReport? RawReport)> RunDiscoveryScriptAsync(
        string script,
        string correlationId,
        CancellationToken ct)
    {
        string? raw;
        try
        {
            // The catch takes any exception, including cancellation, so a cancelled discovery
            // gives an empty result rather than propagating.
            raw = await _executeAsyncScript(script, correlationId, ct);
        }
        catch (Exception ex)
        {
            LogSession($"Discovery: script execution THREW {ex.GetType().Name}: {ex.Message}");
            return (new Dictionary<AdminCapability, string>(), null);
        }
        if (raw is null)
        {
            LogSession($"Discovery [{correlationId}]: no result message received (timeout, WebView not ready, or the script reported an error)");
            return (new Dictionary<AdminCapability, string>(), null);
        }

        // Logs at most 800 characters of the raw text, before deserializing, so a payload that
        // fails to parse can still be inspected.
        LogSession($"Discovery [{correlationId}]: raw payload length={raw.Length} preview={Truncate(raw, 800)}");

        DiscoveryReport? parsed;
        try
        {
            // Only JsonException is caught here. A valid JSON null gives a null object, handled
            // next.
            parsed = JsonSerializer.Deserialize<DiscoveryReport>(raw, JsonOpts);
        }
        catch (JsonException ex)
        {
            LogSession($"Discovery: JSON deserialization FAILED ({ex.GetType().Name}: {ex.Message}) — see raw preview above; a double-encoded string (the whole result wrapped in an extra pair of quotes) is the classic cause.");
            return (new Dictionary<AdminCapability, string>(), null);
        }
        if (parsed is null)
        {
            LogSession("Discovery: deserialized to null (raw result was the JSON literal \"null\")");
            return (new Dictionary<AdminCapability, string>(), null);
        }

        // Logs how many URLs remained at each filter stage.
        LogSession($"Discovery filter funnel: totalDocumentScripts={parsed.TotalDocumentScripts} totalPerformanceResources={parsed.TotalPerformanceResources} totalCombinedUrls={parsed.TotalCombinedUrls} totalAfterFilter={parsed.TotalAfterFilter}");
        foreach (var fetchEntry in parsed.FetchLog)
        {
            // A null TextLength prints a placeholder instead of an empty value.
            LogSession($"Fetch[{fetchEntry.Url}] ok={fetchEntry.Ok} status={fetchEntry.Status} contentType={Describe(fetchEntry.ContentType)} textLength={fetchEntry.TextLength?.ToString() ?? "(fetch failed before body read)"}");
        }

        var resolved = new Dictionary<AdminCapability, string>();
        // Checks every capability in ActionNames. Names missing from PerAction stay unresolved.
        foreach (var (capability, actionName) in AdminCapabilityNames.ActionNames)
        {
            if (parsed.PerAction.TryGetValue(actionName, out var entry))
            {
                // Keeps only plausible hashes, then distinct ones. For example, [A, A, junk]
                // leaves [A], which resolves; [A, B] leaves two, which resolves nothing.
                var distinct = entry.Hashes
                    .Where(AldaDexAdminDiscovery.IsPlausibleActionHash)
                    .Distinct()
                    .ToList();
                if (distinct.Count == 1)
                {
                    resolved[capability] = distinct[0];
                }
            }
        }

        // The parsed report is returned even when nothing resolved, so LogDiscoveryReport can
        // explain why.
        return (resolved, parsed);
    }

    // Logs each action's resolution outcome and returns a per-action
    // reason. Log lines use these literal labels:
    //   Location check / Scripts scanned / Name found /
    //   Reference expression found / Capability / Reason
    private static IReadOnlyDictionary<AdminCapability, string> LogDiscoveryReport(
        DiscoveryReport? report,
        IReadOnlyDictionary<AdminCapability, string> resolved)
    {
        // A null `report` means the script never produced a parseable
        // result — every action failed the same way, so stamp that into
        // the reason text.
        if (report is null)
        {
            LogSession("Discovery: script execution failed or returned an unparseable result");
            // Every capability gets the same reason text.
            return AdminCapabilityNames.ActionNames.Keys.ToDictionary(
                c => c, _ => "discovery script failed to execute or returned an unparseable result");
        }

        LogSession($"Discovery: readyState={report.ReadyState} title={Describe(report.Title)} urlsScanned={report.UrlsScanned} scriptsScanned={report.ScriptsScanned} attempts={report.Attempts} scanErrorsCount={report.ScanErrorsCount}");
        foreach (var err in report.ScanErrorsSample)
        {
            LogSession($"Discovery scan error: {err}");
        }

        var reasons = new Dictionary<AdminCapability, string>();
        foreach (var (capability, actionName) in AdminCapabilityNames.ActionNames)
        {
            // The bool result is ignored; a missing entry leaves entry null, which the
            // null-conditional reads below handle.
            report.PerAction.TryGetValue(actionName, out var entry);
            bool nameFound = entry?.NameFoundInAnyScript == true;
            // Uses the same plausibility filter and Distinct as the resolver, so the counts here
            // match how resolution was decided.
            var plausibleHashes = (entry?.Hashes ?? [])
                .Where(AldaDexAdminDiscovery.IsPlausibleActionHash)
                .Distinct()
                .ToList();
            // Taken from the resolved map, not worked out again.
            bool referenceFound = resolved.ContainsKey(capability);
            bool ambiguous = plausibleHashes.Count > 1;

            // First eight characters of the first plausible hash plus "…". A shorter hash is kept
            // whole, so "abc" becomes "abc…".
            string fingerprint = plausibleHashes.Count > 0
                ? plausibleHashes[0][..Math.Min(8, plausibleHashes[0].Length)] + "…"
                : "(none)";

            // The classification is used only in the log line.
            var state = ClassifyCapability(capability, actionName, resolved, report);
            string reason;
            // Order matters: a missing name wins even if hashes exist. Zero or one plausible hash
            // is not ambiguous; two or more are.
            if (!nameFound)
            {
                reason = "action name not found in any scanned bundle";
            }
            else if (!ambiguous)
            {
                // With the name found and not ambiguous, zero plausible hashes leads to the
                // plain-text reason.
                reason = referenceFound
                    ? $"unique server reference resolved (script: {entry?.NameFoundInScriptUrl})"
                    : "name found via plain-text match but no resolvable createServerReference expression";
            }
            else
            {
                reason = $"{plausibleHashes.Count} different hashes resolved for this name — ambiguous, not verified";
            }

            reasons[capability] = reason;
            // "Player page loaded: yes" is fixed text. The reference column shows yes, ambiguous
            // or no.
            LogSession($"Action: {actionName} Player page loaded: yes Scripts scanned: {report.ScriptsScanned} Name found: {(nameFound ? "yes" : "no")} Reference expression found: {(referenceFound ? "yes" : ambiguous ? "ambiguous" : "no")} Capability: {state} Reason: {reason} HashFingerprint: {fingerprint}");
        }

        return reasons;
    }

    // Injected preflight diagnostic (observational only — decides nothing).
    private async Task RunDiagnosticProbesAsync(CancellationToken ct)
    {
        // Catches only the three listed exception types; any other type propagates out of the
        // probe run.
        async Task ProbeAsync(string label, string expression)
        {
            try
            {
                string? raw = await _executeAsyncScript(
                    BuildDiagnosticProbeScript(label, expression),
                    label,
                    ct);
                // A null result is logged as "(no result)", and long values are cut to 1500
                // characters.
                LogSession($"DiagProbe[{label}]: {Truncate(raw ?? "(no result)", 1500)}");
            }
            catch (Exception ex) when (ex is AggregateException or InvalidOperationException or OperationCanceledException)
            {
                LogSession($"DiagProbe[{label}] threw: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Probes run one after another in this order. A caught failure in one does not stop the
        // ones after it.
        await ProbeAsync("1+1", "1 + 1");
        await ProbeAsync("location.href", "location.href");
        await ProbeAsync("document.readyState", "document.readyState");
        await ProbeAsync("document.title", "document.title");
        await ProbeAsync("document.scripts.length", "document.scripts.length");
        await ProbeAsync(
            "performance.resources.length",
            "performance.getEntriesByType('resource').length");
        await ProbeAsync("outerHTML.length", "document.documentElement.outerHTML.length");
    }

    // Evaluates one fixed diagnostic expression in the page and reports its value through the
    // discovery channel, with the probe's label as correlation id.
    private static string BuildDiagnosticProbeScript(string label, string expression) => $@"(async () => {{
  const __correlationId = {JsonSerializer.Serialize(label)};
  try {{
    const value = ({expression});
    window.chrome.webview.postMessage({{ type: 'alvefen-admin-discovery-result', correlationId: __correlationId, payload: {{ label: __correlationId, value: String(value) }} }});
  }} catch (e) {{
    try {{
      window.chrome.webview.postMessage({{ type: 'alvefen-admin-discovery-result', correlationId: __correlationId, error: String(e && e.message || e) }});
    }} catch (e2) {{ /* postMessage itself unavailable — caller will time out */ }}
  }}
}})()";

    /// <summary>
    /// Null or empty input gives "(empty)". With max 4, a 10-character value becomes its first 4
    /// characters plus "…(+6 more chars)".
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        string.IsNullOrEmpty(value)
            ? "(empty)"
            : value.Length <= maxLength
                ? value
                : $"{value[..maxLength]}…(+{value.Length - maxLength} more chars)";

    /// <summary>
    /// Sends one server action through a fetch inside the page and turns the response into an
    /// AdminActionResult.
    /// </summary>
    private async Task<AdminActionResult> ExecuteHashAsync(string actionName, string hash, object?[] args, CancellationToken ct, string? targetUrl = null)
    {
        // Re-checked at the real action-dispatch point, on the action
        // name, not on which route was loaded.
        if (!AuthorizedToSend(actionName))
        {
            // Logged and refused before any script is built or run.
            LogSession($"Action: {actionName} NOT SENT — current AldaDex access does not allow it");
            // The same code as a per-ticket denial, so NormalizePermissionRejection and the audit
            // treat both alike.
            return AdminActionResult.Failed("permission_denied");
        }

        // A fresh id that matches this send to its posted result; it is separate from the audit
        // correlation id.
        string correlationId = Guid.NewGuid().ToString("N");
        // JSON serialization makes these valid JavaScript string literals, with quotes and
        // backslashes escaped.
        var correlationIdLiteral = JsonSerializer.Serialize(correlationId);
        var hashLiteral = JsonSerializer.Serialize(hash);
        string serializedArgs = AldaDexAdminArgs.SerializeActionArgs(args);
        // Injected as a JSON string literal, so the already-serialized
        // argument text reaches the request body unchanged.
        var serializedArgsLiteral = JsonSerializer.Serialize(serializedArgs);

        // Logs at most 500 characters of the arguments and only the first eight characters of the
        // hash.
        LogSession($"Action: {actionName} args={Truncate(serializedArgs, 500)} hashFingerprint={hash[..Math.Min(hash.Length, 8)]}…");

        // POSTs the argument text to the target with the hash in the Next-Action header and
        // same-origin credentials, then posts the status and body under the write-result type; a
        // thrown error is posted instead.
        string script = $$"""
            (async () => {
              const __correlationId = {{correlationIdLiteral}};
              try {
                const __target = {{TargetExpression(targetUrl)}};
                const res = await fetch(__target, {
                  method: 'POST',
                  headers: { 'Next-Action': {{hashLiteral}}, 'Content-Type': 'text/plain;charset=UTF-8', 'Accept': 'text/x-component' },
                  body: {{serializedArgsLiteral}},
                  credentials: 'same-origin'
                });
                const text = await res.text();
                window.chrome.webview.postMessage({ type: 'alvefen-admin-write-result', correlationId: __correlationId, payload: { httpOk: res.ok, httpStatus: res.status, body: text } });
              } catch (e) {
                try {
                  window.chrome.webview.postMessage({ type: 'alvefen-admin-write-result', correlationId: __correlationId, error: String(e && e.message || e) });
                } catch (e2) { /* postMessage itself unavailable — caller will time out */ }
              }
            })()
            """;

        // The script call and the response parsing share this try, so an exception from either
        // becomes unexpected_response.
        try
        {
            string? json = await _executeAsyncScript(script, correlationId, ct);
            if (json is null)
            {
                // The script's own catch also couldn't reach the host
                // (e.g. window.chrome.webview unavailable), or the call
                // timed out or the script reported an error.
                LogSession($"ExecuteHashAsync [{correlationId}]: no result message received (timeout, WebView not ready, or the script reported an error)");
                return AdminActionResult.Failed("unexpected_response");
            }

            using var doc = JsonDocument.Parse(json);
            // httpOk is true only for a JSON true. A missing httpStatus becomes 0, and a
            // non-numeric status throws into the catch.
            bool httpOk = doc.RootElement.TryGetProperty("httpOk", out var httpOkEl) && httpOkEl.ValueKind == JsonValueKind.True;
            int httpStatus = doc.RootElement.TryGetProperty("httpStatus", out var httpStatusEl) ? httpStatusEl.GetInt32() : 0;
            // A missing or non-string body becomes "", and that empty text goes on to the line
            // extractor.
            string responseBody = doc.RootElement.TryGetProperty("body", out var bodyEl) && bodyEl.ValueKind == JsonValueKind.String
                ? bodyEl.GetString() ?? ""
                : "";
            // The result line is taken from the body, then ParseActionResult combines it with the
            // HTTP flag and status to decide success.
            var line = AldaDexAdminResponseParser.ExtractActionResultLine(responseBody);
            var parsed = AldaDexAdminResponseParser.ParseActionResult(httpOk, httpStatus, line);
            LogSession($"Action: {actionName} httpOk={httpOk} httpStatus={httpStatus} resultLine={Describe(line)} parsedSuccess={parsed.Success} parsedError={Describe(parsed.ErrorCode)}");
            return parsed;
        }
        catch (Exception ex)
        {
            LogSession($"Action: {actionName} response parsing THREW {ex.GetType().Name}: {ex.Message}");
            // A parse or script exception is reported as unexpected_response, the same code as a
            // missing result.
            return AdminActionResult.Failed("unexpected_response");
        }
    }
}
