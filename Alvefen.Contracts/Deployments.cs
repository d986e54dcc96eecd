using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alvefen.Contracts;

public sealed record InfrastructureDeploymentsDto(
    bool Enabled, bool RunnerAvailable, DateTimeOffset? RunnerSeenAt, string? RunnerMessage, DeploymentJobDto? ActiveJob);

/// <summary>HTTP body of POST /api/infrastructure/deployments/rollback.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RollbackRequestDto(string BackupId);

/// <summary>The wire contract of one hand-off envelope: a request file and the running file hold this;
/// the runner's JobState carries the same Id.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DeploymentRunnerRequest(
    Guid Id,
    string Action,   // deploy | dry-run | restore
    string App,      // api | web
    string Backup,
    string RequestedBy,
    DateTimeOffset RequestedAt,
    string? Signature = null);

/// <summary>The API↔runner hand-off contract, shared so it cannot drift between the two processes:
/// an HMAC-SHA256 over the envelope's own fields with a key file shared by API and elevated runner.
/// It upgrades "the polling runner trusts any file in the filesystem ACL" to "the op originated from
/// the API" — both processes recompute and compare, refusing on mismatch or an unreadable key. The
/// signature authenticates origin, not choices: the runner still applies every operator-only rule to
/// the request.</summary>
public static class DeploymentRequestSigner
{
    /// <summary>Machine secret kept out of the public web root by holding it under
    /// E:\AlvefenRuntime\deploy-signing.</summary>
    public const string DefaultKeyFile = @"E:\AlvefenRuntime\deploy-signing\request.key";

    /// <summary>Minimum HMAC-SHA256 key length in bytes that <see cref="ReadKey"/> accepts.</summary>
    public const int KeyBytes = 32;

    /// <summary>Returns null when the key file is absent, unreadable, not Base64 or shorter than
    /// <see cref="KeyBytes"/> — the caller decides what null means.</summary>
    public static byte[]? ReadKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Trim tolerates a trailing newline in the key file. Only the three caught exception
            // types become null; any other error propagates.
            var key = Convert.FromBase64String(File.ReadAllText(path).Trim());
            // A key of 31 bytes returns null; a key longer than 32 bytes is used whole.
            return key.Length >= KeyBytes ? key : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    public static DeploymentRunnerRequest Sign(DeploymentRunnerRequest request, byte[] key)
        => request with { Signature = Convert.ToBase64String(Mac(request, key)) };

    public static bool Verify(DeploymentRunnerRequest request, byte[] key)
    {
        var presented = request.Signature;
        // A null or empty signature never verifies, so an unsigned envelope is always refused.
        if (string.IsNullOrEmpty(presented)) return false;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(presented); }
        catch (FormatException) { return false; }
        // FixedTimeEquals returns false on a length mismatch, so a truncated or over-long
        // signature fails like a wrong one.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(bytes, Mac(request, key));
    }

    private static byte[] Mac(DeploymentRunnerRequest r, byte[] key)
        => System.Security.Cryptography.HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new object[]
        {
            "alvefen-deploy-request-v1", r.Id.ToString("N"), r.Action, r.App, r.Backup, r.RequestedBy,
            r.RequestedAt.UtcTicks,
        })));
}

/// <summary>The three legal values of DeploymentRunnerRequest.Action on the wire. Public so no
/// implementer spells the strings differently.</summary>
public static class DeploymentRunnerActions
{
    public const string Deploy = "deploy", DryRun = "dry-run", Restore = "restore";
    public static string For(DeploymentAction action) => action switch
    {
        DeploymentAction.DryRun => DryRun,
        DeploymentAction.Rollback => Restore,
        _ => Deploy,
    };
    /// <summary>
    /// ToAction never fails: any string other than dry-run or restore, including an unknown one,
    /// yields Deploy. All is the set to test membership against.
    /// </summary>
    public static DeploymentAction ToAction(string action) => action switch
    {
        DryRun => DeploymentAction.DryRun,
        Restore => DeploymentAction.Rollback,
        _ => DeploymentAction.Deploy,
    };
    /// <summary>
    /// Ordinal comparison, so "Deploy" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Deploy, DryRun, Restore,
    };
}

/// <summary>One step of the runner's state file. The runner persists Label so it survives a restart.</summary>
public sealed class DeploymentJobStateStep
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DeploymentStepState State { get; set; }
}

/// <summary>The runner's state file for one job.</summary>
public sealed class DeploymentJobState
{
    public Guid Id { get; set; }
    public string App { get; set; } = "";
    public string Action { get; set; } = "";
    public DeploymentJobStatus Status { get; set; }
    public List<DeploymentJobStateStep> Steps { get; set; } = new();
    public string? CurrentStep { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public int? ExitCode { get; set; }
    public bool RollbackPerformed { get; set; }
    public string? TargetVersion { get; set; }
    public string? BackupId { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public string? RequestedBy { get; set; }
    /// <summary>
    /// Derived from Status and never written to the state file.
    /// </summary>
    [JsonIgnore]
    public bool IsTerminal => Status is DeploymentJobStatus.Succeeded or DeploymentJobStatus.Failed or DeploymentJobStatus.RolledBack;
}

/// <summary>jobs/runner.json — the runner's heartbeat: its PID, version and the time it was written.</summary>
/// <param name="Blocked">The decision a rejected request produced, so a refusal that never became a job
/// can still be explained. Null while the runner is healthy.</param>
public sealed record DeploymentRunnerHeartbeat(int Pid, string Version, DateTimeOffset At, string? Blocked = null);

public static partial class DeploymentJobFiles
{
    public const string RequestsFolder = "requests", RunningFolder = "running", JobsFolder = "jobs", ApiFolder = "api";
    public const string HeartbeatFile = "runner.json";
    public const string BackupIdRegex = @"^\d{8}-\d{6}$";
    public const int WriteAttempts = 8;

    /// <summary>One pattern for the whole contract, so every caller validates backup ids the same way.</summary>
    [GeneratedRegex(BackupIdRegex, RegexOptions.CultureInvariant)]
    public static partial Regex BackupIdPattern();

    public static string FileId(Guid id) => id.ToString("N");
    public static string RequestPath(string root, Guid id) => Path.Combine(root, RequestsFolder, FileId(id) + ".json");
    public static string RunningPath(string root, Guid id) => Path.Combine(root, RunningFolder, FileId(id) + ".json");
    public static string StatePath(string root, Guid id) => Path.Combine(root, JobsFolder, FileId(id) + ".state.json");
    public static string LogPath(string root, Guid id) => Path.Combine(root, JobsFolder, FileId(id) + ".log");
    public static string MetaPath(string root, Guid id) => Path.Combine(root, ApiFolder, FileId(id) + ".request.json");
    public static string AuditedPath(string root, Guid id) => Path.Combine(root, ApiFolder, FileId(id) + ".audited");
    public static string ApiStatePath(string root, Guid id) => Path.Combine(root, ApiFolder, FileId(id) + ".state.json");
    public static string HeartbeatPath(string root) => Path.Combine(root, JobsFolder, HeartbeatFile);

    public static Guid? IdFromFileName(string fileName)
    {
        var stem = fileName.IndexOf('.');
        // The first dot must sit at index 32, the length of the "N" form, so every suffix (.json,
        // .state.json, .log, .audited) maps back to the same id. A name with no dot gives -1 and
        // returns null.
        return stem == 32 && Guid.TryParseExact(fileName[..stem], "N", out var id) ? id : null;
    }

    /// <summary>A valid backup id: one anchored match plus the real round-trip. The pattern alone does
    /// not enforce calendar and time rules, so the parse closes that gap.</summary>
    public static bool IsValidBackupId(string? value) =>
        value is { Length: 15 } && BackupIdPattern().IsMatch(value) &&
        DateTime.TryParseExact(value, "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

    /// <summary>Web defaults with enums written as strings; used by <see cref="WriteAtomic{T}"/> and
    /// <see cref="TryRead{T}"/>.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Write-then-rename so a reader never sees a half-written file; bounded retry because
    /// Windows readers may hold no-share handles.</summary>
    public static void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh Guid per call keeps concurrent writers of the same path from sharing a temp
        // file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // new UTF8Encoding(false), not File.WriteAllText's UTF-8 default: that encoding writes an EF BB BF
        // preamble and WindowsPowerShell5's ConvertFrom-Json throws on it.
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
                    else File.Move(temp, path, overwrite: true);
                    return;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < WriteAttempts)
                {
                    // Backoff grows 25, 50 … 175 ms; seven sleeps total 700 ms before the eighth
                    // failure propagates.
                    Thread.Sleep(25 * attempt);
                }
            }
        }
        catch
        {
            // The temp file is removed on any failure; a delete error is swallowed so the original
            // exception is rethrown.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    public static T? TryRead<T>(string path) where T : class
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Sharing ReadWrite and Delete keeps this reader from blocking a writer's Replace
                // or Move.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), Json);
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(20); }
            catch (JsonException) { return null; }
        }
        // Three failed attempts, 20 ms apart, also end in null.
        return null;
    }
}
