/*
 * Runs admin reads and writes through a hosted browser page that is signed in to the admin site.
 * ExecuteHashMultipartAsync builds a script that POSTs a multipart form with a server-action hash
 * header. The page then posts the response back under a correlation id, and the response is parsed
 * into an AdminActionResult. The higher-level writes (price tiers, garage dinos, messages,
 * weather, member admin) go through ExecuteServerAsyncCore with a prepare delegate. Most prepare
 * delegates re-read live page state and validate against it, then return either an argument array
 * or an error code. Parsed page states are cached under a key built from the expected server id,
 * the page key and the result type. EnsureAldaDexOriginAsync navigates the page onto the site
 * under a navigation gate when it is not already there.
 */
using System.Diagnostics;
using System.Text.Json;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    /// <summary>
    /// Executes a server action by POSTing a <c>FormData</c> multipart body to its
    /// <c>Next-Action</c> hash from within the logged-in AldaDex session. The request is
    /// bracketed with a correlation id so the script bridge can find the response.
    /// </summary>
    private async Task<AdminActionResult> ExecuteHashMultipartAsync(
        string actionName,
        string hash,
        string serverId,
        string ticketId,
        string body,
        bool isInternal,
        CancellationToken ct,
        string? targetUrl = null
    )
    {
        // The permission check comes before any script is built, so a refused action never reaches
        // the page and no correlation id is created.
        if (!AuthorizedToSend(actionName))
        {
            LogSession($"Action: {actionName} NOT SENT — current AldaDex access does not allow it");
            return AdminActionResult.Failed("permission_denied");
        }

        // The "N" format gives 32 hex digits without hyphens. A fresh id per call lets the script
        // bridge match this request's result message and ignore results from other concurrent
        // actions.
        var correlationId = Guid.NewGuid().ToString("N");
        // Each value is JSON-serialized so it enters the script source as an escaped string
        // literal, not raw text. Quotes or line breaks in the body stay inside the literal.
        var correlationLit = JsonSerializer.Serialize(correlationId);
        var hashLit = JsonSerializer.Serialize(hash);
        var bodyLit = JsonSerializer.Serialize(body);
        // This is serialized twice. The inner call produces array text, and the outer call turns
        // that text into a string literal, so form field '0' carries JSON text rather than a
        // script array. For example, serverId "s1" and ticketId "t9" give the inner text
        // ["s1","t9","$K1"], which the outer call then quotes and escapes.
        var serverRefLit = JsonSerializer.Serialize(
            JsonSerializer.Serialize(new object[] { serverId, ticketId, "$K1" })
        );

        // Only the body length and at most the first 8 characters of the hash are logged. Math.Min
        // keeps the slice valid for a hash shorter than 8 characters; a 5-character hash is logged
        // whole.
        LogSession(
            $"Action: {actionName} ticketId={ticketId} isInternal={isInternal} bodyLength={body.Length} hashFingerprint={hash[..Math.Min(8, hash.Length)]}…"
        );
        // The script is an async IIFE. On success it posts httpOk, the status and the response
        // text. On any throw it posts an error field under the same correlation id. When
        // isInternal is false, the flag line is left empty and the '_1_internal' field is absent.
        var script =
            "(async () => {\r\n"
            + $"  const __correlationId = {correlationLit};\r\n"
            + "  try {\r\n"
            + $"    const __target = {TargetExpression(targetUrl)};\r\n"
            + "    const form = new FormData();\r\n"
            + $"    form.append('_1_body', {bodyLit});\r\n"
            + "    " + (isInternal ? "form.append('_1_internal', '1');" : "") + "\r\n"
            + $"    form.append('0', {serverRefLit});\r\n"
            + "    const res = await fetch(__target, {\r\n"
            + $"      method: 'POST',\r\n"
            + $"      headers: {{ 'Next-Action': {hashLit}, 'Accept': 'text/x-component' }},\r\n"
            + "      body: form,\r\n"
            + "      credentials: 'same-origin'\r\n"
            + "    });\r\n"
            + "    const text = await res.text();\r\n"
            + $"    window.chrome.webview.postMessage({{ type: 'alvefen-admin-write-result', correlationId: __correlationId, payload: {{ httpOk: res.ok, httpStatus: res.status, body: text }} }});\r\n"
            + "  } catch (e) {\r\n"
            + "    try {\r\n"
            + "      window.chrome.webview.postMessage({ type: 'alvefen-admin-write-result', correlationId: __correlationId, error: String(e && e.message || e) });\r\n"
            + "    } catch (e2) { /* postMessage itself unavailable — caller will time out */ }\r\n"
            + "  }\r\n"
            + "})()";

        try
        {
            // A null result is mapped straight to unexpected_response without attempting to parse
            // anything.
            var raw = await _executeAsyncScript(script, correlationId, ct);
            if (raw == null)
            {
                LogSession(
                    $"ExecuteHashMultipartAsync [{correlationId}]: no result message received (timeout, WebView not ready, or the script reported an error)"
                );
                return AdminActionResult.Failed("unexpected_response");
            }

            // Missing fields get defaults: no httpOk or a non-true value counts as false, no
            // httpStatus gives 0, and a non-string body gives an empty string. Malformed JSON or a
            // non-integer status throws and lands in the catch below.
            using var doc = JsonDocument.Parse(raw);
            var httpOk =
                doc.RootElement.TryGetProperty("httpOk", out var okEl)
                && okEl.ValueKind == JsonValueKind.True;
            var httpStatus = doc.RootElement.TryGetProperty("httpStatus", out var statusEl)
                ? statusEl.GetInt32()
                : 0;
            var rawBody =
                doc.RootElement.TryGetProperty("body", out var bodyEl)
                && bodyEl.ValueKind == JsonValueKind.String
                    ? bodyEl.GetString() ?? string.Empty
                    : string.Empty;

            // The action's result line is extracted from the raw response text first. It is then
            // judged together with the HTTP outcome, so a 200 response can still parse as a
            // failure.
            var resultLine = AldaDexAdminResponseParser.ExtractActionResultLine(rawBody);
            var result = AldaDexAdminResponseParser.ParseActionResult(
                httpOk,
                httpStatus,
                resultLine
            );
            LogSession(
                $"Action: {actionName} httpOk={httpOk} httpStatus={httpStatus} resultLine={Describe(resultLine)} parsedSuccess={result.Success} parsedError={Describe(result.ErrorCode)}"
            );
            return result;
        }
        catch (Exception ex)
        {
            // Every exception ends here and becomes unexpected_response, including an
            // OperationCanceledException raised by the awaited script call when ct is cancelled.
            LogSession(
                $"Action: {actionName} response parsing THREW {ex.GetType().Name}: {ex.Message}"
            );
            return AdminActionResult.Failed("unexpected_response");
        }
    }

    /// <summary>
    /// whitelistJson is pasted into the script as source code, so it must be a valid JSON array of
    /// action names; only correlationId is serialized here. The script posts one discovery-result
    /// message. It carries per-name findings and diagnostic counts, at most five error samples and
    /// at most five fetch records. If anything throws, it posts an error field instead.
    /// </summary>
    private static string BuildDiscoveryScript(string whitelistJson, string correlationId)
    {
        // The script first polls every 100 ms, for up to 3 s, until the document is complete. It
        // then scans repeatedly until a 4 s deadline, pausing 500 ms between attempts. Hashes
        // accumulate across attempts, and allResolved counts distinct values, so the same hash
        // found twice still resolves a name. Two different hashes for one name keep it unresolved
        // until the deadline. The regex's lastIndex is reset before each text because the global
        // regex object is reused across texts.
        return "(async () => {\r\n"
            + $"  const __correlationId = {JsonSerializer.Serialize(correlationId)};\r\n"
            + "  try {\r\n"
            + $"  const whitelist = {whitelistJson};\r\n"
            + "  const perAction = {};\r\n"
            + "  for (const n of whitelist) perAction[n] = { nameFoundInAnyScript: false, nameFoundInScriptUrl: null, hashes: [] };\r\n"
            + "\r\n"
            + "  const waitForReady = async () => {\r\n"
            + "    const start = Date.now();\r\n"
            + "    while (document.readyState !== 'complete' && Date.now() - start < 3000) {\r\n"
            + "      await new Promise(function (r) { setTimeout(r, 100); });\r\n"
            + "    }\r\n"
            + "  };\r\n"
            + "  await waitForReady();\r\n"
            + "\r\n"
            + "  // Item 7/9: funnel counts, overwritten (not accumulated) on each collectUrls() call — the\r\n"
            + "  // LAST attempt's counts are what gets returned, which is what matters for diagnosing \"why\r\n"
            + "  // did we end up with 0\". Item 8: filtering uses real URL parsing (new URL(...).pathname),\r\n"
            + "  // never a bare substring/regex guess at what a Next.js chunk path looks like — same-origin\r\n"
            + "  // is checked on the ORIGIN only (never narrowed to any specific path prefix like\r\n"
            + "  // \"/dashboard/...\" — item 9's explicit warning against that mistake).\r\n"
            + "  let totalDocumentScripts = 0, totalPerformanceResources = 0, totalCombinedUrls = 0, totalAfterFilter = 0;\r\n"
            + "  const collectUrls = () => {\r\n"
            + "    const domScripts = Array.from(document.scripts);\r\n"
            + "    totalDocumentScripts = domScripts.length;\r\n"
            + "    const fromDom = domScripts.map(function (s) { return s.src; }).filter(Boolean);\r\n"
            + "    const perfResources = performance.getEntriesByType('resource');\r\n"
            + "    totalPerformanceResources = perfResources.length;\r\n"
            + "    const fromPerf = perfResources.map(function (e) { return e.name; });\r\n"
            + "    const all = fromDom.concat(fromPerf);\r\n"
            + "    const combined = Array.from(new Set(all));\r\n"
            + "    totalCombinedUrls = combined.length;\r\n"
            + "    const accepted = [];\r\n"
            + "    for (const u of combined) {\r\n"
            + "      try {\r\n"
            + "        const parsed = new URL(u, location.href);\r\n"
            + "        if (parsed.origin === location.origin && parsed.pathname.toLowerCase().endsWith('.js')) accepted.push(u);\r\n"
            + "      } catch (e) { /* ignore unparsable url */ }\r\n"
            + "    }\r\n"
            + "    totalAfterFilter = accepted.length;\r\n"
            + "    return accepted;\r\n"
            + "  };\r\n"
            + "\r\n"
            + "  const refRe = /createServerReference\\)?\\(\\s*\"([0-9a-f]{20,64})\"\\s*,[^,]+,\\s*void\\s*\\(?\\s*0\\s*\\)?\\s*,[^,]+,\\s*\"([A-Za-z0-9_]+)\"\\s*\\)/g;\r\n"
            + "  const scanErrors = [];\r\n"
            + "  let scriptsScanned = 0;\r\n"
            + "  let urlsScannedLast = 0;\r\n"
            + "\r\n"
            + "  const allResolved = () => whitelist.every(function (n) {\r\n"
            + "    return Array.from(new Set(perAction[n].hashes)).length === 1;\r\n"
            + "  });\r\n"
            + "\r\n"
            + "  const scanText = (text, sourceLabel) => {\r\n"
            + "    scriptsScanned++;\r\n"
            + "    for (const name of whitelist) {\r\n"
            + "      if (text.indexOf('\"' + name + '\"') !== -1) {\r\n"
            + "        perAction[name].nameFoundInAnyScript = true;\r\n"
            + "        if (!perAction[name].nameFoundInScriptUrl) perAction[name].nameFoundInScriptUrl = sourceLabel;\r\n"
            + "      }\r\n"
            + "    }\r\n"
            + "    refRe.lastIndex = 0;\r\n"
            + "    let mm;\r\n"
            + "    while ((mm = refRe.exec(text))) {\r\n"
            + "      const hash = mm[1];\r\n"
            + "      const name = mm[2];\r\n"
            + "      if (perAction[name]) {\r\n"
            + "        perAction[name].nameFoundInAnyScript = true;\r\n"
            + "        if (!perAction[name].nameFoundInScriptUrl) perAction[name].nameFoundInScriptUrl = sourceLabel;\r\n"
            + "        perAction[name].hashes.push(hash);\r\n"
            + "      }\r\n"
            + "    }\r\n"
            + "  };\r\n"
            + "\r\n"
            + "  const fetchLog = [];\r\n"
            + "  const scanOnce = async () => {\r\n"
            + "    // Item 11 fallback: inline scripts (no .src) and the document's own HTML/bootstrap state\r\n"
            + "    // never need a network fetch — scan them directly, every attempt, at near-zero cost.\r\n"
            + "    try {\r\n"
            + "      for (const s of Array.from(document.scripts)) {\r\n"
            + "        if (!s.src && s.textContent) scanText(s.textContent, '(inline script)');\r\n"
            + "      }\r\n"
            + "      if (document.documentElement && document.documentElement.innerHTML) {\r\n"
            + "        scanText(document.documentElement.innerHTML, '(document HTML)');\r\n"
            + "      }\r\n"
            + "    } catch (e) { /* best-effort fallback only */ }\r\n"
            + "\r\n"
            + "    const urls = collectUrls();\r\n"
            + "    urlsScannedLast = urls.length;\r\n"
            + "    for (const url of urls) {\r\n"
            + "      try {\r\n"
            + "        const res = await fetch(url, { credentials: 'omit' });\r\n"
            + "        if (fetchLog.length < 5) {\r\n"
            + "          fetchLog.push({ url: url, ok: res.ok, status: res.status, contentType: res.headers.get('content-type') });\r\n"
            + "        }\r\n"
            + "        if (!res.ok) { scanErrors.push(url + ' -> HTTP ' + res.status); continue; }\r\n"
            + "        const text = await res.text();\r\n"
            + "        if (fetchLog.length <= 5) {\r\n"
            + "          const last = fetchLog[fetchLog.length - 1];\r\n"
            + "          if (last && last.url === url) last.textLength = text.length;\r\n"
            + "        }\r\n"
            + "        scanText(text, url);\r\n"
            + "      } catch (e) {\r\n"
            + "        scanErrors.push(url + ' -> ' + String(e && e.message || e));\r\n"
            + "      }\r\n"
            + "    }\r\n"
            + "  };\r\n"
            + "\r\n"
            // Bounded retry/wait window (ends when every action's hash set is unambiguous, or the
            // deadline is hit) instead of a single immediate scan.
            + "  let attempts = 0;\r\n"
            + "  const deadline = Date.now() + 4000;\r\n"
            + "  while (Date.now() < deadline) {\r\n"
            + "    attempts++;\r\n"
            + "    await scanOnce();\r\n"
            + "    if (allResolved()) break;\r\n"
            + "    if (Date.now() >= deadline) break;\r\n"
            + "    await new Promise(function (r) { setTimeout(r, 500); });\r\n"
            + "  }\r\n"
            + "\r\n"
            + "  window.chrome.webview.postMessage({\r\n"
            + "    type: 'alvefen-admin-discovery-result',\r\n"
            + "    correlationId: __correlationId,\r\n"
            + "    payload: {\r\n"
            + "      readyState: document.readyState,\r\n"
            + "      title: document.title,\r\n"
            + "      totalDocumentScripts: totalDocumentScripts,\r\n"
            + "      totalPerformanceResources: totalPerformanceResources,\r\n"
            + "      totalCombinedUrls: totalCombinedUrls,\r\n"
            + "      totalAfterFilter: totalAfterFilter,\r\n"
            + "      urlsScanned: urlsScannedLast,\r\n"
            + "      scriptsScanned: scriptsScanned,\r\n"
            + "      scanErrorsCount: scanErrors.length,\r\n"
            + "      scanErrorsSample: scanErrors.slice(0, 5),\r\n"
            + "      fetchLog: fetchLog,\r\n"
            + "      attempts: attempts,\r\n"
            + "      perAction: perAction\r\n"
            + "    }\r\n"
            + "  });\r\n"
            + "  } catch (e) {\r\n"
            + "    try {\r\n"
            + "      window.chrome.webview.postMessage({ type: 'alvefen-admin-discovery-result', correlationId: __correlationId, error: String(e && e.message || e) });\r\n"
            + "    } catch (e2) { /* postMessage itself unavailable — caller will time out */ }\r\n"
            + "  }\r\n"
            + "})()";
    }

    /// <summary>
    /// Reads the live AldaDex Admin Growth Shop and Carcass configuration over the logged-in
    /// session. The two reads are independent: a failure of one leaves the other intact (both
    /// steps always run, never short-circuit).
    /// </summary>
    public async Task<(GrowthShopMirrorDto Growth, CarcassMirrorDto Carcass)> ReadExtrasShopAsync(
        CancellationToken ct = default
    )
    {
        // The two page reads run one after the other. A failure of the first does not stop the
        // second. Both error codes are dropped, and only the two parsed states are returned.
        var growthResult = await ReadServerPageAsync(
            "growth-shop",
            "",
            p => ExtrasPageParsers.ParseGrowthShop(p.FindComponentPropsJson("GrowthShopManager")),
            ct
        );
        var carcassResult = await ReadServerPageAsync(
            "carcass",
            "",
            p => ExtrasPageParsers.ParseCarcass(p.FindComponentPropsJson("CarcassManager")),
            ct
        );
        return (growthResult.State, carcassResult.State);
    }

    // ---- Price tiers --------------------------------------------------------------------

    private static (
        string Route,
        string Component,
        AdminCapability Capability
    ) ExtrasTierRoute(ExtrasOfferKind kind) =>
        kind == ExtrasOfferKind.Carcass
            ? ("carcass", "CarcassManager", AdminCapability.SetCarcassDrop)
            : ("growth-shop", "GrowthShopManager", AdminCapability.SetGrowthShop);

    /// <summary>
    /// Every kind other than Carcass maps to the growth-shop page. The capability from the route is
    /// not needed for a read and is discarded.
    /// </summary>
    public Task<(ExtrasConfigSnapshot? Snapshot, string? ErrorCode)> ReadExtrasConfigSnapshotAsync(
        ExtrasOfferKind kind,
        CancellationToken ct = default
    )
    {
        var (route, component, _) = ExtrasTierRoute(kind);
        return ReadServerPageAsync(
            route,
            string.Empty,
            payload => ExtrasConfigSnapshot.From(kind, payload.FindComponentProps(component)),
            ct
        );
    }

    /// <summary>
    /// A plan that changes nothing returns NotWritten with validation_failed before any network
    /// work. Otherwise the write goes through ExecuteServerAsyncCore with "offers" as the field
    /// list and a label built from the base offer id, and a re-read afterwards classifies the
    /// outcome.
    /// </summary>
    public async Task<ExtrasTierWriteResult> ApplyExtrasPriceTiersAsync(
        ExtrasTierPlan plan,
        CancellationToken ct = default
    )
    {
        if (!plan.ChangesAldaDex)
            return new ExtrasTierWriteResult(
                ExtrasTierWriteOutcome.NotWritten,
                "validation_failed",
                null
            );
        // The capability that authorizes the write follows the plan's kind: Carcass uses
        // SetCarcassDrop, and every other kind uses SetGrowthShop.
        var (_, _, capability) = ExtrasTierRoute(plan.Kind);
        // Fail-closed re-read immediately BEFORE the POST: a failed read or a configuration
        // that moved since aborts without writing stale data.
        var result = await ExecuteServerAsyncCore(
            capability,
            (serverId, token) => PrepareAsync(plan, serverId, token),
            ["offers"],
            ct,
            $"extras-tiers:{plan.BaseOfferId}"
        );
        // The same constant is returned by PrepareAsync and compared against the result below,
        // which is how a drifted configuration is told apart from other errors.
        const string drifted = "config_changed";
        async Task<(object?[]? Args, string? Error)> PrepareAsync(
            ExtrasTierPlan plan,
            string serverId,
            CancellationToken token
        )
        {
            // A failed live read returns MissingRead. A live configuration that no longer matches
            // the plan's starting point returns the drift code. Otherwise the arguments are the
            // server id and a DeepClone of the planned result.
            var live = await ReadExtrasConfigSnapshotAsync(plan.Kind, token);
            if (live.Snapshot == null)
                return MissingRead;
            return !ExtrasPriceTierPlanner.Unchanged(plan, live.Snapshot.Config)
                ? ((object?[]?)null, drifted)
                : (new object?[] { serverId, plan.Result.DeepClone() }, (string?)null);
        }

        // A drift is reported as ConfigChanged with no snapshot, and no post-write re-read is
        // done.
        if (result.ErrorCode == drifted)
            return new ExtrasTierWriteResult(
                ExtrasTierWriteOutcome.ConfigChanged,
                result.ErrorCode,
                null
            );
        // Only a POST that never left returns NotWritten instantly; every OTHER non-success
        // falls through to the re-read, which decides Unknown (ambiguous) or NotWritten
        // (running AldaDex still holds the prior configuration).
        if (
            !result.Success
            && result.ErrorCode != null
            && NotSentCodes.Contains(result.ErrorCode)
        )
            return new ExtrasTierWriteResult(
                ExtrasTierWriteOutcome.NotWritten,
                result.ErrorCode,
                null
            );
        // The re-read runs for a successful answer and for every error code outside NotSentCodes,
        // so the live configuration decides the outcome.
        var reread = await ReadExtrasConfigSnapshotAsync(plan.Kind, ct);
        LogSession(
            $"ExtrasTiers: base={plan.BaseOfferId} answerOk={result.Success} answer={Describe(result.ErrorCode)} reread={(reread.Snapshot == null ? "failed" : "ok")}"
        );
        // If the re-read matches the plan, the outcome is Written, and a non-success error code is
        // kept. For example, an unexpected_response answer followed by a matching re-read yields
        // Written plus that code. A failed answer with the prior configuration still in place is
        // NotWritten. Everything else is Unknown, including a failed re-read, or a success answer
        // whose re-read matches neither the plan nor the prior state.
        return reread.Snapshot != null
            && ExtrasPriceTierPlanner.Verify(plan, reread.Snapshot.Config)
            ? new ExtrasTierWriteResult(
                ExtrasTierWriteOutcome.Written,
                result.Success ? null : result.ErrorCode,
                reread.Snapshot
            )
            : !result.Success
            && reread.Snapshot != null
            && ExtrasPriceTierPlanner.StillAsBefore(plan, reread.Snapshot.Config)
                ? new ExtrasTierWriteResult(
                    ExtrasTierWriteOutcome.NotWritten,
                    result.ErrorCode,
                    reread.Snapshot
                )
                : new ExtrasTierWriteResult(
                    ExtrasTierWriteOutcome.Unknown,
                    result.ErrorCode,
                    reread.Snapshot
                );
    }

    // ---- Garage & messages ---------------------------------------------------------------

    /// <summary>Reads the live Garage Limits tab.</summary>
    public async Task<(MirrorGarageLimitsDto? Limits, string? ErrorCode)> ReadGarageLimitsAsync(
        CancellationToken ct = default
    ) =>
        await ReadServerPageAsync(
            "garage",
            // The Garage Limits tab (?tab=limits), not the default Overview.
            "?tab=limits",
            AldaDexGarageLimitsParser.Parse,
            ct
        );

    /// <summary>Resolves ONE player's live Garage state from the Garage page. The query is the
    /// validated SteamID — never interpolated from free text into the URL.</summary>
    public async Task<(GarageAdminState? State, string? ErrorCode)> ReadGarageAdminStateAsync(
        string steamId,
        CancellationToken ct = default
    )
    {
        // The id is checked before it is placed in the query string. A rejected id returns
        // target_invalid without any page read.
        if (!AldaDexGarageMessagesParsers.IsSteamId(steamId))
            return (null, "target_invalid");
        return await ReadServerPageAsync(
            "garage",
            $"?q={steamId}",
            payload => AldaDexGarageMessagesParsers.ParseGarage(payload, steamId),
            ct
        );
    }

    /// <summary>
    /// The prepare step re-reads the player's garage and looks up the dino by id. A failed read, a
    /// null state or a missing dino all give MissingRead. The edit is then validated against the
    /// live dino before the arguments are built. The fields actually set are reported as the field
    /// list, and the target label is player/dino.
    /// </summary>
    public async Task<AdminActionResult> EditGarageDinoAsync(
        string steamId,
        string dinoId,
        GarageDinoEdit edit,
        CancellationToken ct = default
    ) =>
        await ExecuteServerAsyncCore(
            AdminCapability.EditGarageDino,
            async (serverId, token) =>
            {
                // The null-conditional chain makes live null when the read fails, so the next line
                // needs only one null check.
                var live = (await ReadGarageAdminStateAsync(steamId, token)).State?.Dinos
                    .FirstOrDefault(d => d.Id == dinoId);
                return live is null
                    ? MissingRead
                    : AdminEditRules.ValidateGarageEdit(edit, live) is not null
                        ? (null, "validation_failed")
                        : Built(AldaDexAdminArgs.TryBuildEditGarageDinoArgs(
                                serverId,
                                dinoId,
                                edit,
                                out var args
                            ), args);
            },
            GarageEditFields(edit),
            ct,
            $"{steamId}/{dinoId}"
        );

    /// <summary>Sets the four mutation groups and the elder type of one Garage dino; every value must
    /// come from the mutation catalogue.</summary>
    public Task<AdminActionResult> EditGarageDinoMutationsAsync(
        string steamId,
        string dinoId,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string elderType,
        CancellationToken ct = default
    ) =>
        ExecuteServerAsync(
            AdminCapability.EditGarageDinoMutations,
            serverId => ValidMutationCatalog.Count > 0
                        && AldaDexMutationCatalog.AreValidGroups(ValidMutationCatalog, new[] { active, parent, elderA, elderB })
                        && AldaDexAdminArgs.TryBuildEditGarageDinoMutationsArgs(serverId, dinoId, active, parent, elderA, elderB, elderType, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "active", "parent", "elderA", "elderB", "elderType" },
            ct,
            $"{steamId}/{dinoId}"
        );

    /// <summary>
    /// Names of the dino fields an edit sets (growth, health, hunger, thirst).
    /// </summary>
    private static string[] GarageEditFields(GarageDinoEdit edit) =>
        new string?[] { edit.GrowthPercent is null ? null : "growth",
                        edit.Health is null ? null : "health",
                        edit.Hunger is null ? null : "hunger",
                        edit.Thirst is null ? null : "thirst" }
            .OfType<string>().ToArray();

    // ---- Messages -----------------------------------------------------------------------

    /// <summary>Reads the live Messages page.</summary>
    public async Task<(MessagesPageState? State, string? ErrorCode)> ReadMessagesPageStateAsync(
        CancellationToken ct = default
    ) =>
        await ReadServerPageAsync(
            "messages",
            string.Empty,
            AldaDexGarageMessagesParsers.ParseMessages,
            ct
        );

    /// <summary>
    /// Sends one operator message to one-or-many SteamIDs. The SendMessages capability is
    /// checked inside the ExecuteServerAsyncCore unit. Validation precedes the live read, and
    /// recipients must appear in the live candidate list, so a non-existent SteamID is refused
    /// without a send.
    /// </summary>
    public async Task<AdminActionResult> SendMessagesAsync(
        IReadOnlyList<string> steamIds,
        string body,
        CancellationToken ct = default
    ) =>
        await ExecuteServerAsyncCore(
            AdminCapability.SendMessages,
            async (serverId, token) =>
            {
                // Duplicate ids are removed with ordinal comparison, so ["a","a","b"] becomes
                // ["a","b"]. The field list and label passed below still use the count of the list
                // as given.
                var recipients = steamIds
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // Validation runs before the live read, so invalid input costs no request. It sees
                // the untrimmed body, while the arguments get body.Trim().
                if (AdminEditRules.ValidateMessage(recipients, body) is not null)
                    return (null, "validation_failed");
                var live = await ReadMessagesPageStateAsync(token);
                if (live.State is null)
                    return MissingRead;
                // Every recipient must be in the live player list, matched by ordinal comparison.
                // One unknown id rejects the whole send with target_invalid.
                var known = live.State.Players.Select(p => p.SteamId).ToHashSet(StringComparer.Ordinal);
                // Valid AND currently present in the live candidate list — non-existent
                // SteamIDs are refused client-side, no send.
                return !recipients.All(known.Contains)
                    ? ((object[]?)null, "target_invalid")
                    : (AldaDexAdminArgs.BuildSendMessagesArgs(serverId, recipients, body.Trim()), (string?)null);
            },
            ["recipients:" + steamIds.Count, "body"],
            ct,
            steamIds.Count == 1 ? steamIds[0] : $"{steamIds.Count} players"
        );

    /// <summary>Saves the weather cycle settings and its ordered steps in one capability-scoped
    /// server action, after validating them against the live weather presets.</summary>
    public async Task<AdminActionResult> SaveWeatherCycleAsync(
        bool enabled,
        bool loop,
        IReadOnlyList<WeatherStep> steps,
        CancellationToken ct = default
    ) =>
        await ExecuteServerAsyncCore(
            AdminCapability.SetWeatherCycleConfig,
            async (serverId, token) =>
            {
                // The live read comes first because the steps are validated against the presets it
                // returns. A failed read gives MissingRead.
                var live = await ReadWeatherPageStateAsync(token);
                if (live.State is null)
                    return MissingRead;
                if (AdminEditRules.ValidateWeatherCycle(enabled, steps, live.State.Presets)
                    is not null)
                    return (null, "validation_failed");
                // The build result and the out arguments are combined into the (Args, Error) pair
                // that the prepare delegate returns.
                return Built(
                    AldaDexAdminArgs.TryBuildSetWeatherCycleConfigArgs(
                        serverId,
                        enabled,
                        loop,
                        steps,
                        out var args
                    ),
                    args
                );
            },
            ["enabled", "loop", "steps"],
            ct,
            "server"
        );

    public async Task<AdminActionResult> SetMemberIngameAdminAsync(
        string memberId,
        bool enabled,
        CancellationToken ct = default
    )
    {
        // "old" is recorded as "unknown" because this action does no live read. Only the new value
        // is known.
        var details = new Dictionary<string, string> { ["new"] = enabled ? "true" : "false", ["old"] = "unknown" };
        // The prepare step builds its arguments synchronously from the member id and flag alone,
        // without using serverId, and wraps them in a completed task.
        return await ExecuteServerAsyncCore(
            AdminCapability.SetMemberIngameAdmin,
            (serverId, token) => Task.FromResult(Built(
                AldaDexAdminArgs.BuildMemberIngameAdminArgs(memberId, enabled)
            )),
            ["ingameAdmin"],
            ct,
            $"member:{memberId}",
            details
        );
    }

    /// <summary>
    /// Reads the live Map → world Appearance page for one server slug (<c>/p/{slug}/map</c>).
    /// An invalid slug yields no URL, so nothing is requested.
    /// </summary>
    public async Task<(MirrorMapStyleDto? State, string? ErrorCode)> ReadMapStyleAsync(
        string slug,
        CancellationToken ct = default
    ) =>
        await ReadRouteAsync(
            "map-style",
            MapStyleParser.IsValidSlug(slug)
                ? $"https://aldadex.eu/p/{slug}/map"
                : null,
            MapStyleParser.Parse,
            ct
        );

    /// <summary>
    /// Returns the frontend build id currently held in _currentBuildId.
    /// </summary>
    public string? CurrentFrontendBuildId => _currentBuildId;

    /// <summary>
    /// ToList returns a new list, so callers get a snapshot ordered newest first that later samples
    /// do not change.
    /// </summary>
    public IReadOnlyList<AdminPerfSample> RecentPerformance => _perf.ToList();

    /// <summary>
    /// Samples are added at the front and trimmed from the back, so the list keeps the 80 newest.
    /// The 81st sample pushes out the oldest.
    /// </summary>
    private void RecordPerf(AdminPerfSample sample)
    {
        _perf.AddFirst(sample);
        while (_perf.Count > 80)
            _perf.RemoveLast();
        LogSession($"Perf: {sample}");
    }

    /// <summary>
    /// The key has the form serverId|pageKey|TypeName. The same page parsed into two result types
    /// is cached twice, and a different expected server id never reuses another server's entries.
    /// </summary>
    private string PageStateKey<T>(string pageKey) =>
        $"{_getExpectedAldaDexServerId()}|{pageKey}|{typeof(T).Name}";

    /// <summary>
    /// Server-change invalidation runs before the lookup. A hit whose stored value is not a T is
    /// reported as (null, null), the same as a miss.
    /// </summary>
    public (T? Value, DateTimeOffset? CachedAt) GetCachedPageState<T>(string pageKey)
        where T : class
    {
        MaybeInvalidateForServerChange();
        return _pageStates.TryGetValue(PageStateKey<T>(pageKey), out var cached) && cached.Value is T value
            ? (value, cached.Observed)
            : (null, null);
    }

    /// <summary>
    /// Prefix matching removes every cached result type stored under this page key for the current
    /// server. The matching keys are copied to a list first so the dictionary is not modified while
    /// it is being enumerated.
    /// </summary>
    public void InvalidatePageState(string pageKey)
    {
        var prefix = _getExpectedAldaDexServerId() + "|" + pageKey;
        foreach (var key in _pageStates.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _pageStates.Remove(key);
    }

    /// <summary>
    /// Returns null when there is no expected server id, so callers build no URL. "overview" uses
    /// its own URL builder; every other sub-page uses the sub-page builder.
    /// </summary>
    private string? ServerPageUrl(string subPage)
    {
        var serverId = _getExpectedAldaDexServerId();
        if (string.IsNullOrWhiteSpace(serverId))
            return null;

        return subPage == "overview"
            ? _buildServerOverviewUrl(serverId)
            : _buildServerSubPageUrl(serverId, subPage);
    }

    /// <summary>
    /// Only an absolute https URL whose host equals the site host, compared case-insensitively,
    /// passes. A null, relative or http URL, or a different host such as a subdomain, returns
    /// false.
    /// </summary>
    internal static bool IsAldaDexOrigin(string? url) =>
        url is not null
        && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Equals("aldadex.eu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A WebView that is not ready returns session_missing at once. A page already on the site
    /// needs no navigation. Otherwise the page navigates to the expected server's overview, or to
    /// the dashboard when no server id is set. The session counts as present only if navigation
    /// succeeded and landed under the dashboard.
    /// </summary>
    private async Task<string?> EnsureAldaDexOriginAsync(CancellationToken ct)
    {
        if (!await _ensureWebViewReady(ct))
            return "session_missing";
        if (IsAldaDexOrigin(_getCurrentSource()))
            return null;
        // The origin is checked again inside the navigation gate. A caller that waited on the gate
        // while another caller navigated sees the new origin and returns without navigating a
        // second time.
        using var gate = await _gate.EnterNavigationAsync(ct);
        if (IsAldaDexOrigin(_getCurrentSource()))
            return null;

        var serverId = _getExpectedAldaDexServerId();
        var uri = string.IsNullOrWhiteSpace(serverId) ? null : _buildServerOverviewUrl(serverId);
        var monitor = Stopwatch.StartNew();
        var navigated = await _navigate(uri ?? "https://aldadex.eu/dashboard", ct);
        var landed = _getCurrentSource();
        // The navigation time is recorded as a "bootstrap" performance sample whether or not
        // navigation succeeded.
        RecordPerf(new AdminPerfSample(
            DateTimeOffset.UtcNow,
            "bootstrap",
            "navigation",
            false,
            monitor.ElapsedMilliseconds,
            0,
            0,
            monitor.ElapsedMilliseconds
        ));
        if (navigated && IsUnderDashboard(landed))
            return null;
        // A failed bootstrap clears every cached page state and marks the session lost before
        // reporting session_missing.
        InvalidateAllCaches("bootstrap navigation did not land on the dashboard (session loss)");
        MarkSessionLost();
        return "session_missing";
    }

    // Script expression for the POST target: the page's own URL, or the given target URL.
    private static string TargetExpression(string? targetUrl) =>
        targetUrl is null
            ? "location.href"
            : "(function () { const u = new URL(" + JsonSerializer.Serialize(targetUrl) + ", location.href); " +
              // The expected target must itself be same-origin with the current page, or this is
              // structurally rejected (never a silently-following redirect or a cross-origin write).
              "if (u.origin !== location.origin) throw new Error('cross-origin target refused'); " +
              "return u.href; })()";
}
