namespace Alvefen.Overlay.Services.AldaDexAdmin;

using System.IO;
using System.Text.Json;

/// <summary>
/// One structured audit record per admin write attempt. Unsuccessful attempts are
/// recorded too (Success = false). Never contains the raw Supabase token.
/// </summary>
public sealed record AdminAuditRecord(
    DateTimeOffset Timestamp,
    string AdminAlvefenUserId,
    string AdminSteamId,
    Guid ServerId,
    string TargetSteamId,
    string Action,
    string Reason,
    IReadOnlyList<string> ChangedFields,
    bool Success,
    string? Error,
    string CorrelationId,
    string? AldaDexServerId = null,
    string? Scope = null,
    IReadOnlyDictionary<string, string>? Details = null) {
}

public static class AldaDexAdminAuditLog {
    public static string ToJsonLine(AdminAuditRecord record) =>
        JsonSerializer.Serialize(record);

    public static void Write(AdminAuditRecord record) {
        try {
            // The logs directory is resolved on every write, so each record goes into the current
            // OverlayEdition.LogsDir.
            var path = Path.Combine(OverlayEdition.LogsDir, "admin-writes-audit.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The trailing newline keeps one JSON object per line, so the file stays
            // line-delimited JSON across appends.
            File.AppendAllText(path, ToJsonLine(record) + "\n");
        } catch {
            // Audit logging must never affect the admin flow it records.
        }
    }
}
