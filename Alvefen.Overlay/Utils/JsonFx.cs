/*
 * Reads loosely shaped JSON trees built with System.Text.Json.Nodes. Get walks a dot-separated
 * path through objects, matching keys case-insensitively, and through arrays by numeric index.
 * Pick, FirstString, FirstNumber and FirstNode try several paths in turn and keep the first hit.
 * Str, Num and Bool turn whatever node they get into a string, double or bool, and return a
 * caller-supplied fallback instead of throwing. FindFirstStringByKey and FindFirstNumberByKey
 * search the whole tree for any of a set of key names, down to a fixed depth.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Utils
{
    public static class JsonFx
    {
        /// <summary>
        /// A path that resolves to a JSON null property counts as a miss, so the next name is
        /// tried.
        /// </summary>
        public static JsonNode? Pick(JsonNode? node, params string[] names)
        {
            if (node == null) return null;
            foreach (var n in names)
            {
                var v = Get(node, n);
                if (v != null) return v;
            }
            return null;
        }

        public static JsonNode? Get(JsonNode? node, string path)
        {
            JsonNode? cur = node;
            if (cur == null || string.IsNullOrWhiteSpace(path)) return null;

            // Empty segments and surrounding spaces are dropped, so "a..b" and " a . b " both walk
            // a then b. For example, "items.0.name" on {"items":[{"name":"x"}]} steps into items,
            // then index 0, then name.
            foreach (var raw in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (cur is JsonObject o)
                    cur = TryGetCaseInsensitive(o, raw);
                else if (cur is JsonArray a && int.TryParse(raw, out var idx) && idx >= 0 && idx < a.Count)
                    cur = a[idx];
                else
                    return null;
            }
            return cur;
        }

        /// <summary>
        /// The exact lookup is tried first. The fallback scan returns the first property in the
        /// object's order whose name matches ignoring case, so with both "Name" and "name" present
        /// and key "NAME", whichever comes first wins.
        /// </summary>
        private static JsonNode? TryGetCaseInsensitive(JsonObject obj, string key)
        {
            if (obj.TryGetPropertyValue(key, out var exact)) return exact;
            foreach (var kv in obj)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        public static string Str(JsonNode? node, string fallback = "")
        {
            if (node == null) return fallback;
            try
            {
                if (node is JsonValue val)
                {
                    if (val.TryGetValue<string>(out var s))
                    {
                        // Whitespace-only strings and the literal texts null and undefined count
                        // as absent. Any other string is returned untrimmed.
                        if (string.IsNullOrWhiteSpace(s)) return fallback;
                        var t = s.Trim();
                        if (t.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                            t.Equals("undefined", StringComparison.OrdinalIgnoreCase))
                            return fallback;
                        return s;
                    }
                    // Whole numbers are tried before double, so 42 prints "42". Doubles keep at
                    // most two decimals, so 3.14159 gives "3.14".
                    if (val.TryGetValue<long>(out var l)) return l.ToString(CultureInfo.InvariantCulture);
                    if (val.TryGetValue<double>(out var d)) return d.ToString("0.##", CultureInfo.InvariantCulture);
                    if (val.TryGetValue<bool>(out var b)) return b ? "true" : "false";
                }
                // Objects, arrays and values of any other type are returned as their JSON text.
                return node.ToJsonString()!;
            }
            catch
            {
                return fallback;
            }
        }

        public static double Num(JsonNode? node, double fallback = 0)
        {
            if (node == null) return fallback;
            try
            {
                if (node is JsonValue val)
                {
                    if (val.TryGetValue<double>(out var d)) return d;
                    if (val.TryGetValue<int>(out var i)) return i;
                    if (val.TryGetValue<long>(out var l)) return l;
                    if (val.TryGetValue<string>(out var s))
                    {
                        // Commas become points, so "3,5" reads as 3.5. A thousands-separated
                        // "1,234.5" becomes "1.234.5", fails to parse and yields the fallback.
                        s = s.Trim().Replace(',', '.');
                        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var x))
                            return x;
                    }
                }
            }
            catch { }
            return fallback;
        }

        public static bool Bool(JsonNode? node, bool fallback = false)
        {
            if (node == null) return fallback;
            try
            {
                if (node is JsonValue val)
                {
                    if (val.TryGetValue<bool>(out var b)) return b;
                    if (val.TryGetValue<string>(out var s))
                    {
                        if (bool.TryParse(s, out var p)) return p;
                        // When the text is not a bool literal, only "1", "yes" and "online" count
                        // as true. Every other string, including "0", gives false rather than the
                        // fallback.
                        return s == "1" || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("online", StringComparison.OrdinalIgnoreCase);
                    }
                    // Non-zero integers are true. A value like 0.5 fails the int conversion and
                    // yields the fallback.
                    if (val.TryGetValue<int>(out var i)) return i != 0;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Null, objects and primitives become a new empty array that is not attached to the tree,
        /// so adding to it leaves the source unchanged.
        /// </summary>
        public static JsonArray Array(JsonNode? node) => node as JsonArray ?? new JsonArray();

        /// <summary>
        /// An object yields its property values in order and drops the keys, so callers can iterate
        /// arrays and objects alike.
        /// </summary>
        public static IEnumerable<JsonNode?> Children(JsonNode? node)
        {
            if (node is JsonArray arr) return arr;
            if (node is JsonObject obj) return obj.Select(kv => kv.Value);
            return Enumerable.Empty<JsonNode?>();
        }

        public static string FirstString(JsonNode? root, string fallback, params string[] paths)
        {
            foreach (var p in paths)
            {
                // A path that resolves to a blank or placeholder string is skipped and the next
                // path is tried.
                var s = Str(Get(root, p), "");
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return fallback;
        }

        public static double FirstNumber(JsonNode? root, double fallback, params string[] paths)
        {
            foreach (var p in paths)
            {
                var n = Get(root, p);
                // The first path that exists decides the result. If its value cannot be read as a
                // number, the fallback is returned and later paths are not tried.
                if (n != null) return Num(n, fallback);
            }
            return fallback;
        }

        public static JsonNode? FirstNode(JsonNode? root, params string[] paths)
        {
            foreach (var p in paths)
            {
                var n = Get(root, p);
                if (n != null) return n;
            }
            return null;
        }

        public static string? FindFirstStringByKey(JsonNode? node, params string[] keys)
        {
            if (node == null) return null;
            // Blank keys are discarded and matching ignores case. With no usable keys nothing can
            // match, so the result is null.
            var set = new HashSet<string>(keys.Where(k => !string.IsNullOrWhiteSpace(k)), StringComparer.OrdinalIgnoreCase);
            return FindFirstStringByKeyInternal(node, set, 0);
        }

        public static double? FindFirstNumberByKey(JsonNode? node, params string[] keys)
        {
            if (node == null) return null;
            var set = new HashSet<string>(keys.Where(k => !string.IsNullOrWhiteSpace(k)), StringComparer.OrdinalIgnoreCase);
            return FindFirstNumberByKeyInternal(node, set, 0);
        }

        /// <summary>
        /// All of an object's own keys are checked before descending into any child, so a shallow
        /// match beats a deeper one that comes earlier. Below that, the search is depth-first in
        /// property and element order. Nodes more than eight levels below the start node are not
        /// examined.
        /// </summary>
        private static string? FindFirstStringByKeyInternal(JsonNode? node, HashSet<string> keys, int depth)
        {
            if (node == null || depth > 8) return null;
            if (node is JsonObject o)
            {
                foreach (var kv in o)
                {
                    if (keys.Contains(kv.Key))
                    {
                        // A matching key whose value is blank or placeholder text is passed over,
                        // so a later key or a child can supply the result.
                        var s = Str(kv.Value, "");
                        if (!string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
                foreach (var kv in o)
                {
                    var s = FindFirstStringByKeyInternal(kv.Value, keys, depth + 1);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var it in arr)
                {
                    var s = FindFirstStringByKeyInternal(it, keys, depth + 1);
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        private static double? FindFirstNumberByKeyInternal(JsonNode? node, HashSet<string> keys, int depth)
        {
            if (node == null || depth > 8) return null;
            if (node is JsonObject o)
            {
                foreach (var kv in o)
                {
                    if (keys.Contains(kv.Key))
                    {
                        // NaN is used as the fallback so that a failed conversion can be told
                        // apart from a real zero. The string parse below then retries values that
                        // Num could not read.
                        var n = Num(kv.Value, double.NaN);
                        if (!double.IsNaN(n)) return n;
                        var s = Str(kv.Value, "");
                        if (!string.IsNullOrWhiteSpace(s) && double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                            return d;
                    }
                }
                foreach (var kv in o)
                {
                    var d = FindFirstNumberByKeyInternal(kv.Value, keys, depth + 1);
                    if (d.HasValue) return d;
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var it in arr)
                {
                    var d = FindFirstNumberByKeyInternal(it, keys, depth + 1);
                    if (d.HasValue) return d;
                }
            }
            return null;
        }
    }
}
