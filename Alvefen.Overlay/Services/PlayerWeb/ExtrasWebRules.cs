using System.Text.Json;

namespace Alvefen.Overlay.Services.PlayerWeb;

/// <summary>
/// Pure decisions behind the marketplace "Extras" area in the player window:
/// whether an offer id is safe to hand to a script, how to build the call, and
/// how to read the verdict back.
///
/// Kept WPF-free so it can be unit-tested without starting the overlay.
///
/// The buy is not a public API: the storefront calls it through a Next.js
/// server action whose id changes with every deploy, so the script finds that
/// id in the page's chunks and speaks the same protocol the storefront does.
/// </summary>
public static class ExtrasWebRules
{
    /// <summary>
    /// The store pages a buy may target. The page becomes both the last path segment and a segment
    /// of the router state tree.
    /// </summary>
    private static readonly HashSet<string> Pages = new(StringComparer.Ordinal)
    {
        "growth", "carcass"
    };

    // The only two server actions the buy may call.
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal)
    {
        "buyGrowth", "buyCarcass"
    };

    // Reads a route as Flight text: the route's RSC response, or the Flight data
    // inside the page's HTML when the route did not answer with it.
    private const string ReadRouteScript =
        "function __alvefenFlightFromHtml(html) {\r\n" +
        "  let out = '';\r\n" +
        "  const re = /self\\.__next_f\\.push\\((\\[1,\"(?:[^\"\\\\]|\\\\.)*\"\\])\\)/g;\r\n" +
        "  let m;\r\n" +
        "  while ((m = re.exec(html)) !== null) { try { const a = JSON.parse(m[1]); if (typeof a[1] === 'string') out += a[1]; } catch (e) {} }\r\n" +
        "  return out;\r\n" +
        "}\r\n" +
        "function __alvefenIsChallenge(res, text) { return res.headers.get('cf-mitigated') === 'challenge' || /<title>Just a moment/i.test(text); }\r\n" +
        "async function __alvefenReadRoute(path) {\r\n" +
        "  const wanted = new URL(path, location.href);\r\n" +
        "  const res = await fetch(wanted.href, { method: 'GET', credentials: 'same-origin', cache: 'no-store', headers: { 'RSC': '1' } });\r\n" +
        "  const text = await res.text();\r\n" +
        "  const contentType = res.headers.get('content-type') || '';\r\n" +
        "  if (contentType.indexOf('text/x-component') >= 0) return { ok: res.ok, status: res.status, text: text, contentType: contentType, url: res.url, viaHtml: false };\r\n" +
        "  if (res.status === 429 || (res.status >= 500 && !__alvefenIsChallenge(res, text))) return { ok: false, status: res.status, text: text, contentType: contentType, url: res.url, viaHtml: false };\r\n" +
        "  const page = await fetch(wanted.href, { method: 'GET', credentials: 'same-origin', cache: 'no-store' });\r\n" +
        "  const html = await page.text();\r\n" +
        "  if (__alvefenIsChallenge(page, html)) return { ok: false, status: 503, text: '', contentType: page.headers.get('content-type') || '', url: page.url, viaHtml: true };\r\n" +
        "  return { ok: page.ok, status: page.status, text: page.ok ? __alvefenFlightFromHtml(html) : html, contentType: page.ok ? 'text/x-component' : (page.headers.get('content-type') || ''), url: page.url, viaHtml: true };\r\n" +
        "}";

    /// <summary>Letters, digits, '-' and '_' only; never empty; never trimmed implicitly.</summary>
    public static bool IsValidOfferId(string? id)
        => id is { Length: > 0 and <= 64 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The Next.js router state tree of the store page being bought.
    /// </summary>
    public static string RouterStateTree(string slug, string page)
        => "[\"\",{\"children\":[\"p\",{\"children\":[[\"slug\",\"" + slug + "\",\"d\",null],"
           + "{\"children\":[\"" + page + "\",{\"children\":[\"__PAGE__\",{},null,null,0]},null,null,0]},"
           + "null,null,0]},null,null,0]},null,null,16]";

    /// <summary>
    /// Builds the whole sequence as one script that posts its result over the
    /// WebView bridge and never throws.
    ///
    /// Results:
    ///   'auth'           -> the page asked for a login or showed no profile
    ///   'unavailable'    -> the page did not load (429 or 5xx)
    ///   'no-action'      -> the action's hash was not found in the chunks
    ///   'buy'            -> the POST answered; line is the first response line
    ///                       carrying an "ok" result object
    ///   'sent-no-answer' -> the POST itself failed
    /// Plus networkError when anything before the POST failed.
    /// </summary>
    public static string BuildBuyScript(string slug, string page, string action, string offerId, string correlationId)
    {
        // slug and page are spliced into RouterStateTree without escaping, and action becomes part
        // of a RegExp source, so only values that pass these checks may reach the script text. The
        // fixed action names hold no regex metacharacters.
        if (!PlayerWebsiteRules.IsValidSlug(slug)) throw new ArgumentException("Invalid slug.", nameof(slug));
        if (!Pages.Contains(page)) throw new ArgumentException("Unknown page.", nameof(page));
        if (!Actions.Contains(action)) throw new ArgumentException("Unknown action.", nameof(action));
        // The offer id goes into the POST body as the second argument after the slug. It must be 1
        // to 64 characters long.
        if (!IsValidOfferId(offerId)) throw new ArgumentException("Invalid offer id.", nameof(offerId));

        // Serialize yields a quoted JS string literal. For example, slug "abc" and page "growth"
        // give "/p/abc/growth" with its quotes, ready to paste into the script.
        var path = JsonSerializer.Serialize("/p/" + slug + "/" + page);

        // Same-origin reads share the route's cookies.
        var body =
            "    " + ReadRouteScript + "\r\n" +
            "    const path = " + path + ";\r\n" +
            "    const page = await __alvefenReadRoute(path);\r\n" +
            "    const text = page.text;\r\n" +
            "    const login = /\\/api\\/player\\/steam\\/login/.test(text);\r\n" +
            "    const profile = /\"logoutHref\":\"/.test(text) || /\"personaName\":\"/.test(text);\r\n" +
            "    if (!page.ok || login || !profile) { result = { stage: page.status === 429 || page.status >= 500 ? 'unavailable' : 'auth', status: page.status }; }\r\n" +
            "    else {\r\n" +
            "      let chunks = [...new Set(text.match(/\\/_next\\/static\\/chunks\\/[A-Za-z0-9_.~-]+\\.js/g) || [])];\r\n" +
            "      if (chunks.length === 0) {\r\n" +
            "        const html = await (await fetch(path, { credentials: 'same-origin', cache: 'no-store' })).text();\r\n" +
            "        chunks = [...new Set(html.match(/\\/_next\\/static\\/chunks\\/[A-Za-z0-9_.~-]+\\.js/g) || [])];\r\n" +
            "      }\r\n" +
            "      let hash = null;\r\n" +
            "      const pattern = new RegExp('createServerReference\\\\)?\\\\(\\\\s*\"([0-9a-f]{20,64})\"\\\\s*,[^\"]{0,200}?\"' + " + JsonSerializer.Serialize(action) + " + '\"\\\\s*\\\\)');\r\n" +
            "      for (const c of chunks) {\r\n" +
            "        try { const m = (await (await fetch(c, { credentials: 'same-origin' })).text()).match(pattern); if (m) { hash = m[1]; break; } } catch {}\r\n" +
            "      }\r\n" +
            "      if (!hash) { result = { stage: 'no-action' }; }\r\n" +
            "      else {\r\n" +
            "        // From here on the purchase may have reached AldaDex — any failure is \"unknown\", never \"not sent\".\r\n" +
            "        try {\r\n" +
            "          const res = await fetch(path, { method: 'POST', credentials: 'same-origin',\r\n" +
            "            headers: { 'Next-Action': hash, 'Next-Router-State-Tree': encodeURIComponent(" + JsonSerializer.Serialize(RouterStateTree(slug, page)) + "),\r\n" +
            "              'Content-Type': 'text/plain;charset=UTF-8', 'Accept': 'text/x-component' },\r\n" +
            "            body: JSON.stringify([" + JsonSerializer.Serialize(slug) + ", " + JsonSerializer.Serialize(offerId) + "]) });\r\n" +
            "          const flight = await res.text();\r\n" +
            "          let line = null;\r\n" +
            "          for (const l of flight.split('\\n')) { const m = l.match(/^\\d{1,4}:(\\{.*\\})\\s*$/); if (m && /\"ok\"\\s*:/.test(m[1])) { line = m[1].slice(0, 2000); break; } }\r\n" +
            "          result = { stage: 'buy', status: res.status, line };\r\n" +
            "        } catch (e) { result = { stage: 'sent-no-answer' }; }\r\n" +
            "      }\r\n" +
            "    }";

        // postMessage sits outside the try, so exactly one message carrying the correlation id is
        // posted per run. Anything thrown before the POST's own try becomes networkError instead.
        var js =
            "(async () => {\r\n" +
            "  let result;\r\n" +
            "  try {\r\n" +
            body + "\r\n" +
            "  } catch (e) { result = { networkError: true }; }\r\n" +
            "  window.chrome.webview.postMessage({ type: 'alvefen-player-web', correlationId: " + JsonSerializer.Serialize(correlationId) + ", payload: result });\r\n" +
            "})();";

        return js;
    }

    /// <summary>
    /// Reads the script's result into an outcome ("ok", "rejected", "not-sent",
    /// "auth" or "unknown") and, for a rejection, the server's error text.
    /// </summary>
    public static (string Outcome, string? Reason) ParseBuy(string? json)
    {
        // Without a readable result there is no telling whether the POST went out. Null,
        // non-object and unparsable input therefore all read as "unknown".
        if (json == null) return ("unknown", null);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ("unknown", null);

            // Network errors win over everything else.
            if (Bool(root, "networkError") == true) return ("not-sent", null);
            // A missing or non-string stage gives null and falls to the default "unknown".
            var stage = Str(root, "stage");

            switch (stage)
            {
                case "auth":        return ("auth", null);
                // Both stages stop before the POST, so nothing reached the server.
                case "unavailable":
                case "no-action":   return ("not-sent", null);
                // The POST was attempted, so it may have gone through.
                case "sent-no-answer": return ("unknown", null);
                case "buy":         break;
                default:            return ("unknown", null);
            }

            // A missing or non-integer status reads as 0, which the 2xx check below turns into
            // "unknown".
            var status = root.TryGetProperty("status", out var st) && st.TryGetInt32(out var code) ? code : 0;
            // A login service answered instead of the storefront's own server:
            // the user must be told to sign in, not that the purchase failed.
            if (status is 401 or 403) return ("auth", null);

            // A 404 is treated as the action never having run, so it reports "not sent" rather
            // than "unknown".
            if (status == 404) return ("not-sent", null);

            // Any other non-2xx status may still follow a purchase that went through.
            if (status < 200 || status >= 300) return ("unknown", null);

            var line = Str(root, "line");
            // line is null when no response line of the form "N:{...}" carried an "ok" key. The
            // script cuts lines to 2000 characters, so a longer line fails to parse and ends in
            // the JsonException catch as "unknown".
            if (line is null) return ("unknown", null);

            using var result = JsonDocument.Parse(line);
            var error = Str(result.RootElement, "error");
            // Error text is kept only when it is non-blank and at most 300 characters. Longer text
            // is dropped, not truncated.
            var detail = !string.IsNullOrWhiteSpace(error) && error!.Length <= 300 ? error : null;

            var ok = Bool(result.RootElement, "ok");
            // ok must be a real JSON boolean. A missing key or a string such as "true" gives
            // "unknown".
            if (ok is true) return ("ok", null);
            if (ok is false) return ("rejected", detail);
            return ("unknown", null);
        }
        catch (JsonException)
        {
            return ("unknown", null);
        }
    }

    /// <summary>
    /// Returns null when the key is absent or its value is not a JSON string.
    /// </summary>
    private static string? Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null for anything but a JSON true or false, so numbers and strings never count.
    /// </summary>
    private static bool? Bool(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;
}
