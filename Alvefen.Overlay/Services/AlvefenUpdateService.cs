/*
 * Wraps an UpdateClient configured from the assembly's build metadata and runs the self-update
 * handoff. InstallAsync checks that the running executable can be replaced and verifies the
 * downloaded package. It then extracts the embedded helper into a fresh nonce directory, writes a
 * JSON instruction for it, and requests shutdown once the helper writes that nonce back. When the
 * app is started with --update-health and an instruction path, ConfirmStartup answers with a
 * .healthy file carrying the same nonce. Cleanup removes a confirmed backup and week-old
 * leftovers.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay.Services;

public sealed class AlvefenUpdateService : IDisposable
{
    /// <summary>
    /// The informational version is the current version given to the client, and ConfirmStartup
    /// compares it against the instruction's version.
    /// </summary>
    public static string BuildVersion =>
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

    /// <summary>
    /// Takes the first metadata attribute whose key matches exactly (case-sensitive); a missing
    /// attribute or a null value yields the fallback.
    /// </summary>
    private static string Metadata(string key, string fallback) =>
        typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? fallback;

    public UpdateClient Client { get; }
    public bool IsConfigured => Client.IsConfigured;
    public string Channel => Client.Channel;
    /// <summary>
    /// The static constructor runs before any member of this type is used, so every UpdatePaths
    /// call below already resolves under the edition's local root.
    /// </summary>
    static AlvefenUpdateService() => UpdatePaths.DataRoot = OverlayEdition.LocalRoot;

    /// <summary>
    /// Client is assigned on every path, so a misconfigured build still gets a disabled client
    /// (null manifest URL) instead of failing.
    /// </summary>
    public AlvefenUpdateService(string? manifestUrl = null)
    {
        // Channel and source come from the build metadata.
        var channel = Metadata("UpdateChannel", "stable");
        var baseUrl = Metadata("UpdateBaseUrl", ""); // "" -> no update source

        // The channel must belong to the build's own edition, otherwise the updater stays disabled.
        if (!OverlayEdition.ChannelMatches(OverlayEdition.Name, channel))
        {
            UpdatePaths.Log($"edition {OverlayEdition.Name} does not match channel {channel}; updater disabled");
            Client = new UpdateClient(null, BuildVersion, channel);
            return;
        }
        try
        {
            // An explicit manifestUrl wins; otherwise, for example, base "u/" and channel "beta"
            // give "u/beta/latest.json", and an empty base gives null (disabled).
            Client = new UpdateClient(manifestUrl ?? (baseUrl.Length > 0 ? $"{baseUrl.TrimEnd('/')}/{channel}/latest.json" : null),
                BuildVersion, channel);
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidDataException)
        {
            // Only these two exception types are turned into a disabled client; any other
            // exception from UpdateClient escapes the constructor.
            UpdatePaths.Log("invalid update source configuration; updater disabled");
            Client = new UpdateClient(null, BuildVersion, channel);
        }
    }

    /// <summary>Only the overlay executable itself (not the updater helper) may be replaced by a self-update.</summary>
    public static bool IsSelfUpdatableExeName(string fileName)
        => fileName is not null
           && fileName.StartsWith("Alvefen.Overlay", StringComparison.OrdinalIgnoreCase)
           && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
           && !fileName.Contains("Updater", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every precondition and verification runs before anything is written, and the method either
    /// requests shutdown or throws. Here ready is the path of the downloaded package.
    /// </summary>
    public async Task InstallAsync(UpdateManifest manifest, string ready, CancellationToken ct = default)
    {
        var target = Environment.ProcessPath ?? throw new InvalidOperationException("Missing executable.");
        // Self-update needs both an overlay exe name and the helper embedded as a manifest
        // resource; otherwise the one-file message is shown.
        if (!IsSelfUpdatableExeName(Path.GetFileName(target)) || Assembly.GetExecutingAssembly().GetManifestResourceInfo("Alvefen.Overlay.Updater.exe") is null)
            throw new InvalidOperationException(Loc.T("Update_OneFileOnly"));
        UpdatePaths.RequireLocalFile(target);
        // Write probe: creates a uniquely named file next to the exe, which DeleteOnClose removes
        // on dispose. IO or access errors become the not-writable message.
        try { using var _ = new FileStream(Path.Combine(Path.GetDirectoryName(target)!, $".alvefen-write-{Guid.NewGuid():N}"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new InvalidOperationException(Loc.T("Update_NotWritable"), ex); }
        // Blocks only if another live process runs from this same exe path; same-named processes
        // elsewhere are ignored, and each Process is disposed.
        foreach (var other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
            using (other) if (other.Id != Environment.ProcessId && !other.HasExited && string.Equals(other.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Loc.T("Update_OtherInstance"));
        // Size and SHA-256 are checked against the manifest before the file's version resource is
        // read.
        await UpdateSecurity.VerifyAsync(ready, manifest.Size, manifest.Sha256, ct);
        var downloaded = FileVersionInfo.GetVersionInfo(ready);
        // Compares the package's own product name and version with this edition and the manifest
        // version, and logs both sides on refusal.
        if (!OverlayEdition.IsInstallableUpdate(downloaded.ProductName, downloaded.ProductVersion, OverlayEdition.Name, manifest.Version))
        {
            UpdatePaths.Log($"refused update: product='{downloaded.ProductName}' version='{downloaded.ProductVersion}' " +
                            $"expected edition={OverlayEdition.Name} version={manifest.Version}");
            throw new InvalidOperationException(Loc.T("Update_WrongEdition"));
        }
        // The one nonce names the helper directory and the instruction file, and it is also the
        // token the helper must write back.
        var nonce = Guid.NewGuid().ToString("N");
        var root = Path.Combine(OverlayEdition.LocalRoot, "Updater", nonce);
        Directory.CreateDirectory(root);
        var helper = Path.Combine(root, "Alvefen.Overlay.Updater.exe");
        // CreateNew: the fresh nonce directory must not already hold a helper.
        await using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Alvefen.Overlay.Updater.exe")!)
        await using (var output = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            await resource.CopyToAsync(output, ct);
        var instructionPath = Path.Combine(Path.GetDirectoryName(ready)!, nonce + ".instruction.json");
        using var current = Process.GetCurrentProcess();
        // Process id plus UTC start-time ticks pin this exact process instance; the instruction
        // expires five minutes after writing.
        var instruction = new UpdateInstruction(Environment.ProcessId, current.StartTime.ToUniversalTime().Ticks, target, ready, manifest.Version,
            manifest.Size, manifest.Sha256, DateTimeOffset.UtcNow.AddMinutes(5), nonce);
        UpdatePaths.WriteJson(instructionPath, instruction);
        var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--install-update");
        start.ArgumentList.Add(instructionPath);
        using var process = Process.Start(start) ?? throw new IOException("Cannot launch update helper.");
        // Polls every 100 ms for up to 30 s. If the helper exits first, the install fails; if time
        // runs out, a TimeoutException is thrown; ct cancels the wait.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited) throw new InvalidOperationException(Loc.T("Update_InstallFailed"));
            // The accepted file must contain exactly this nonce, so a stale or foreign file is
            // ignored.
            if (File.Exists(instructionPath + ".accepted") && await File.ReadAllTextAsync(instructionPath + ".accepted", ct) == nonce)
            {
                Client.SetState(UpdateState.Installing);
                App.RequestShutdown("self-update helper accepted verified package");
                return;
            }
            await Task.Delay(100, ct);
        }

        throw new TimeoutException(Loc.T("Update_InstallFailed"));
    }

    /// <summary>
    /// Does nothing unless the arguments are exactly "--update-health" and a path.
    /// </summary>
    public static void ConfirmStartup(string[] args)
    {
        if (args.Length != 2 || args[0] != "--update-health") return;
        try
        {
            var path = Path.GetFullPath(args[1]);
            // The separator is appended so a sibling folder such as Root + "X" fails the prefix
            // check.
            if (!path.StartsWith(UpdatePaths.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            var instruction = System.Text.Json.JsonSerializer.Deserialize<UpdateInstruction>(File.ReadAllText(path), UpdateManifest.Json)!;
            // The instruction must name this build's version and this exe, and it must not have
            // expired.
            if (instruction.Version != BuildVersion || instruction.ExpiresAt < DateTimeOffset.UtcNow ||
                !string.Equals(instruction.TargetPath, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return;
            File.WriteAllText(path + ".healthy", instruction.Nonce);
        }
        catch (Exception ex)
        {
            // Every failure is swallowed and only the exception type name is logged, so startup
            // continues.
            UpdatePaths.Log("health confirmation failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Directories written within the last seven days, or reparse points, are skipped. Only .ready,
    /// .download and .exe files are deleted, with a case-sensitive extension match, and a directory
    /// is removed only once empty.
    /// </summary>
    public static void Cleanup()
    {
        UpdateInstaller.RemoveConfirmedBackup(Environment.ProcessPath, BuildVersion);
        foreach (var root in new[] { UpdatePaths.Root, Path.Combine(OverlayEdition.LocalRoot, "Updater") })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
            {
                try
                {
                    if (directory.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-7) || (directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (var file in directory.EnumerateFiles())
                        if (file.Extension is ".ready" or ".download" or ".exe") file.Delete();
                    if (!directory.EnumerateFileSystemInfos().Any()) directory.Delete();
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Disposes the client whether or not it was configured.
    /// </summary>
    public void Dispose()
    {
        Client.Dispose();
    }
}
