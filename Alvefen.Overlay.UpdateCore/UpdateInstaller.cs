using System.Diagnostics;
using System.Text.Json;

namespace Alvefen.Overlay.UpdateCore;

/// <summary>
/// Installer lifecycle: wait for the exact old parent process, atomically back up and
/// replace, verify the binary hash again, run the new binary with a state-file health check, roll
/// back on failure.
/// </summary>
public sealed class UpdateInstaller
{
    public TimeSpan ParentTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>'--install-update &lt;instruction&gt;': result JSON + exit 0 healthy, nonzero failed.</summary>
    public async Task<int> RunAsync(string instructionPath, CancellationToken ct = default)
    {
        var resultPath = instructionPath + ".result";
        string dataRoot;
        try
        {
            dataRoot = UpdatePaths.DataRootOfInstruction(instructionPath)
                       ?? throw new IOException("Instruction is outside Alvefen data root.");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            UpdatePaths.Log("installer refused instruction location: " + ex.GetType().Name);
            return 2;
        }

        UpdateInstruction instruction;
        try
        {
            await using var stream = File.OpenRead(instructionPath);
            instruction = JsonSerializer.Deserialize<UpdateInstruction>(stream, UpdateManifest.Json)
                          ?? throw new InvalidDataException("empty instruction");
            Validate(instruction);
            File.WriteAllText(instructionPath + ".accepted", instruction.Nonce); // the overlay waits for this to shut down
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            UpdatePaths.Log("installer rejected instruction: " + ex.GetType().Name);
            ReportResult(resultPath, "failed", ex.GetType().Name);
            return 2;
        }

        UpdatePaths.Log($"installing {instruction.Version} (target {instruction.TargetPath}, sha {instruction.Sha256[..8]})");
        var staged = instruction.ReadyPath; // the verified download beside the instruction
        var replaced = false;
        Process? started = null;
        try
        {
            await WaitForParentAsync(instruction, ct); // blocks until the OLD process is really gone

            // Verify the staged release again, then make sure no other installed instance holds the old EXE.
            await using (var stream = File.OpenRead(staged))
            {
                if (stream.Length != instruction.Size || await UpdateDownloader.Sha256HexAsync(stream, ct) != instruction.Sha256)
                {
                    throw new InvalidDataException("Staged update no longer matches its manifest.");
                }
            }
            RefuseOtherInstances(instruction.TargetPath);

            var target = instruction.TargetPath;
            await RetryFileOperationAsync(() => DeleteBackup(target), ct);
            await RetryFileOperationAsync(() => File.Replace(staged, target, BackupPath(target)), ct); // atomic
            replaced = true;
            UpdatePaths.Log("applied; checking new binary health");

            started = Process.Start(target, ["--update-health", instructionPath]);
            var deadline = DateTime.UtcNow + HealthTimeout;
            while (!File.Exists(instructionPath + ".healthy")) // written by the new version's ConfirmStartup
            {
                if (started.HasExited || DateTime.UtcNow > deadline)
                {
                    throw new IOException("New version did not report ready in time.");
                }

                await Task.Delay(500, ct);
            }

            // Healthy: the old binary stays as the backup until the new version confirms this result on its next start.
            ReportResult(resultPath, "healthy");
            return 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            UpdatePaths.Log("update failed: " + ex.GetType().Name + ": " + ex.Message);
            try
            {
                if (started is { HasExited: false })
                {
                    started.Kill();
                    await started.WaitForExitAsync(ct);
                }

                if (replaced)
                {
                    var target = instruction.TargetPath;
                    await RetryFileOperationAsync(() => File.Replace(BackupPath(target), target, target + ".failed.exe"), ct);
                    UpdatePaths.Log($"rolled back {target}");
                }
            }
            catch (Exception rollbackEx) when (rollbackEx is IOException or UnauthorizedAccessException
                                                   or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                UpdatePaths.Log("rollback failed: " + rollbackEx.GetType().Name + ": " + rollbackEx.Message);
            }

            ReportResult(resultPath, "failed", ex.GetType().Name);
            return 1;
        }
        finally
        {
            started?.Dispose();
        }

        static void ReportResult(string path, string state, string? error = null)
        {
            UpdatePaths.WriteJson(path, new { state, error });
        }
    }

    /// <summary>Run a file operation, retrying while the file is busy; missing files fail at once.</summary>
    public static async Task RetryFileOperationAsync(Action operation, CancellationToken ct, int attempts = 20)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                operation();
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                                       && attempt < attempts
                                       && ex is not FileNotFoundException
                                       && ex is not DirectoryNotFoundException)
            {
                if (attempt == 1)
                {
                    UpdatePaths.Log("file busy (" + ex.GetType().Name + "); retrying");
                }

                await Task.Delay(500, ct);
            }
        }
    }

    public static string BackupPath(string target) => target + ".previous.exe";

    /// <summary>Delete '&lt;target&gt;.previous.exe'. A reparse point is never followed and is left untouched.</summary>
    public static bool DeleteBackup(string target)
    {
        var info = new FileInfo(BackupPath(target));
        if (!info.Exists)
        {
            return false;
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Backup is a reparse point; left untouched.");
        }
        info.Delete();
        UpdatePaths.Log("backup removed " + info.FullName);
        return true;
    }

    /// <summary>Remove the running binary's backup once an install result for this version and path reports healthy.</summary>
    public static bool RemoveConfirmedBackup(string runningPath, string runningVersion, string? updatesRoot = null)
    {
        try
        {
            if (runningPath is null || !File.Exists(BackupPath(runningPath)))
            {
                return false;
            }

            SemVersion.Parse(runningVersion);
            var versionDir = Path.Combine(updatesRoot ?? UpdatePaths.Root, runningVersion);
            if (!Directory.Exists(versionDir))
            {
                return false;
            }

            foreach (var instructionFile in Directory.EnumerateFiles(versionDir, "*.instruction.json"))
            {
                try
                {
                    if (!File.Exists(instructionFile + ".result"))
                    {
                        continue;
                    }

                    var instruction = JsonSerializer.Deserialize<UpdateInstruction>(File.ReadAllText(instructionFile), UpdateManifest.Json);
                    if (instruction is null || instruction.Version != runningVersion
                        || !string.Equals(Path.GetFullPath(instruction.TargetPath), Path.GetFullPath(runningPath), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var result = JsonDocument.Parse(File.ReadAllText(instructionFile + ".result"));
                    if (!result.RootElement.TryGetProperty("state", out var state) || state.GetString() != "healthy")
                    {
                        continue;
                    }

                    return DeleteBackup(runningPath);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            UpdatePaths.Log($"backup cleanup failed ({ex.GetType().Name}: {ex.Message}); retried on next start");
        }

        return false;
    }

    /// <summary>Refuse expired, far-future or malformed instructions and non-local or unexpected paths.</summary>
    public static void Validate(UpdateInstruction instruction)
    {
        SemVersion.Parse(instruction.Version);
        var now = DateTimeOffset.UtcNow;
        if (instruction.ExpiresAt < now || instruction.ExpiresAt > now.AddMinutes(15)
            || !Guid.TryParseExact(instruction.Nonce, "N", out _))
        {
            throw new InvalidDataException("Expired or invalid instruction.");
        }

        UpdatePaths.RequireLocalFile(instruction.TargetPath);
        UpdatePaths.RequireLocalFile(instruction.ReadyPath);
        if (!instruction.TargetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !instruction.ReadyPath.EndsWith(".ready", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(instruction.TargetPath)
            || instruction.ParentPid <= 0
            || instruction.ParentStartTicks <= 0)
        {
            throw new InvalidDataException("Invalid replacement paths/process.");
        }
    }

    /// <summary>Another Alvefen overlay instance still runs this EXE: refuse to replace under it.</summary>
    public static void RefuseOtherInstances(string target)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited
                        && string.Equals(process.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Another instance is still using this executable.");
                    }
                }
                catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>Block until the exact old (pid, startTicks, target path) process is gone; timeout fails.</summary>
    private async Task WaitForParentAsync(UpdateInstruction instruction, CancellationToken ct)
    {
        Process parent;
        try
        {
            parent = Process.GetProcessById(instruction.ParentPid);
        }
        catch (ArgumentException)
        {
            return; // already gone
        }

        using (parent)
        {
            if (parent.StartTime.ToUniversalTime().Ticks != instruction.ParentStartTicks)
            {
                return; // PID reused by a different process: that old one is already gone
            }

            if (!string.Equals(parent.MainModule?.FileName, instruction.TargetPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Parent executable mismatch.");
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ParentTimeout);
            await parent.WaitForExitAsync(timeout.Token);
        }
    }
}
