using System.Security.Cryptography;

namespace Alvefen.Overlay.UpdateCore;

/// <summary>Streams a release to '&lt;name&gt;.download' and moves it to its ready path only once size and hash match.</summary>
public static class UpdateDownloader
{
    /// <summary>Lower-case hex SHA-256 of the rest of the stream.</summary>
    public static async Task<string> Sha256HexAsync(Stream stream, CancellationToken ct = default)
        => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));

    public static async Task DownloadAsync(HttpClient http, Uri source, string readyPath, long size, string sha256,
        IProgress<UpdateProgress>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(readyPath)!);
        var partial = Path.ChangeExtension(readyPath, ".download");
        using (var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress?.Report(new UpdateProgress(received, size));
            }
        }

        await UpdateSecurity.VerifyAsync(partial, size, sha256, ct);
        File.Move(partial, readyPath, overwrite: true);
    }
}
