using System.Text.Json;

namespace Alvefen.Overlay.UpdateCore;

/// <summary>
/// Checks the channel manifest against the running version and downloads a newer build to
/// '&lt;Updates&gt;\&lt;version&gt;\Alvefen.Overlay.ready'. Without a manifest URL the updater is disabled.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly Uri? manifestUri;
    private readonly string currentVersion;
    private readonly HttpClient http;

    /// <param name="handler">The HTTP stack; null for the default one.</param>
    public UpdateClient(string? manifestUrl, string currentVersion, string channel, HttpMessageHandler? handler = null)
    {
        if (manifestUrl is not null)
        {
            manifestUri = new Uri(manifestUrl, UriKind.Absolute);
            if (manifestUri.Scheme != Uri.UriSchemeHttps && !manifestUri.IsLoopback)
            {
                throw new InvalidDataException("Update manifest must be served over HTTPS.");
            }
        }

        this.currentVersion = currentVersion;
        Channel = channel;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
    }

    public bool IsConfigured => manifestUri is not null;
    public string Channel { get; }
    public UpdateState State { get; private set; } = UpdateState.Idle;

    /// <summary>The newer build found by the last successful check; null when up to date.</summary>
    public UpdateManifest? Available { get; private set; }

    public event Action? Changed;

    public void SetState(UpdateState state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>Fetch the manifest; returns it when it is newer than the running build, else null. A bad manifest throws.</summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        if (manifestUri is null)
        {
            return null;
        }

        SetState(UpdateState.Checking);
        try
        {
            using var response = await http.GetAsync(manifestUri, ct);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, UpdateManifest.Json, ct)
                           ?? throw new InvalidDataException("Empty update manifest.");
            if (manifest.Size <= 0 || manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Update manifest has no valid size or SHA-256.");
            }

            var newer = SemVersion.Parse(manifest.Version).ComparePrecedenceTo(SemVersion.Parse(currentVersion)) > 0;
            Available = newer ? manifest with { Sha256 = manifest.Sha256.ToLowerInvariant() } : null;
            SetState(newer ? UpdateState.UpdateAvailable : UpdateState.UpToDate);
            return Available;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            UpdatePaths.Log("update check failed: " + ex.GetType().Name);
            SetState(UpdateState.Failed);
            throw;
        }
    }

    /// <summary>An install of this version was started before (its instruction is still there): it did not stick.</summary>
    public bool PreviouslyAttempted(string version)
    {
        var folder = Path.Combine(UpdatePaths.Root, version);
        return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.instruction.json").Any();
    }

    /// <summary>Download the manifest's build and return its verified ready file.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        var ready = Path.Combine(UpdatePaths.Root, SemVersion.Parse(manifest.Version).ToString(), "Alvefen.Overlay.ready");
        SetState(UpdateState.Downloading);
        try
        {
            await UpdateDownloader.DownloadAsync(http, new Uri(manifestUri!, manifest.Url), ready, manifest.Size, manifest.Sha256, progress, ct);
            SetState(UpdateState.ReadyToInstall);
            return ready;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            UpdatePaths.Log("update download failed: " + ex.GetType().Name);
            SetState(UpdateState.Failed);
            throw;
        }
    }

    public void Dispose() => http.Dispose();
}
