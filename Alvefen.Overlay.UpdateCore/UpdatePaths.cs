using System.Runtime.CompilerServices;

namespace Alvefen.Overlay.UpdateCore;

/// <summary>
/// Off-Program-Files data paths shared by broker and updater. Tests redirect DataRoot to a temp dir.
/// </summary>
public static class UpdatePaths
{
    public static string DataRoot { get; set; } = Path.Combine(AlvefenDataRoots.LocalAppData, "Alvefen");
    public static string Root => Path.Combine(DataRoot, "Updates");
    public static string LogPath => Path.Combine(DataRoot, "Logs", "updater.log");

    /// <summary>The data root for an instruction path, accepted only under '&lt;dataRoot&gt;\Updates'; arbitrary instruction locations are refused.</summary>
    public static string? DataRootOfInstruction(string instructionPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(instructionPath));
        // The instruction must sit two levels below a folder named Updates (any case); for
        // example, C:\D\Updates\x\i.json yields C:\D.
        var grand = folder is null ? null : Path.GetDirectoryName(folder);
        return grand is not null && string.Equals(Path.GetFileName(grand), "Updates", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(grand)
            : null;
    }

    /// <summary>Best-effort update log; IO failures must never break an update.</summary>
    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Past 1 MiB the log rotates, keeping only one previous file.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1024 * 1024)
            {
                File.Move(LogPath, LogPath + ".1", overwrite: true);
            }

            File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} {message}\n");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Atomic JSON result write: temp file then move.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name keeps concurrent writers from sharing a file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value, UpdateManifest.Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Refuse UNC, stream and reparse paths: updater install paths are local, non-redirected only.</summary>
    public static void RequireLocalFile(string path)
    {
        if (!Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.IndexOf(':', 2) >= 0)
        {
            throw new InvalidDataException("Update paths must be absolute local paths.");
        }

        // This walks from the file up through every parent to the root. Entries that do not exist
        // yet are skipped.
        for (FileSystemInfo? entry = new FileInfo(path); entry is not null;
             entry = entry is FileInfo file ? file.Directory : ((DirectoryInfo)entry).Parent)
        {
            if (entry.Exists && (entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Reparse point in update path.");
            }
        }
    }
}
