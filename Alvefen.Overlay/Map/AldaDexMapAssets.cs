/*
 * Keeps a local copy of the AldaDex map layers and derives two display images from them: a JPEG
 * base map and a PNG overlay. EnsureAsync requests each layer conditionally using the ETag stored
 * in the manifest, then decides whether to rebuild. It rebuilds when a layer changed, an output is
 * missing, there is no readable manifest, or the generator version differs. Build decodes and
 * checks the layers, resizes them keeping the aspect ratio and composites the overlay. It writes
 * each output through a temporary file, and a new manifest is saved after every rebuild.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Alvefen.Overlay.Services;
using SkiaSharp;

namespace Alvefen.Overlay.Map;

/// <summary>
/// Downloads the AldaDex gateway map layers (7800×7817 source), keeps them in a local
/// cache and builds the base map and the overlay image from them.
/// </summary>
public sealed class AldaDexMapAssets
{
    public const int BaseDisplayWidth = 4096;
    public const int OverlayDisplayWidth = 3072;

    /// <summary>
    /// Compared against the manifest's stored value, so raising it forces a rebuild of existing
    /// caches even when no layer changed.
    /// </summary>
    private const int GeneratorVersion = 1;

    private readonly string _assetBaseUrl;
    /// <summary>
    /// One static client is shared by all instances, so the timeout and User-Agent apply to every
    /// layer request.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public AldaDexMapAssets(string? cacheDirectory = null, string? assetBaseUrl = null)
    {
        CacheDirectory = cacheDirectory ?? Path.Combine(OverlayEdition.OverlayDataDir, "basemap");
        _assetBaseUrl = assetBaseUrl
            ?? "https://aldadex.eu/maps/gateway-v0.21/";
    }

    public string CacheDirectory { get; }
    private string SourceDir => Path.Combine(CacheDirectory, "gateway-v0.21");
    private string ManifestPath => Path.Combine(CacheDirectory, "gateway-v0.21.manifest.json");

    private bool Cached(string l) => File.Exists(Path.Combine(SourceDir, l));

    private static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Alvefen-Overlay/1.0");
        return h;
    }

    public sealed record Result(string BasePath, string OverlayPath, Manifest Manifest, bool Updated, bool FromCacheOnly);

    public sealed record Manifest(
        string MapId,
        int GeneratorVersion,
        Dictionary<string, string?> ETags,
        int SourceWidth,
        int SourceHeight,
        string BaseFile,
        string OverlayFile,
        int BaseWidth,
        int OverlayWidth,
        DateTimeOffset GeneratedAt);

    /// <summary>
    /// Refreshes the map layers and rebuilds the images when needed; falls back to the cache
    /// when the network is not available.
    /// Throws only when neither the network nor the cache offers a usable map.
    /// </summary>
    public async Task<Result> EnsureAsync(CancellationToken ct = default)
    {
        // Creating SourceDir also creates CacheDirectory, which the manifest and output writes
        // below rely on.
        Directory.CreateDirectory(SourceDir);
        RetireIsleMapsCache();

        var stored = ReadManifest();
        var etags = new Dictionary<string, string?>(StringComparer.Ordinal);
        var downloadedAny = false;
        var networkAvailable = true;

        foreach (var layer in AldaDexMapDefinition.SourceLayers)
        {
            try
            {
                var (etag, changed) = await DownloadIfChangedAsync(layer, stored?.ETags.GetValueOrDefault(layer), ct);
                etags[layer] = etag;
                downloadedAny |= changed;
            }
            catch when (!ct.IsCancellationRequested)
            {
                networkAvailable = false;
                etags[layer] = stored?.ETags.GetValueOrDefault(layer);
            }
        }

        var basePath = Path.Combine(CacheDirectory,
            $"gateway-v0.21-base-{BaseDisplayWidth}.jpg");
        var overlayPath = Path.Combine(CacheDirectory,
            $"gateway-v0.21-freshwater-{OverlayDisplayWidth}.png");

        var outputsPresent = File.Exists(basePath) && File.Exists(overlayPath);
        // A null manifest also forces this branch, which makes the `stored!` in the fallback
        // return non-null.
        if (downloadedAny || !outputsPresent || stored is null || stored.GeneratorVersion != GeneratorVersion)
        {
            // When the network failed, the build still proceeds if every layer file is already
            // cached.
            if (!AldaDexMapDefinition.SourceLayers.All(l => File.Exists(Path.Combine(SourceDir, l))))
                throw new InvalidDataException("AldaDex map layers are not available (no network and no cached copy).");
            Build(basePath, overlayPath);

            var manifest = new Manifest(
                "gateway-v0.21",
                GeneratorVersion,
                etags,
                7800,
                7817,
                Path.GetFileName(basePath),
                Path.GetFileName(overlayPath),
                BaseDisplayWidth, OverlayDisplayWidth,
                DateTimeOffset.UtcNow);
            File.WriteAllText(ManifestPath, JsonSerializer.Serialize(manifest, Json));
            // Updated is false on a first run (no stored manifest), even though everything was
            // just downloaded.
            return new Result(basePath, overlayPath, manifest, stored is not null && downloadedAny, false);
        }
        // FromCacheOnly is true if any layer request failed, even when the other layers answered.
        return new Result(basePath, overlayPath, stored!, false, !networkAvailable);
    }

    private async Task<(string? ETag, bool Changed)> DownloadIfChangedAsync(
        string layer, string? knownETag, CancellationToken ct)
    {
        var path = Path.Combine(SourceDir, layer);
        using var request = new HttpRequestMessage(HttpMethod.Get, _assetBaseUrl + layer);
        // The If-None-Match header is sent only when the file exists, because a 304 response would
        // otherwise leave no cached layer to use.
        if (knownETag is not null && File.Exists(path) &&
            System.Net.Http.Headers.EntityTagHeaderValue.TryParse(knownETag, out var etag))
            request.Headers.IfNoneMatch.Add(etag);

        // Only headers are awaited here, so a 304 returns without reading a body. Other responses
        // are read whole into memory below.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            return (knownETag, false);

        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The payload is checked before it touches the disk, so a server error page cannot replace
        // a valid cached layer.
        if (!IsWebP(bytes)) throw new InvalidDataException(layer + " is not a WebP image.");
        // Writing to a temporary file and then moving it over the target means a cancelled or
        // failed write never leaves a truncated layer under the real name.
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, ct);
        File.Move(temp, path, true);
        // The ETag can be null when the server sends none. The next run then downloads the layer
        // unconditionally.
        return (response.Headers.ETag?.ToString(), true);
    }

    /// <summary>
    /// This matches the RIFF container signature: "RIFF" in bytes 0–3, a size in bytes 4–7 that is
    /// not checked, and "WEBP" in bytes 8–11. Inputs of 12 bytes or fewer are rejected.
    /// </summary>
    internal static bool IsWebP(ReadOnlySpan<byte> b) =>
        b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' &&
        b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';

    private void Build(string basePath, string overlayPath)
    {
        // Base: resized base layer, written as JPEG.
        using (var baseSrc = Decode("base.webp"))
        using (var baseScaled = Resize(baseSrc, BaseDisplayWidth))
            Write(baseScaled, basePath, SKEncodedImageFormat.Jpeg, 90);

        // Overlay: land layer drawn over the water layer at overlay width, written as PNG.
        using var water = Decode("water.webp");
        using var land = Decode("land.webp");
        // Both layers are decoded at 7800×7817 and resized to the same width, so the land image
        // covers the water image exactly when drawn at 0,0. Transparent land pixels let the water
        // show through.
        using var composite = Resize(water, OverlayDisplayWidth);
        using var landScaled = Resize(land, OverlayDisplayWidth);
        using (var canvas = new SKCanvas(composite))
        using (var image = SKImage.FromBitmap(landScaled))
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
        Write(composite, overlayPath, SKEncodedImageFormat.Png, 100);
    }

    private SKBitmap Decode(string layer)
    {
        var bitmap = SKBitmap.Decode(Path.Combine(SourceDir, layer))
            ?? throw new InvalidDataException(layer + " could not be decoded.");
        // Calibration assumes a 7800×7817 source; any other size is rejected.
        if (bitmap.Width != 7800 || bitmap.Height != 7817)
        {
            // The bitmap is disposed before throwing, because the caller never receives it.
            using var _ = bitmap;
            throw new InvalidDataException($"{layer} is {bitmap.Width}x{bitmap.Height}, expected {7800}x{7817} — calibration would not match.");
        }
        return bitmap;
    }

    /// <summary>
    /// Resizes to <paramref name="width"/> preserving aspect ratio (the source is not perfectly
    /// square — 7800×7817 — so a fixed square target would stretch the calibration).
    /// </summary>
    private static SKBitmap Resize(SKBitmap source, int width)
    {
        // For example, 7817 × (4096 / 7800) ≈ 4104.93 rounds to 4105 for the base map, and 7817 ×
        // (3072 / 7800) ≈ 3078.70 rounds to 3079 for the overlay.
        var height = (int)Math.Round(source.Height * ((double)width / source.Width));
        return source.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul),
            new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new InvalidDataException("Map layer could not be resized.");
    }

    private static void Write(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality)
            ?? throw new InvalidDataException("Map layer could not be encoded.");
        // The same temporary-file-then-move pattern as the layer download, so readers never see a
        // half-written image.
        var temp = path + ".tmp";
        using (var stream = File.Create(temp)) data.SaveTo(stream);
        File.Move(temp, path, true);
    }

    private Manifest? ReadManifest()
    {
        // A missing, unreadable or malformed manifest yields null, which EnsureAsync treats as
        // "rebuild everything".
        try { return File.Exists(ManifestPath) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(ManifestPath)) : null; }
        catch { return null; }
    }

    /// <summary>Removes the files of the superseded isle-maps basemap from the cache.</summary>
    private void RetireIsleMapsCache()
    {
        // Each deletion is attempted separately and errors are swallowed, so one locked file does
        // not stop the others or the map refresh.
        foreach (var stale in new[] { "islemaps-dark.png", "islemaps-dark.png.meta.json", "islemaps-freshwater.png" })
            try { File.Delete(Path.Combine(CacheDirectory, stale)); } catch { }
    }
}
