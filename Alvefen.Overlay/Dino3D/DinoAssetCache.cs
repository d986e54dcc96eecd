/*
 * Keeps a local disk cache of downloaded 3D asset files, each named from a hash of its URL.
 * Concurrent requests for one URL share a single download task. That task retries and writes
 * through a temporary file. EnsureManyAsync fans out over many URLs and keeps only the successes.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Dino3D;

/// <summary>
/// Downloads 3D assets once into a local cache directory so they can be
/// loaded from local disk on reopen.
/// </summary>
public sealed class DinoAssetCache
{
    private const int MaxRetries = 3;

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(120) };

    private readonly string _cacheDir;
    /// <summary>
    /// Maps each URL to its running download task and is guarded by _lock.
    /// </summary>
    private readonly Dictionary<string, Task<string>> _inFlight = new();
    private readonly object _lock = new();

    public DinoAssetCache(string? cacheDir = null)
    {
        _cacheDir = cacheDir ?? Path.Combine(OverlayEdition.LocalOverlayDir, "dino3d-cache");
        Directory.CreateDirectory(_cacheDir);
    }

    public string CacheDirectory => _cacheDir;

    /// <summary>
    /// Deterministic local file name for an asset URL (keeps the original extension).
    /// </summary>
    public static string CacheFileName(string url)
    {
        var uri = new Uri(url, UriKind.Absolute);
        var name = Path.GetFileName(uri.LocalPath);
        // A URL whose path ends in '/' has no file name, so 'asset' is used instead.
        if (string.IsNullOrWhiteSpace(name))
            name = "asset";

        // The prefix is the first 4 bytes of the URL's SHA-256, written as 8 lowercase hex
        // characters, so the same file name from different URLs gives distinct paths:
        // '.../rex.glb' becomes '<8 hex>_rex.glb'.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
        var prefix = Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
        return $"{prefix}_{name}";
    }

    public string CachePath(string url) => Path.Combine(_cacheDir, CacheFileName(url));

    /// <summary>
    /// Returns the local file path for an asset URL, downloading it once if it
    /// is not already cached. Concurrent calls for the same URL share one task.
    /// </summary>
    public Task<string> EnsureCachedAsync(string url, CancellationToken ct)
    {
        var path = CachePath(url);
        // A zero-length file counts as missing and is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
            return Task.FromResult(path);

        lock (_lock)
        {
            if (_inFlight.TryGetValue(url, out var existing))
                return existing;

            // The task uses the token of the caller that started it, so cancelling that caller
            // cancels it for every waiter on the same URL.
            var task = DownloadAsync(url, path, ct);
            _inFlight[url] = task;
            // The entry is removed on success, failure or cancellation, so a later call either
            // finds the file or starts a fresh download.
            _ = task.ContinueWith(_ =>
            {
                lock (_lock)
                {
                    _inFlight.Remove(url);
                }
            }, TaskScheduler.Default);
            return task;
        }
    }

    private static async Task<string> DownloadAsync(string url, string path, CancellationToken ct)
    {
        Exception? lastError = null;
        // Up to three attempts, with pauses of 300 ms and then 600 ms between them; cancellation
        // is not caught and ends the loop at once.
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                using var response = await SharedHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                if (bytes.Length == 0)
                    throw new InvalidDataException($"Asset at {url} downloaded as 0 bytes.");

                // The unique temporary name keeps parallel writers apart, and the cache path is
                // written only after the whole body has been received.
                var tempPath = path + $".tmp{Guid.NewGuid():N}";
                await File.WriteAllBytesAsync(tempPath, bytes, ct);
                File.Copy(tempPath, path, overwrite: true);
                File.Delete(tempPath);
                return path;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                if (attempt < MaxRetries)
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct);
            }
        }
        throw new IOException($"Failed to download asset {url} after {MaxRetries} attempts.", lastError);
    }

    public async Task<IReadOnlyDictionary<string, string>> EnsureManyAsync(IEnumerable<string> urls, CancellationToken ct)
    {
        var pending = urls.Distinct().ToList();
        var results = new Dictionary<string, string>();
        await Task.WhenAll(pending.Select(async url =>
        {
            try
            {
                var path = await EnsureCachedAsync(url, ct);
                // Downloads complete concurrently, so writes to the shared dictionary are
                // serialized.
                lock (results)
                {
                    results[url] = path;
                }
            }
            catch
            {
                // Swallow per-asset failures so one missing texture does not block the rest.
            }
        }));
        // Failed or cancelled URLs are absent from the result, and empty input gives an empty
        // dictionary.
        return results;
    }
}
