using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Loads the server's branding logo once per URL: kept in memory for the session and
/// on disk so the last known logo still shows when the download fails later.
/// A logo that cannot be loaded yields null (the overlay then shows its own logo).
/// </summary>
public sealed class LogoCacheService
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _cacheDir;
    private readonly Dictionary<string, Task<ImageSource?>> _loaded = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public LogoCacheService(string? cacheDir = null)
    {
        _cacheDir = cacheDir ?? Path.Combine(OverlayEdition.LocalOverlayDir, "logo-cache");
    }

    public Task<ImageSource?> GetAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return Task.FromResult<ImageSource?>(null);

        lock (_lock)
        {
            if (_loaded.TryGetValue(url, out var existing))
                return existing;

            var task = LoadAsync(uri);
            _loaded[url] = task;
            // A failed load is not kept: the next request tries again.
            _ = task.ContinueWith(t =>
            {
                if (t.Result is null)
                    lock (_lock) _loaded.Remove(url);
            }, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<ImageSource?> LoadAsync(Uri uri)
    {
        var path = Path.Combine(_cacheDir,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)), 0, 8).ToLowerInvariant() + ".img");
        byte[]? bytes = null;
        try
        {
            bytes = await SharedHttp.GetByteArrayAsync(uri).ConfigureAwait(false);
            var image = Decode(bytes);
            if (image is not null)
            {
                Directory.CreateDirectory(_cacheDir);
                await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
                return image;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.RecordException("Logo konnte nicht geladen werden", ex);
        }

        try
        {
            return File.Exists(path) ? Decode(await File.ReadAllBytesAsync(path).ConfigureAwait(false)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static ImageSource? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
