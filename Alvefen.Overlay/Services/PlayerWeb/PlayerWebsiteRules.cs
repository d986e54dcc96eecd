/*
 * Holds the rules the overlay uses to work with the player website through an embedded WebView2.
 * These are URL builders and parsers for sign-in callbacks, host allow-lists, and generators for
 * JavaScript that runs inside the page. Each Build...Script method passes its snippet through
 * Wrap, which runs it asynchronously and posts the result back tagged with MessageType and the
 * caller's correlation id. The matching Parse... method turns that posted JSON into a typed
 * result. Entitlement reads go from BuildCheckScript through ParseCheck into StateAfterCheck and
 * ApplyEntitlementRefresh, and ShouldRefreshEntitlement decides when to read again using
 * EntitlementTtl.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.PlayerWeb;

public static class PlayerWebsiteRules
{
    /// <summary>
    /// Base of the site URLs built here; ReachedSkinPage compares against its host, while the page
    /// scripts fetch relative paths on whatever page they run in.
    /// </summary>
    public const string Origin = "https://skinhub.example";
    /// <summary>
    /// Tag placed on every message Wrap posts from the page, next to the correlation id, so replies
    /// can be told apart from other page messages.
    /// </summary>
    public const string MessageType = "alvefen-player-web";
    public const string OverlayAuthUrl = Origin + "/api/overlay/auth/steam";

    /// <summary>
    /// Shared page reader prepended to the check and apply scripts, with __PATH__ replaced by a
    /// JSON string literal. It asks for the route's RSC flight stream first. Otherwise it loads the
    /// HTML page and joins the strings from its self.__next_f.push calls. A challenge page is
    /// reported as status 503 with empty text, so it counts as transient. It leaves top-level
    /// constants such as page, serverId, canSetSkin and loggedIn for the appended code, which must
    /// not redeclare those names.
    /// </summary>
    private const string ReadPageJs = """
        function __alvefenFlightFromHtml(html) {
          let out = '';
          const re = /self\.__next_f\.push\((\[1,"(?:[^"\\]|\\.)*"\])\)/g;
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
        }
        const page = await __alvefenReadRoute(__PATH__);
        const text = page.text;
        const login = /\/api\/player\/steam\/login/.test(text);
        const sidMatch = text.match(/"serverId":"(c[a-z0-9]{10,40})"/);
        const serverId = sidMatch ? sidMatch[1] : null;
        const canSetSkin = /"canSetSkin":true/.test(text) ? true : (/"canSetSkin":false/.test(text) ? false : null);
        // 2026-10-02: signed in ⇔ no login link AND the page carries the player's own profile (ProfileMenu: logoutHref /
        // personaName) or the editor's serverId. A signed-in player WITHOUT the skin editor (no serverId) is "no access",
        // never "logged out" — so a missing entitlement can never trigger a sign-in prompt.
        const profile = /"logoutHref":"/.test(text) || /"personaName":"/.test(text);
        const loggedIn = page.ok && !login && (profile || !!serverId);
        """;

    // Overlay sign-in: opens .../api/v1/auth/steam/start with the loopback URL as returnUrl.
    public static string AlvefenLoginUrl(string apiBaseUrl, string returnUrl) =>
        apiBaseUrl.TrimEnd('/')
        + "/api/v1/auth/steam/start?returnUrl=" + Uri.EscapeDataString(returnUrl);

    public static string LoopbackReturnUrl(int port) => $"http://127.0.0.1:{port}/callback/";

    // Reads the code from the loopback callback URL.
    public static string? AlvefenCodeFrom(string? url, string returnUrl)
    {
        // The prefix check is case-insensitive and covers the whole return URL, so a callback on
        // another port or path yields null.
        if (url is null || !url.StartsWith(returnUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var code = Query(uri.Query, "code");
        // An empty or valueless code parameter (?code= or a bare ?code) counts as absent.
        return code is { Length: > 0 } ? code : null;
    }

    // The deep link (isle-overlay://...?sid=&token=) carries the transfer sid + token.
    public static (string? Sid, string? Token) OverlayRedirect(string? url)
    {
        if (url is null || !url.StartsWith("isle-overlay://", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        // The query is cut from the first '?' by plain string slicing rather than through Uri; a
        // URL with no '?' gives an empty query and both values null.
        var query = url.Contains('?') ? url[url.IndexOf('?')..] : "";
        return (Query(query, "sid"), Query(query, "token"));
    }

    public static string? SteamIdFromOpenIdResponse(string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only a claimed_id of exactly the Steam community OpenID form with a 17-digit id is
        // accepted; another host, an extra path segment or a shorter id gives null, and the value
        // returned is just the digits.
        var claimed = Query(uri.Query, "openid.claimed_id");
        var match = claimed is null
            ? null
            : Regex.Match(claimed, @"^https?://steamcommunity\.com/openid/id/(\d{17})$");
        return match is { Success: true } ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// True only when both ids are well-formed 17-digit strings that differ; a null, empty or
    /// malformed id on either side gives false, so missing data never counts as a mismatch.
    /// </summary>
    public static bool IsAccountMismatch(string? requiredSteamId, string? actualSteamId) =>
        requiredSteamId is { Length: 17 } && actualSteamId is { Length: 17 }
        && requiredSteamId.All(char.IsAsciiDigit)
        && actualSteamId.All(char.IsAsciiDigit)
        && requiredSteamId != actualSteamId;

    /// <summary>
    /// Returns the value of the first part whose decoded name equals key exactly and
    /// case-sensitively, "" for a bare name with no '=', and null when nothing matches. '+' becomes
    /// a space before percent-decoding, so a value of a+b%2B1 decodes to "a b+1".
    /// </summary>
    private static string? Query(string query, string key)
    {
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            var rawName = separator < 0 ? part : part[..separator];
            var name = Uri.UnescapeDataString(rawName.Replace('+', ' '));
            if (string.Equals(name, key, StringComparison.Ordinal))
            {
                return separator < 0 ? "" : Uri.UnescapeDataString(part[(separator + 1)..].Replace('+', ' '));
            }
        }
        return null;
    }

    /// <summary>
    /// Slugs are 1 to 64 characters: a lowercase letter or digit followed by up to 63 lowercase
    /// letters, digits or hyphens. Every script builder that takes a slug checks it before splicing
    /// it into a path.
    /// </summary>
    private static readonly Regex SlugPattern =
        new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.Compiled);
    /// <summary>
    /// A 'c' followed by 10 to 40 lowercase letters or digits, 11 to 41 characters in all. This is
    /// the same shape the page reader's serverId regex extracts, and it is also used to vet job
    /// ids.
    /// </summary>
    private static readonly Regex ServerIdPattern =
        new("^c[a-z0-9]{10,40}$", RegexOptions.Compiled);

    public static bool IsValidSlug(string? slug) => slug is not null && SlugPattern.IsMatch(slug);
    public static bool IsValidServerId(string? id) => id is not null && ServerIdPattern.IsMatch(id);

    /// <summary>
    /// The whole skin path is escaped as one redirect value, so /p/{slug}/skin arrives as
    /// %2Fp%2F{slug}%2Fskin.
    /// </summary>
    public static string LoginUrl(string slug) =>
        Origin + "/api/player/steam/login?redirect=" + Uri.EscapeDataString(SkinPath(slug));

    public static string SkinPath(string slug) => "/p/" + slug + "/skin";

    // Host page the WebView loads first.
    public static string HostPageUrl => Origin + "/api/version";

    public static bool ReachedSkinPage(string? url, string slug)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Query and fragment are ignored, but the path must equal the skin path exactly, so a
        // trailing slash or other casing fails.
        return uri.Host == new Uri(Origin).Host && uri.AbsolutePath == SkinPath(slug);
    }

    /// <summary>
    /// Besides the fixed list and the IsAlvefenHost domains, the host of the API base URL is
    /// allowed, compared case-insensitively; an unparsable base URL adds nothing.
    /// </summary>
    public static bool IsAllowedHost(string host, string apiBaseUrl) =>
        IsAllowedHost(host) || IsAlvefenHost(host)
        || (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var api)
            && string.Equals(api.Host, host, StringComparison.OrdinalIgnoreCase));

    public static bool IsAlvefenHost(string host)
    {
        var h = host.ToLowerInvariant();
        // The host is lowercased first, so any casing matches; the leading dot stops a host that
        // merely ends in the same letters from passing.
        return h == "getnexis.example" || h.EndsWith(".getnexis.example", StringComparison.Ordinal);
    }

    public static bool IsAllowedHost(string host)
    {
        // Exact domain or a subdomain of it: store.steampowered.com passes, while
        // xsteampowered.com fails because the '.' is required.
        static bool Is(string h, string domain) =>
            h == domain || h.EndsWith("." + domain, StringComparison.Ordinal);

        var host2 = host.ToLowerInvariant();
        return Is(host2, "skinhub.example")
            || Is(host2, "steamcommunity.com")
            || Is(host2, "steampowered.com")
            || Is(host2, "steamstatic.com")
            || Is(host2, "akamaihd.net")
            // Cloudflare's challenge host, exact match only.
            || host2 == "challenges.cloudflare.com";
    }

    /// <summary>
    /// Same rule as the page scripts: 429 or any 5xx is retryable, including the 503 the reader
    /// reports for a challenge page.
    /// </summary>
    public static bool IsTransientStatus(int status) => status == 429 || status >= 500;

    /// <summary>
    /// How long a completed entitlement read stays fresh before ShouldRefreshEntitlement asks for
    /// another.
    /// </summary>
    public static readonly TimeSpan EntitlementTtl = TimeSpan.FromSeconds(45);

    public static bool ShouldRefreshEntitlement(
        PlayerWebsiteAuthState state, DateTime? checkedAt, DateTime now, bool force)
    {
        // Any other state, Missing for example, never refreshes, even when force is set.
        if (state is not (PlayerWebsiteAuthState.Connected or PlayerWebsiteAuthState.Expired or PlayerWebsiteAuthState.Error))
        {
            return false;
        }

        // With force, or with no earlier check, it refreshes at once; otherwise a read 44 s old is
        // kept and one 45 s old is refreshed.
        return force || checkedAt is null || now - checkedAt.Value >= EntitlementTtl;
    }

    public enum EntitlementRefreshOutcome
    {
        /// <summary>The read completed; the previous state was given up.</summary>
        Updated,
        /// <summary>The read never reached the page; whatever was last confirmed is kept.</summary>
        Transient,
        /// <summary>
        /// ApplyEntitlementRefresh returns only Updated or Transient; Skipped is not produced
        /// there.
        /// </summary>
        Skipped,
    }

    public static (PlayerWebsiteAuthState State, bool? CanSetSkin, string? ServerId,
        EntitlementRefreshOutcome Outcome)
        ApplyEntitlementRefresh(
            PlayerWebsiteAuthState previousState, bool? previousCanSetSkin, string? previousServerId,
            PlayerWebsiteCheck check, bool everConnected)
    {
        // A network error keeps the previous state, flag and server id as they were, so a failed
        // read never signs the player out or takes access away.
        if (check.NetworkError)
        {
            return (previousState, previousCanSetSkin, previousServerId,
                EntitlementRefreshOutcome.Transient);
        }

        var state = StateAfterCheck(check, everConnected);

        // Confirmed signed-out forgets what the last sign-in proved.
        bool? canSetSkin = check.LoggedIn ? check.CanSetSkin : null;
        // The server id comes from the check even when signed out; ParseCheck has already turned
        // an id of the wrong shape into null.
        return (state, canSetSkin, check.ServerId, EntitlementRefreshOutcome.Updated);
    }

    // Network failure is retryable. Logged-out on first connect is Missing;
    // logged-out after a prior Connected becomes Expired.
    public static PlayerWebsiteAuthState StateAfterCheck(PlayerWebsiteCheck check, bool everConnected)
    {
        if (check.NetworkError)
        {
            return PlayerWebsiteAuthState.Error;
        }
        if (!check.LoggedIn)
        {
            return everConnected ? PlayerWebsiteAuthState.Expired : PlayerWebsiteAuthState.Missing;
        }
        return PlayerWebsiteAuthState.Connected;
    }

    /// <summary>
    /// Runs body inside an async arrow function. Body must assign result, and any exception it
    /// throws, such as a rejected fetch, becomes { networkError: true }. The correlation id is
    /// JSON-serialized so quotes inside it cannot break the literal.
    /// </summary>
    private static string Wrap(string correlationId, string body) =>
        $$"""
        (async () => {
          let result;
          try {
        {{body}}
          } catch (e) { result = { networkError: true }; }
          window.chrome.webview.postMessage({ type: '{{MessageType}}', correlationId: {{JsonSerializer.Serialize(correlationId)}}, payload: result });
        })();
        """;

    public static string BuildCheckScript(string slug, string correlationId)
    {
        if (!IsValidSlug(slug))
        {
            throw new ArgumentException("Invalid slug.", nameof(slug));
        }
        // The path goes in as a JSON string literal. The appended line posts the fields ParseCheck
        // reads, and page.status lets a transient failure be told apart from a signed-out page.
        return Wrap(correlationId, ReadPageJs.Replace("__PATH__", JsonSerializer.Serialize(SkinPath(slug)))
            + """

                result = { loggedIn, serverId, canSetSkin, status: page.status };
            """);
    }

    public static string BuildApplyScript(string slug, string? expectedServerId, JsonElement payload, string correlationId)
    {
        if (!IsValidSlug(slug))
        {
            throw new ArgumentException("Invalid slug.", nameof(slug));
        }
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("Payload must be an object.", nameof(payload));
        }
        // Only top-level property names are checked. Any of these names rejects the payload, so
        // the target comes from the serverId on the player's own page, not from the payload.
        foreach (var name in new[] { "targetSteamId", "targetPlayerName", "steamId", "playerId" })
        {
            if (payload.TryGetProperty(name, out _))
            {
                throw new ArgumentException("Payload must not name a target player.", nameof(payload));
            }
        }
        // A missing or malformed expected id becomes JS null, which switches the server-mismatch
        // check off instead of failing it.
        var expected = expectedServerId is not null && IsValidServerId(expectedServerId)
            ? JsonSerializer.Serialize(expectedServerId) : "null";
        // Stages run in order: transient status, signed out, no access (canSetSkin false or no
        // serverId), mismatch with expected, then the POST. The payload's raw JSON text is inlined
        // as a JS object literal. The reply's error is cut to 200 characters, and jobId is kept
        // only when it is a string.
        var body = ReadPageJs.Replace("__PATH__", JsonSerializer.Serialize(SkinPath(slug))) + $$"""

            const expected = {{expected}};
            if (page.status === 429 || page.status >= 500) { result = { stage: 'unavailable' }; }
            else if (!loggedIn) { result = { stage: 'auth' }; }
            else if (canSetSkin === false || !serverId) { result = { stage: 'access' }; }
            else if (expected && expected !== serverId) { result = { stage: 'server-mismatch' }; }
            else {
              const response = await fetch('/api/skin/set', { method: 'POST', credentials: 'same-origin', headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify({ serverId, payload: {{payload.GetRawText()}} }) });
              let json = null; try { json = await response.json(); } catch {}
              result = { stage: 'apply', status: response.status, ok: !!(json && json.ok === true),
                jobId: json && typeof json.jobId === 'string' ? json.jobId : null,
                error: json && typeof json.error === 'string' ? json.error.slice(0, 200) : null };
            }
            """;
        return Wrap(correlationId, body);
    }

    /// <summary>
    /// Upper bound on the flight text posted back; longer text is sent as null, which
    /// ParseMapPageRead turns into no result.
    /// </summary>
    public const int MaxMapPageChars = 4_000_000;

    public static string BuildMapPageReadScript(string slug, string correlationId)
    {
        if (!IsValidSlug(slug))
        {
            throw new ArgumentException("Invalid slug.", nameof(slug));
        }
        // Carries its own copy of the ReadPageJs reader functions without the skin-page fields. It
        // reads /p/{slug}/map and marks the read signedOut when the text holds the Steam login
        // link.
        return Wrap(correlationId, """
            function __alvefenFlightFromHtml(html) {
              let out = '';
              const re = /self\.__next_f\.push\((\[1,"(?:[^"\\]|\\.)*"\])\)/g;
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
            }
            """ + $$"""

                const page = await __alvefenReadRoute({{JsonSerializer.Serialize("/p/" + slug + "/map")}});
                const text = typeof page.text === 'string' ? page.text : '';
                result = { status: page.status, ok: !!page.ok, signedOut: /\/api\/player\/steam\/login/.test(text),
                  text: text.length <= {{MaxMapPageChars}} ? text : null };
            """);
    }

    /// Returns the page's RSC flight text only when the read both worked and shows a
    /// signed-in page - a signed-out bounce carries nothing worth caching.
    public static string? ParseMapPageRead(string? json)
    {
        // Missing, blank, malformed or non-object JSON gives null, as does any ok value other than
        // true; a missing signedOut counts as signed in.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!document.RootElement.TryGetProperty("ok", out var ok)
                || ok.ValueKind != JsonValueKind.True)
            {
                return null;
            }
            if (document.RootElement.TryGetProperty("signedOut", out var signedOut)
                && signedOut.ValueKind == JsonValueKind.True)
            {
                return null;
            }
            return document.RootElement.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string BuildCommandStatusScript(string jobId, string correlationId)
    {
        // Job ids must match the server-id pattern before they are serialized into the script.
        if (!IsValidServerId(jobId))
        {
            throw new ArgumentException("Invalid job id.", nameof(jobId));
        }
        // The reply's status field is posted back as state, which ParseCommandStatus reads; a body
        // that is not JSON leaves state and error null.
        return Wrap(correlationId, $$"""
            const r = await fetch('/api/player/command-status?id=' + encodeURIComponent({{JsonSerializer.Serialize(jobId)}}), { cache: 'no-store', credentials: 'same-origin' });
            let json = null; try { json = await r.json(); } catch {}
            result = { status: r.status, state: json && typeof json.status === 'string' ? json.status : null,
              error: json && typeof json.error === 'string' ? json.error.slice(0, 200) : null };
            """);
    }

    // Skin drafts: the storage preference and the draft list are read together in one pass.
    public static string BuildSkinDraftsReadScript(string slug, string correlationId)
    {
        if (!IsValidSlug(slug))
        {
            throw new ArgumentException("Invalid slug.", nameof(slug));
        }
        // The two requests run one after the other. A failed or non-JSON prefs reply only leaves
        // storage null and does not stop the draft read. At most 200 drafts are kept, each reduced
        // to its payload, and entries whose payload is not an object are dropped. A reply without
        // a drafts array gives drafts null.
        return Wrap(correlationId, $$"""
            const prefs = await fetch('/api/player/prefs', { cache: 'no-store', credentials: 'same-origin' });
            let storage = null; try { const p = await prefs.json(); storage = p && p.prefs && typeof p.prefs.storage === 'string' ? p.prefs.storage : null; } catch {}
            const r = await fetch('/api/player/skin-drafts?slug=' + encodeURIComponent({{JsonSerializer.Serialize(slug)}}), { cache: 'no-store', credentials: 'same-origin' });
            let json = null; try { json = await r.json(); } catch {}
            const drafts = json && Array.isArray(json.drafts) ? json.drafts.slice(0, 200).map(d => d && d.payload).filter(p => p && typeof p === 'object') : null;
            result = { status: r.status, prefsStatus: prefs.status, storage, drafts };
            """);
    }

    // draftsJson is checked to be an array and then passed through verbatim.
    public static string BuildSkinDraftsWriteScript(
        string slug,
        string draftsJson,
        string correlationId)
    {
        if (!IsValidSlug(slug))
        {
            throw new ArgumentException("Invalid slug.", nameof(slug));
        }
        // Invalid JSON makes Parse throw JsonException, while valid JSON that is not an array
        // throws ArgumentException; only the root kind is checked.
        using var document = JsonDocument.Parse(draftsJson);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException("Drafts must be an array.", nameof(draftsJson));
        }
        return Wrap(correlationId, $$"""
            const r = await fetch('/api/player/skin-drafts', { method: 'POST', credentials: 'same-origin', headers: { 'content-type': 'application/json' },
              body: JSON.stringify({ slug: {{JsonSerializer.Serialize(slug)}}, drafts: {{draftsJson}} }) });
            result = { status: r.status };
            """);
    }

    public static PlayerWebsiteCheck ParseCheck(string? json)
    {
        // A missing reply, a non-object root, a networkError flag, a transient status or malformed
        // JSON each yield a check marked as a network error. This includes the reader's 503 for a
        // challenge page. ApplyEntitlementRefresh treats such a check as transient.
        if (json is null)
        {
            return new PlayerWebsiteCheck(false, null, null, true);
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || Bool(document.RootElement, "networkError") == true)
            {
                return new PlayerWebsiteCheck(false, null, null, true);
            }
            if (document.RootElement.TryGetProperty("status", out var status)
                && status.TryGetInt32(out var code) && IsTransientStatus(code))
            {
                return new PlayerWebsiteCheck(false, null, null, true);
            }
            var serverId = Str(document.RootElement, "serverId");
            var loggedIn = Bool(document.RootElement, "loggedIn") == true;
            var canSetSkin = Bool(document.RootElement, "canSetSkin");
            // When the page had no canSetSkin flag, a signed-in page without a valid server id
            // reads as no access: loggedIn true with serverId null gives false, while a signed-out
            // page or a valid id leaves it null.
            if (canSetSkin is null)
            {
                canSetSkin = !loggedIn || IsValidServerId(serverId) ? null : false;
            }
            // An id that does not match the server-id pattern is passed on as null.
            return new PlayerWebsiteCheck(
                loggedIn,
                IsValidServerId(serverId) ? serverId : null,
                canSetSkin,
                false);
        }
        catch (JsonException)
        {
            return new PlayerWebsiteCheck(false, null, null, true);
        }
    }

    public static PlayerSkinApplyResult ParseApply(string? json, bool everConnected)
    {
        if (json is null)
        {
            return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Unavailable, null, null);
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || Bool(document.RootElement, "networkError") == true)
            {
                return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Unavailable, null, null);
            }
            // Auth failures report AuthExpired if the player was connected before and AuthMissing
            // otherwise, matching StateAfterCheck.
            var authOutcome = everConnected
                ? PlayerSkinApplyOutcome.AuthExpired
                : PlayerSkinApplyOutcome.AuthMissing;
            // Every stage except "apply" ends here, and a missing or unknown stage is treated as
            // unavailable.
            switch (Str(document.RootElement, "stage"))
            {
                case "auth":
                    return new PlayerSkinApplyResult(authOutcome, null, null);
                case "access":
                    return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.AccessDenied, null, null);
                case "server-mismatch":
                    return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Rejected, null, "server-mismatch");
                case "unavailable":
                    return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Unavailable, null, null);
                case "apply":
                    break;
                case null:
                default:
                    return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Unavailable, null, null);
            }

            // A missing or non-integer status becomes 0, which falls into Unavailable below.
            var status = document.RootElement.TryGetProperty("status", out var statusElement)
                && statusElement.TryGetInt32(out var code) ? code : 0;
            var jobId = Str(document.RootElement, "jobId");
            var error = Str(document.RootElement, "error");
            if (status == 401)
            {
                return new PlayerSkinApplyResult(authOutcome, null, null);
            }
            if (status == 403)
            {
                return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.AccessDenied, null, error);
            }
            var ok = Bool(document.RootElement, "ok");
            // Queued needs ok true and a job id of server-id shape; a 200 reply with ok true but a
            // malformed job id falls through to Rejected.
            if (ok == true && !string.IsNullOrWhiteSpace(jobId) && IsValidServerId(jobId))
            {
                return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Queued, jobId, null);
            }
            // Status 400 with error "x" gives Rejected carrying "x"; status 502, or 0 from a
            // missing status, gives Unavailable.
            return new PlayerSkinApplyResult(status >= 500 || status == 0
                ? PlayerSkinApplyOutcome.Unavailable
                : PlayerSkinApplyOutcome.Rejected, null, error);
        }
        catch (JsonException)
        {
            return new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Unavailable, null, null);
        }
    }

    public static PlayerSkinApplyResult? ParseCommandStatus(string? json, string jobId)
    {
        if (json is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only final states give a result: "done" gives Done and "failed" gives Failed with
            // the error. Any other state, a null reply or malformed JSON gives null, and no final
            // outcome is reported.
            return Str(document.RootElement, "state") switch
            {
                "done" => new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Done, jobId, null),
                "failed" => new PlayerSkinApplyResult(PlayerSkinApplyOutcome.Failed, jobId, Str(document.RootElement, "error")),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The string value, or null when the key is absent or holds any other kind.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Tri-state read: true or false only for JSON booleans; a missing key or any other kind, such
    /// as the string "true", gives null.
    /// </summary>
    private static bool? Bool(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;

    /// <summary>
    /// Folder for the embedded browser's profile data, combined under the edition's roaming root.
    /// </summary>
    public static string ProfileFolder { get; } =
        Path.Combine(OverlayEdition.RoamingRoot, "PlayerWeb", "WebView2");

    // Pre-rename profile folder.
    public static string LegacyProfileFolder { get; } =
        Path.Combine(OverlayEdition.RoamingRoot, "PlayerAuth", "WebView2");
}
