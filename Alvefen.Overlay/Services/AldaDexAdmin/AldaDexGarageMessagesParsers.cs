/*
 * Turns the props JSON of one named component in an AldaDex RSC payload into page state for the
 * Garage or Messages admin page. Each parser finds its component's props and returns null when the
 * component is absent. It also returns null when a required property is missing or has the wrong
 * kind, so a single malformed entry discards the whole page. Optional fields go through the
 * private helpers, which fall back to null, false or placeholder slots instead of throwing. Garage
 * keeps only the dinos of the requested owner. Messages keeps only recipients with a valid
 * SteamID64.
 */
using System.Globalization;
using System.Text.Json;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>A player message sent from the Messages page.</summary>
public sealed record SentPlayerMessage(
    string? Id,
    string SteamId,
    string? PlayerName,
    string Body,
    string SenderName,
    bool Read,
    DateTimeOffset? CreatedAt);

/// <summary>Recipients the admin can message, plus a sample of recently sent messages.</summary>
public sealed record MessagesPageState(
    IReadOnlyList<MessageRecipient> Players,
    IReadOnlyList<SentPlayerMessage> Sent);

/// <summary>Hand-written parsers for the Garage and Messages admin pages.</summary>
public static class AldaDexGarageMessagesParsers
{
    /// <summary>AldaDex allows 1000 characters per player message.</summary>
    public const int MaxMessageLength = 1000;

    /// <summary>Elder types the garage dino editor offers.</summary>
    public static readonly IReadOnlyList<string> ElderTypes = ["none", "frail", "prime"];

    /// <summary>The Garage page. Only dinos owned by <paramref name="steamId"/> are kept.</summary>
    public static GarageAdminState? ParseGarage(AldaDexRscPayload payload, string? steamId)
    {
        var json = payload.FindComponentPropsJson("GarageTable");
        if (json is null)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var mutations = root.GetProperty("mutations").EnumerateArray()
                .Select(m => m.GetString() ?? "").Where(m => m.Length > 0).ToList();

            // The id, label and steamId properties are required, and a missing one throws
            // KeyNotFoundException. Dinos are filtered by ordinal match on SteamId, which is never
            // null because of the fallback to "". So a null steamId keeps no dinos, and dinos with
            // an empty id are dropped.
            var dinos = root.GetProperty("dinos").EnumerateArray()
                .Select(d => new GarageAdminDino(
                    d.GetProperty("id").GetString() ?? "",
                    d.GetProperty("label").GetString() ?? "",
                    d.GetProperty("steamId").GetString() ?? "",
                    Str(d, "gender"),
                    Num(d, "growth"),
                    Num(d, "health"),
                    Num(d, "hunger"),
                    Num(d, "maxHunger"),
                    Num(d, "thirst"),
                    Num(d, "maxThirst"),
                    Date(d, "parkedAt"),
                    Group(d, "active"),
                    Group(d, "parent"),
                    Group(d, "elderA"),
                    Group(d, "elderB"),
                    d.TryGetProperty("isPrimeElder", out var prime) && prime.ValueKind == JsonValueKind.True))
                .Where(d => d.Id.Length > 0 && string.Equals(d.SteamId, steamId, StringComparison.Ordinal))
                .ToList();

            // Both permission flags are true only when the JSON holds a literal true. They are
            // false when the flag is missing, is a string such as "true", or is any other value.
            return new GarageAdminState(Bool(root, "canEdit"), Bool(root, "canAdminGarage"), mutations, dinos);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or
                                       InvalidOperationException or FormatException)
        {
            // Catching these four exception types turns any unexpected shape, such as a non-array
            // list or a non-string id, into a null page rather than a partial one.
            return null;
        }
    }

    /// <summary>The Messages page — recipients and recently sent messages.</summary>
    public static MessagesPageState? ParseMessages(AldaDexRscPayload payload)
    {
        var json = payload.FindComponentPropsJson("MessagesManager");
        if (json is null)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Recipients are filtered with the same IsSteamId check that message validation
            // applies. So any entry the form offers passes that recipient check.
            var players = root.GetProperty("players").EnumerateArray()
                .Select(p => new MessageRecipient(
                    p.GetProperty("steamId").GetString() ?? "",
                    p.GetProperty("name").GetString() ?? "",
                    Bool(p, "online")))
                .Where(p => IsSteamId(p.SteamId))
                .ToList();

            // Sent messages are not filtered. A JSON null id or steamId becomes "", and missing
            // optional text fields become "" as well.
            var sent = root.GetProperty("sent").EnumerateArray()
                .Select(s => new SentPlayerMessage(
                    s.GetProperty("id").GetString() ?? "",
                    s.GetProperty("steamId").GetString() ?? "",
                    Str(s, "playerName") ?? "",
                    Str(s, "body") ?? "",
                    Str(s, "senderName") ?? "",
                    Bool(s, "read"),
                    Date(s, "createdAt")))
                .ToList();

            return new MessagesPageState(players, sent);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or JsonException or
                                       InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    // A 17-digit SteamID64.
    public static bool IsSteamId(string? id) =>
        id is { Length: 17 } && id.All(char.IsAsciiDigit) && id.StartsWith("7656", StringComparison.Ordinal);

    /// <summary>
    /// A property that is present but not a string, such as a number or null, yields null instead
    /// of throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static double? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// A missing or non-array group becomes four "None" slots, and null entries inside an array
    /// also become "None". A number inside the array makes GetString throw
    /// InvalidOperationException, which fails the whole parse.
    /// </summary>
    private static IReadOnlyList<string> Group(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetString() ?? "None").ToList()
            : ["None", "None", "None", "None"];

    // RSC date props serialize as "$D<iso>"; plain ISO strings parse too.
    private static DateTimeOffset? Date(JsonElement e, string name)
    {
        var text = Str(e, name);
        if (text is null)
        {
            return null;
        }

        // A value of "$D" followed by an ISO timestamp is reduced to the ISO part. Plain strings
        // pass through unchanged.
        if (text.StartsWith("$D", StringComparison.Ordinal))
        {
            text = text[2..];
        }

        // AssumeUniversal reads a timestamp without an offset as UTC. Text that cannot be parsed
        // yields null rather than an error.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var date) ? date : null;
    }
}
