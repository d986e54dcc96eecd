using System.IO;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Single-file extraction writes the app into a folder named after the bundle id, which changes with every release.
/// Left alone, every shipped update strands the previous folder forever.
///
/// A stale folder may go only <b>once no running process maps it</b>, nothing inside it was written in the last
/// <see cref="MinimumAge"/>, and it is not the folder this process is running from. Plain and unbundled launches
/// have no sibling scheme and are left entirely alone.
/// </summary>
public static class SingleFileBundle
{
    /// <summary>A folder still being written by a concurrent process (a crash loop, or a second instance) is skipped
    /// rather than raced; its next launch cleans it once it is genuinely settled.</summary>
    public static readonly TimeSpan MinimumAge = TimeSpan.FromDays(1);

    /// <summary>The extraction folder backing this process, or <c>null</c> when the app is not single-file
    /// extracted (unbundled or plain launch) — the only case in which no sibling scheme exists and cleanup must do
    /// nothing at all.</summary>
    public static string? CurrentExtractionDirectory(string baseDirectory, string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath)) return null;
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        var processDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetDirectoryName(processPath)!));
        if (string.Equals(baseDir, processDir, StringComparison.OrdinalIgnoreCase)) return null;
        var parent = Path.GetDirectoryName(baseDir);
        return parent is not null && string.Equals(Path.GetFileName(parent), "Alvefen.Overlay", StringComparison.OrdinalIgnoreCase) ? baseDir : null;
    }

    /// <summary>Pure decision, ordered cheapest guard first: never the current folder, never one a running process
    /// maps, never one still being written. A null <paramref name="inUse"/> (could not be determined) removes nothing.</summary>
    public static IReadOnlyList<string> Removable(string current, IEnumerable<(string Directory, DateTime LastWriteUtc)> siblings, ISet<string>? inUse, DateTime nowUtc)
        => inUse is null ? [] : [.. siblings
            .Where(s => !string.Equals(Path.TrimEndingDirectorySeparator(s.Directory), current, StringComparison.OrdinalIgnoreCase))
            .Where(s => !inUse.Contains(Path.TrimEndingDirectorySeparator(s.Directory)))
            .Where(s => nowUtc - s.LastWriteUtc >= MinimumAge)
            .Select(s => s.Directory)];

    /// <summary>Best effort, entirely off the launch path: every failure is swallowed and logged at most. The
    /// delayed start (30s, safely past a first render) keeps the heavier reads out of cold boot.</summary>
    public static void CleanupOldExtractions()
    {
        var current = CurrentExtractionDirectory(AppContext.BaseDirectory, Environment.ProcessPath);
        if (current is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                var inUse = ExtractionDirectoriesInUse(Path.GetDirectoryName(current)!);
                if (inUse is null) return; // a process could not be inspected; recheck on a later launch
                var siblings = from d in Directory.GetDirectories(Path.GetDirectoryName(current)!)
                               select (d, Directory.GetLastWriteTimeUtc(d));
                foreach (var stale in Removable(current, siblings, inUse, DateTime.UtcNow))
                {
                    try
                    {
                        Directory.Delete(stale, recursive: true);
                        OverlayRuntimeLog.Lifetime("bundle-cleanup", $"removed old release extraction '{Path.GetFileName(stale)}'");
                    }
                    catch (Exception ex) { OverlayRuntimeLog.Lifetime("bundle-cleanup", $"skipped '{Path.GetFileName(stale)}' ({ex.GetType().Name})"); }
                }
            }
            catch (Exception ex) { OverlayRuntimeLog.Lifetime("bundle-cleanup", $"aborted ({ex.GetType().Name})"); }
        });
    }

    /// <summary>Distinct extraction folders this app's processes currently map, or <c>null</c> if any running
    /// process could not be inspected (access denied, exited mid-scan) — proven-unclaimed is the only state that
    /// may trigger deletion.</summary>
    private static HashSet<string>? ExtractionDirectoriesInUse(string root)
    {
        var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("Alvefen.Overlay"))
        {
            using (process)
            {
                try
                {
                    foreach (System.Diagnostics.ProcessModule module in process.Modules)
                    {
                        if (ReleaseFolderOf(prefix, module.FileName) is { } folder) held.Add(folder);
                    }
                }
                catch { return null; }
            }
        }
        return held;
    }

    /// <summary>The release folder under <paramref name="rootWithSeparator"/> that <paramref name="file"/> lives
    /// in, or <c>null</c> when the file is outside that root.</summary>
    public static string? ReleaseFolderOf(string rootWithSeparator, string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        var full = Path.GetFullPath(file);
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = full[rootWithSeparator.Length..];
        var slash = rest.IndexOf(Path.DirectorySeparatorChar);
        return slash > 0 ? rootWithSeparator + rest[..slash] : null;
    }
}
