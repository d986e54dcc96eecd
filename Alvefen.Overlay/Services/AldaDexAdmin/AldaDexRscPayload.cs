using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Best-effort recovery of React Server Component component props from the /player-admin
/// self.__next_f payload byte stream.
///
///   - rows are "&lt;hexLabel&gt;:&lt;content&gt;\n", with text-rows marked
///     ":T&lt;hexByteLen&gt;," whose payload length counts encoded UTF-8 bytes
///   - client components are encoded as row "I" declarations
///     (I[&lt;row&gt;,[&lt;chunk&gt;,...],"&lt;ExportName&gt;"])
///   - client references are "$L&lt;row&gt;" values; element rows are
///     ["$","$L&lt;row&gt;", null|key, {props}]
///   - generic "$&lt;text&gt;" values escape "$" as "$$"
///
/// Unresolvable references become the sentinel string "\0rsc-unresolved".
/// </summary>
public sealed class AldaDexRscPayload
{
    /// <summary>
    /// Both sentinels begin with '\0'. FlattenText renders such strings as nothing, and
    /// ContainsUnresolved flags either one.
    /// </summary>
    public const string Unresolved = "\0rsc-unresolved";

    public const string ClientComponentPrefix = "\0rsc-client:";

    private readonly string _text;
    private readonly Dictionary<string, string> _jsonRows;   // hexLabel -> raw JSON content
    private readonly Dictionary<string, string> _textRows;   // hexLabel -> text row content
    private static readonly Regex ClientDeclaration = new(
        "^I\\[\\d+,\\[[^\\]]*\\],\"([A-Za-z0-9_]+)\"", RegexOptions.Compiled);
    private static readonly Regex ChunkPath = new(
        "\"(/_next/static/chunks/[A-Za-z0-9._~\\-/]+\\.js)\"", RegexOptions.Compiled);
    /// <summary>
    /// Raises the parse depth limit above the default of 64 so deeply nested element trees still
    /// parse.
    /// </summary>
    private static readonly JsonDocumentOptions DeepJson = new() { MaxDepth = 1024 };

    public string? BuildId
    {
        get
        {
            // Row "0" is read as metadata, and its "b" string is the build id. The row is reparsed
            // on every access.
            if (!_jsonRows.TryGetValue("0", out var meta) || meta.Length == 0 || meta[0] != '{') return null;
            try
            {
                return JsonNode.Parse(meta, documentOptions: DeepJson) is JsonObject obj &&
                       obj["b"] is JsonValue v &&
                       v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
            }
            catch (JsonException) { return null; }
        }
    }

    public IReadOnlyList<string> ChunkUrls => ChunkPath.Matches(_text)
        .Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).ToList();

    private AldaDexRscPayload(string text, Dictionary<string, string> json, Dictionary<string, string> text2)
    {
        _text = text; _jsonRows = json; _textRows = text2;
    }

    public IReadOnlyCollection<string> RowLabels => _jsonRows.Keys;

    public static AldaDexRscPayload Parse(string text)
    {
        var json = new Dictionary<string, string>(StringComparer.Ordinal);
        var text2 = new Dictionary<string, string>(StringComparer.Ordinal);
        // Works on UTF-8 bytes because T-row lengths count bytes. For "1a:T6,héllo" the 6 bytes
        // are 5 chars, so char offsets would drift after any non-ASCII text.
        var b = Encoding.UTF8.GetBytes(text ?? "");
        int i = 0;
        while (i < b.Length)
        {
            var colon = Array.IndexOf(b, (byte)':', i);
            if (colon < 0) break;
            var label = Encoding.ASCII.GetString(b, i, colon - i);
            // A label is 1 to 8 lowercase hex digits. Lines with anything else before the colon,
            // including "A1" or an empty label, are skipped whole.
            if (!IsHexLabel(label))
            {
                var nl = Array.IndexOf(b, (byte)'\n', i);
                if (nl < 0) break;
                i = nl + 1; continue;
            }
            var pos = colon + 1;
            if (pos < b.Length && b[pos] == (byte)'T')
            {
                var comma = Array.IndexOf(b, (byte)',', pos);
                // After a malformed or overrunning length the next row boundary is unknown, so
                // parsing stops and keeps the rows read so far.
                if (comma < 0 || !int.TryParse(
                        Encoding.ASCII.GetString(b, pos + 1, comma - pos - 1),
                        System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                        out var len) || len < 0 || comma + 1 + len > b.Length) break;
                text2[label] = Encoding.UTF8.GetString(b, comma + 1, len);
                // A text row has no newline terminator; the next label starts right after the
                // counted bytes.
                i = comma + 1 + len;
            }
            else
            {
                var nl = Array.IndexOf(b, (byte)'\n', pos);
                if (nl < 0) nl = b.Length;
                // A repeated label overwrites the earlier row. An unterminated last row runs to
                // the end of the input.
                json[label] = Encoding.UTF8.GetString(b, pos, nl - pos);
                i = nl + 1;
            }
        }
        return new AldaDexRscPayload(text ?? "", json, text2);
    }

    private static bool IsHexLabel(string label) =>
        label.Length > 0 && label.Length <= 8 &&
        label.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Locates the element whose component export is exactly <paramref name="componentName"/>
    /// and returns the raw JSON of its props object. Returns null if the component or its
    /// props are not recoverable from this payload.
    /// </summary>
    public string? FindComponentPropsJson(string componentName)
    {
        // Client component reference: I[rowLabel,[chunkRefs...],"ExportName"]
        var decl = new Regex(@"(?:^|\n)([0-9a-f]+):I\[\d+,\[[^\]]*\],""" + Regex.Escape(componentName) + @"""(?:,[^\]]*)?\]");
        // Matched against the whole text, not the row map. Only the first declaration of that
        // export is used.
        var m = decl.Match(_text);
        if (!m.Success) return null;
        string row = m.Groups[1].Value;

        // The first use of "$L<row>" is taken as the element; its props object is the next brace.
        var marker = "\"$L" + row + "\"";
        var idx = _text.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0) return null;
        // The next brace after the marker is assumed to open the props object.
        var propsStart = _text.IndexOf('{', idx + marker.Length);
        if (propsStart < 0) return null;
        var json = ExtractBalancedJson(_text, propsStart);
        return json;
    }

    /// <summary>
    /// Locates the element whose props object contains the given key and returns that props
    /// object, searching the nearest preceding element props first.
    /// </summary>
    public string? FindElementPropsJsonContaining(string key)
    {
        var keyIdx = _text.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
        if (keyIdx < 0) return null;
        // Each start is the index of the '{' that ends the match. Only the first occurrence of the
        // key is considered.
        var starts = ElementPropsStart.Matches(_text).Where(m => m.Index < keyIdx)
            .Select(m => m.Index + m.Length - 1).ToList();
        // nearest preceding props brace wins: its extraction must span the key
        for (var k = starts.Count - 1; k >= 0 && k >= starts.Count - 64; k--)
        {
            var json = ExtractBalancedJson(_text, starts[k]);
            // At most the 64 nearest candidates are tried. A candidate whose object closes before
            // the key cannot contain it.
            if (json is not null && starts[k] + json.Length > keyIdx) return json;
        }
        return null;
    }

    /// <summary>Element rows serialize props as ["$","$L&lt;row&gt;",K,{ ... }].</summary>
    private static readonly Regex ElementPropsStart = new(
        "\"\\$L[0-9a-f]+\",(?:null|\"[^\"]*\"),\\{", RegexOptions.Compiled);

    public JsonObject? FindComponentProps(string componentName) => FindComponentProps(componentName, false);

    /// <summary>
    /// FindComponentProps with optional path-reference ("2345:props:children:5:props...")
    /// resolution.
    /// </summary>
    public JsonObject? FindComponentProps(string componentName, bool resolvePathReferences)
    {
        var json = FindComponentPropsJson(componentName);
        if (json is null) return null;
        try
        {
            return JsonNode.Parse(json, documentOptions: DeepJson) is JsonObject obj
                ? (JsonObject)Normalize(obj, 0, resolvePathReferences)! : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Scans to the matching close brace of the object opening at startBraceIndex,
    /// honoring double-quoted string literals so braces inside strings don't confuse depth.</summary>
    public static string? ExtractBalancedJson(string text, int startBraceIndex)
    {
        int depth = 0;
        bool inString = false, escaped = false;
        // Assumes the start index holds '{'. Only braces change depth; brackets are ignored. The
        // result is null if the text ends before depth returns to zero.
        for (int i = startBraceIndex; i < text.Length; i++)
        {
            char ch = text[i];
            if (inString)
            {
                if (escaped) { escaped = false; continue; }
                if (ch == '\\') { escaped = true; continue; }
                if (ch == '"') inString = false;
                continue;
            }
            if (ch == '"') { inString = true; continue; }
            if (ch == '{') depth++;
            if (ch == '}') { depth--; if (depth == 0) return text[startBraceIndex..(i + 1)]; }
        }
        return null;
    }

    /// <summary>Resolves React Flight placeholder strings so the result is plain inspectable JSON.</summary>
    public JsonNode? Normalize(JsonNode? node, int depth = 0) => Normalize(node, depth, false);

    private JsonNode? Normalize(JsonNode? node, int depth, bool resolvePaths)
    {
        if (node is null) return null;
        // Depth counts row dereferences, not JSON nesting. The cap stops rows that reach
        // themselves through references from recursing forever.
        if (depth > 32) return JsonValue.Create(Unresolved);
        switch (node)
        {
            case JsonObject obj:
                var res = new JsonObject();
                foreach (var (k, v) in obj)
                    if (!(v is JsonValue undef && undef.TryGetValue<string>(out var u) && u == "$undefined"))
                        res[k] = Normalize(v, depth, resolvePaths);
                return res;

            case JsonArray arr:
                var outArr = new JsonArray();
                // In arrays "$undefined" becomes null instead of being removed, so later indexes
                // stay valid for path references.
                foreach (var item in arr) outArr.Add(item is JsonValue s &&
                    s.TryGetValue<string>(out var sv) && sv == "$undefined" ? null : Normalize(item, depth, resolvePaths));
                return outArr;

            case JsonValue val when val.TryGetValue<string>(out var s):
                return ResolveStringNode(s, depth, resolvePaths);

            default:
                // Cloned because a JsonNode that already has a parent cannot be added to the new
                // tree.
                return node.DeepClone();
        }
    }

    private JsonNode? ResolveStringNode(string s, int depth, bool resolvePaths)
    {
        // A lone "$" stays literal, which keeps the element tag that IsElement and FlattenText
        // test for.
        if (s.Length == 0 || s[0] != '$' || s == "$") return JsonValue.Create(s);
        if (s.StartsWith("$$", StringComparison.Ordinal)) return JsonValue.Create(s[1..]);                  // literal "$..." escaped
        if (s.StartsWith("$D", StringComparison.Ordinal)) return JsonValue.Create(s[2..]);                  // Date: string form ok
        // "$L<row>" and "$<row>" resolve the same way. A text row wins over a JSON row with the
        // same label.
        var payload = s.StartsWith("$L", StringComparison.Ordinal) ? s[2..] : s[1..];
        if (IsHexLabel(payload))
        {
            if (_textRows.TryGetValue(payload, out var t)) return JsonValue.Create(t);
            if (_jsonRows.TryGetValue(payload, out var j))
            {
                var decl = ClientDeclaration.Match(j);
                // A client component declaration becomes its export name behind
                // ClientComponentPrefix and is not parsed further.
                if (decl.Success) return JsonValue.Create(ClientComponentPrefix + decl.Groups[1].Value);
                try { return Normalize(JsonNode.Parse(j, documentOptions: DeepJson), depth + 1, resolvePaths); }
                catch (JsonException) { return JsonValue.Create(Unresolved); }
            }
        }
        // Path references ("<row>:key:keys:...") resolve via the row map only when callers opt in.
        if (resolvePaths)
        {
            var referenced = ResolvePath(payload);
            if (referenced is not null) return Normalize(referenced, depth + 1, resolvePaths);
        }
        // Other "$" forms, missing rows and failed paths all end as the Unresolved sentinel.
        return JsonValue.Create(Unresolved);
    }

    /// <summary>
    /// Resolves "&lt;row&gt;:props:children:5:props:species" style references: split on ':', first segment
    /// names the row, subsequent segments index or key into the decoded row JSON. Any segment that
    /// cannot be followed yields null.
    /// </summary>
    private JsonNode? ResolvePath(string reference)
    {
        var segments = reference.Split(':');
        // At least one segment must follow the row label. The row is walked unnormalized, and the
        // caller normalizes what is reached.
        if (segments.Length < 2 || !IsHexLabel(segments[0]) || !_jsonRows.TryGetValue(segments[0], out var rowJson)) return null;
        JsonNode? cur;
        try { cur = JsonNode.Parse(rowJson, documentOptions: DeepJson); }
        catch (JsonException) { return null; }
        foreach (var seg in segments.Skip(1))
        {
            // NumberStyles.None rejects signs and whitespace, so an index is never negative. An
            // out-of-range or non-numeric segment on an array falls through to the element slot
            // names, else ends the walk.
            cur = cur switch
            {
                JsonArray a when int.TryParse(seg, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var idx)
                    && idx < a.Count => a[idx],
                // Element rows are fixed arrays; "type", "key" and "props" name their slots.
                JsonArray a when IsElement(a)
                    && (seg is "type" or "key" or "props") => a[seg == "type" ? 1 : seg == "key" ? 2 : 3],
                JsonObject o => o[seg],
                _ => null
            };
            if (cur is null) return null;
        }
        return cur;
    }

    /// <summary>True when the node is — or recursively contains — an unresolvable/client-reference sentinel.</summary>
    public static bool ContainsUnresolved(JsonNode? node) => node switch
    {
        JsonObject obj => obj.Any(kv => ContainsUnresolved(kv.Value)),
        JsonArray arr => arr.Any(ContainsUnresolved),
        JsonValue val => val.TryGetValue<string>(out var s) &&
                         (s == Unresolved || s.StartsWith(ClientComponentPrefix, StringComparison.Ordinal)),
        _ => false
    };

    /// <summary>
    /// Exposes JSON rows as normalized React Flight nodes; rows that are not JSON arrays or objects,
    /// or that fail to parse, are skipped.
    /// </summary>
    public IEnumerable<(string Label, JsonNode Node)> JsonRows()
    {
        foreach (var (label, raw) in _jsonRows)
        {
            // Scalar rows are skipped. Each enumeration reparses every row and normalizes it
            // without path resolution.
            if (raw.Length == 0 || raw[0] is not ('[' or '{')) continue;
            JsonNode? parsed;
            try { parsed = JsonNode.Parse(raw, documentOptions: DeepJson); }
            catch (JsonException) { continue; }
            if (parsed is not null) yield return (label, Normalize(parsed)!);
        }
    }

    /// <summary>
    /// Flattens React Flight nodes into readable text: arrays are children sequences, elements render
    /// their "children" prop, sentinels and other objects render nothing.
    /// </summary>
    public static string FlattenText(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s.Length > 0 && s[0] == '\0' ? "" : s,
        JsonValue v when v.TryGetValue<double>(out var n) => n.ToString(CultureInfo.InvariantCulture),
        JsonArray arr when IsElement(arr) =>
            arr[3] is JsonObject props ? FlattenText(props["children"]) : "",
        JsonArray arr => string.Concat(arr.Select(FlattenText)),
        _ => ""
    };

    public static bool IsElement(JsonArray a) =>
        a.Count >= 4 && a[0] is JsonValue v && v.TryGetValue<string>(out var tag) && tag == "$";
}
