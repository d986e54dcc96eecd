/*
 * Records overlay failures as redacted entries in a JSON file in the logs directory and returns
 * them for display. Each Record method builds an entry, trims identity fields with Clean and
 * passes free text through Redact. Append then merges the entry into the stored list by Id, keeps
 * the newest 500 and raises Changed. Read, Append and Clear all take one lock; Append calls Read
 * while holding it, which works because C# monitor locks are reentrant. I/O errors are swallowed,
 * so a missing or unreadable file reads as an empty log.
 */
namespace Alvefen.Overlay.Services;

using Alvefen.Overlay.Models;
using System.IO;
using System.Text.Json;

/// <summary>
/// Lokale Fehler des Overlays. Secrets werden vor jeder Persistenz defensiv redigiert.
/// </summary>
public sealed class DiagnosticEntry
{
    /// <summary>
    /// Id is also the merge key in Append: storing an entry whose Id matches an existing one,
    /// ignoring case, replaces that entry.
    /// </summary>
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public string Severity { get; set; } = "Fehler";
    public string Action { get; set; } = "API-Aktion";
    public string Summary { get; set; } = "";
    public string Method { get; set; } = "";
    public string Path { get; set; } = "";
    public int? StatusCode { get; set; }
    public string DiscordName { get; set; } = "";
    public string DiscordId { get; set; } = "";
    public string SteamId { get; set; } = "";
    public string AdminPage { get; set; } = "";
    public string AdminSubPage { get; set; } = "";
    public string Details { get; set; } = "";

    /// <summary>
    /// Time is stored in UTC and converted to local time only for display.
    /// </summary>
    public string TimeText => Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    public string StatusText => StatusCode is null ? Severity : $"HTTP {StatusCode}";
    /// <summary>
    /// Uses the Discord name if set, otherwise the Steam id, and a dash when both are blank.
    /// </summary>
    public string UserText => string.IsNullOrWhiteSpace(DiscordName)
        ? (string.IsNullOrWhiteSpace(SteamId) ? "–" : SteamId)
        : DiscordName;
    public string CopyText =>
        $"{Id}\nZeit: {TimeText}\nStatus: {StatusText}\nAktion: {Action}\nBenutzer: {UserText}\nRoute: {Method} {Path}\nGrund: {Summary}\nDetails: {Details}";
}

public static class DiagnosticLog
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string DirectoryPath = Path.Combine(OverlayEdition.LogsDir);
    private static readonly string FilePath = Path.Combine(DirectoryPath, "diagnostics.json");

    public static event Action? Changed;

    public static DiagnosticEntry RecordApiFailure(AppSettings settings, string method, string path, int? statusCode,
        string summary, string details = "", string serverId = "")
    {
        var entry = new DiagnosticEntry
        {
            Id = string.IsNullOrWhiteSpace(serverId) ? NewId() : Clean(serverId, 80),
            Time = DateTime.UtcNow,
            Severity = "Fehler",
            Action = ActionName(method, path),
            Summary = Redact(summary, 1200),
            Method = Clean(method, 12),
            Path = Redact(path.Split('?')[0], 500),
            StatusCode = statusCode,
            DiscordName = Clean(settings.DiscordName, 120),
            DiscordId = Clean(settings.DiscordUserId, 40),
            SteamId = Clean(settings.SteamId, 40),
            Details = Redact(details, 3500)
        };
        Append(entry);
        return entry;
    }

    public static DiagnosticEntry RecordException(string action, Exception exception)
    {
        var entry = new DiagnosticEntry
        {
            Id = NewId(), Time = DateTime.UtcNow, Severity = "Fehler",
            Action = Clean(action, 160), Summary = Redact(exception.Message, 1200),
            Details = Redact(ExceptionDetails(exception), 8000)
        };
        Append(entry);
        return entry;
    }

    public static DiagnosticEntry RecordAdminException(string page, string subPage, string action,
        Exception exception)
    {
        var entry = new DiagnosticEntry
        {
            Id = NewId(),
            Time = DateTime.UtcNow,
            Severity = "Fehler",
            AdminPage = Clean(page, 80),
            AdminSubPage = Clean(subPage, 160),
            Action = Clean(string.IsNullOrWhiteSpace(action)
                ? $"F8 Admin · {page}"
                : $"F8 Admin · {page} · {action}", 240),
            Summary = Redact(exception.Message, 1200),
            Details = Redact(ExceptionDetails(exception), 8000)
        };
        Append(entry);
        return entry;
    }

    /// <summary>
    /// Starts with the full top-level text, then adds each inner exception in the chain again under
    /// its own header; Redact later cuts the result to 8000 characters.
    /// </summary>
    private static string ExceptionDetails(Exception exception)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(exception.ToString());
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        {
            builder.AppendLine();
            builder.AppendLine("INNER EXCEPTION:");
            builder.AppendLine(inner.ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns at most the 500 newest entries by Time, or an empty list when the file is absent,
    /// deserializes to null or fails to parse.
    /// </summary>
    public static IReadOnlyList<DiagnosticEntry> Read()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return Array.Empty<DiagnosticEntry>();
                var entries = JsonSerializer.Deserialize<List<DiagnosticEntry>>(File.ReadAllText(FilePath));
                return entries?.OrderByDescending(entry => entry.Time).Take(500).ToList() ?? [];
            }
            catch { return Array.Empty<DiagnosticEntry>(); }
        }
    }

    /// <summary>
    /// Reads and parses the file on every access and counts entries whose Severity is "Fehler" in
    /// any casing.
    /// </summary>
    public static int ErrorCount =>
        Read().Count(entry => entry.Severity.Equals("Fehler", StringComparison.OrdinalIgnoreCase));

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch { }
        }
        // Raised outside the lock, even when the delete failed.
        Changed?.Invoke();
    }

    private static void Append(DiagnosticEntry entry)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // Read returns the list newest first, so putting the new entry at index 0 and
                // keeping the first 500 drops the oldest ones.
                var entries = Read().Where(existing =>
                    !existing.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                entries.Insert(0, entry);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entries.Take(500), JsonOptions));
            }
            catch { }
        }
        // Listeners are notified even if the write failed. The call sits outside the lock, so a
        // handler that calls Read does not run while the lock is held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Known garage and teleport routes map to fixed labels, and the /swap test runs first when a
    /// path holds several keywords. Any other path becomes the upper-cased method plus the path
    /// without its query, e.g. "post" and "/api/x?y=1" give "POST /api/x".
    /// </summary>
    private static string ActionName(string method, string path)
    {
        if (path.Contains("/swap", StringComparison.OrdinalIgnoreCase)) return "Garage Swap";
        if (path.Contains("/unpack", StringComparison.OrdinalIgnoreCase)) return "Garage Unpack";
        if (path.Contains("/pack", StringComparison.OrdinalIgnoreCase)) return "Garage Pack";
        if (path.Contains("/teleport", StringComparison.OrdinalIgnoreCase)) return "Teleport";
        return $"{method.ToUpperInvariant()} {path.Split('?')[0]}";
    }

    /// <summary>
    /// "LOCAL-" plus the eight-digit UTC date and a dash take 15 characters, so cutting to 22 keeps
    /// seven hex digits of the GUID, all upper-cased.
    /// </summary>
    private static string NewId() =>
        $"LOCAL-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid():N}"[..22].ToUpperInvariant();

    /// <summary>
    /// Null becomes empty, and the value is trimmed and then cut to max characters, e.g. "  abc "
    /// with max 2 gives "ab".
    /// </summary>
    private static string Clean(string? value, int max) => (value ?? "").Trim()[..Math.Min((value ?? "").Trim().Length, max)];

    /// <summary>
    /// Masks the token after "Bearer" and the value after a token, secret, password, authorization
    /// or session key followed by = or :. The value match stops at whitespace, a comma, a semicolon
    /// or a closing brace or bracket, e.g. "password=abc;x" becomes "password=[REDACTED];x".
    /// </summary>
    private static string Redact(string? value, int max)
    {
        var text = value ?? "";
        text = System.Text.RegularExpressions.Regex.Replace(text,
            "(?i)(Bearer\\s+)[A-Za-z0-9._~+/=-]+", "$1[REDACTED]");
        text = System.Text.RegularExpressions.Regex.Replace(text,
            "(?i)(token|secret|password|authorization|session)(\\s*[=:]\\s*)[^\\s,;\\}\\]]+",
            "$1$2[REDACTED]");
        // Text longer than max is cut to max characters plus an ellipsis, so the result can be one
        // character longer than max.
        return text.Length <= max ? text : text[..max] + "…";
    }
}
