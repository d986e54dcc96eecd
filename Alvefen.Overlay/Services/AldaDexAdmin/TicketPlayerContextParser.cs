/*
 * Turns a ticket's player JSON object into a TicketPlayerContext. Parse reads each field through
 * small helpers: Text keeps trimmed non-blank strings, AsNumber accepts native numbers or numeric
 * strings, Count keeps non-negative whole numbers and Flag keeps booleans. A field of the wrong
 * kind becomes null instead of failing. Positions pass through Position and then
 * AdminPositionRules.Known, so incomplete or all-zero coordinates yield no position.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.Globalization;
using System.Text.Json.Nodes;
using Alvefen.Overlay.Models;

// Decoder for the Ticket-Kontext player object. Identifiers that fail their
// pattern are dropped, and garbled nesting yields no result at all.
public static class TicketPlayerContextParser
{
    private static readonly System.Text.RegularExpressions.Regex SteamId64 =
        new("^7656\\d{13}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Matches only strings made entirely of 15 to 21 digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Snowflake =
        new(@"^\d{15,21}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static TicketPlayerContext? Parse(JsonObject? player)
    {
        if (player == null)
        {
            return null;
        }

        try
        {
            var steamId = Text(player, "steamId");
            var discordId = Text(player, "discordId");
            // A steamId that fails the pattern becomes null, while the rest of the context is
            // still built.
            var verifiedSteamId = steamId is not null && SteamId64.IsMatch(steamId) ? steamId : null;
            var islandName = Text(player, "name");
            var ingameName = Text(player, "ingameName");
            var verifiedDiscordId = discordId is not null && Snowflake.IsMatch(discordId) ? discordId : null;
            // A createdContext that is not an object, or whose dino carries no facts, gives null.
            var createdDino = player["createdContext"] is JsonObject created ? Dino(created) : null;
            // Each live field is read on its own, so a missing name still leaves growth, position
            // and the online flag intact.
            var live = player["live"] is JsonObject l
                ? new TicketPlayerLive(Text(l, "name"), Text(l, "className"), Number(l, "growth"),
                    Position(l["pos"]), Flag(l, "online"), Text(l, "lastSeenAt"))
                : null;
            var activeWarns = Count(player, "activeWarns");
            var totalBans = Count(player, "totalBans");
            // A prevTickets value that is not an array gives null here rather than an empty list.
            var previous = player["prevTickets"] is JsonArray prev ? Previous(prev) : null;
            return new TicketPlayerContext(verifiedSteamId, islandName, ingameName, verifiedDiscordId,
                createdDino, live, activeWarns, totalBans, previous);
        }
        catch
        {
            return null; // garbled nesting → no result, not a crashed panel
        }
    }

    private static TicketPlayerDino? Dino(JsonObject o)
    {
        var dino = new TicketPlayerDino(Text(o, "className"), Number(o, "growth"), Position(o["pos"]));
        // Returns null when all three values are null, so the caller sees no created dino at all.
        return dino.Species == null && dino.Growth == null && dino.Position == null ? null : dino;
    }

    private static IReadOnlyList<TicketPreviousTicket> Previous(JsonArray rows)
    {
        var result = new List<TicketPreviousTicket>();
        foreach (var r in rows)
        {
            if (r is not JsonObject o) continue;
            var number = Count(o, "number");
            // Skips rows without a positive whole number: 0, -3 and 2.5 drop out, while the string
            // "7" is kept as 7.
            if (number == null || number.Value <= 0) continue;
            // A missing subject becomes an empty string, but a missing status stays null.
            result.Add(new TicketPreviousTicket(number.Value, Text(o, "subject") ?? "", Text(o, "status")));
        }
        return result;
    }

    // Accepts a "x,y,z" string, an {x,y,z} object (lowercase or capitalized) and
    // an [x,y,z] array. Missing/unparseable → no position, never fallen back.
    public static AdminWorldPosition? Position(JsonNode? node)
    {
        double? x = null, y = null, z = null;
        switch (node)
        {
            case JsonValue v when v.TryGetValue<string>(out var raw):
                // Empty pieces are removed, so "1,,2,3" still gives three parts and is accepted.
                var parts = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length != 3) return null;
                x = ParseDouble(parts[0]); y = ParseDouble(parts[1]); z = ParseDouble(parts[2]);
                break;
            case JsonObject o:
                // The lowercase key wins; the capitalized key is read only when the lowercase one
                // is missing or not numeric.
                x = Number(o, "x") ?? Number(o, "X");
                y = Number(o, "y") ?? Number(o, "Y");
                z = Number(o, "z") ?? Number(o, "Z");
                break;
            // Arrays of any other length, and any other node kind, fall through with every axis
            // still null.
            case JsonArray arr when arr.Count == 3:
                x = AsNumber(arr[0]); y = AsNumber(arr[1]); z = AsNumber(arr[2]);
                break;
        }
        return AdminPositionRules.Known(x, y, z);
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on every machine locale; NumberStyles.Float
    /// allows exponents such as "1e3" but not thousands separators.
    /// </summary>
    private static double? ParseDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Gives null for a missing key, a non-string value or a whitespace-only string.
    /// </summary>
    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue { } v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    private static double? Number(JsonObject o, string key) => AsNumber(o[key]);

    // Numbers may arrive JSON-native or as numeric strings.
    private static double? AsNumber(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // Native numbers are tried first, then numeric strings such as "12.5"; non-finite results
        // give null.
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d)) return d;
        return v.TryGetValue<string>(out var s) && ParseDouble(s) is { } p && double.IsFinite(p) ? p : null;
    }

    /// <summary>
    /// Uses a 1e-9 tolerance: 3.0000000001 gives 3, while 3.5, -1 and values above int.MaxValue
    /// give null.
    /// </summary>
    private static int? Count(JsonObject o, string key) =>
        Number(o, key) is { } d && d >= 0 && d <= int.MaxValue && Math.Abs(d - Math.Round(d)) < 1e-9
            ? (int)Math.Round(d) : null;

    /// <summary>
    /// Only a JSON boolean counts, so the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
