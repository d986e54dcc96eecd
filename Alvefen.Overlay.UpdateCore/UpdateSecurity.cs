namespace Alvefen.Overlay.UpdateCore;

/// <summary>Checks a downloaded package against the size and SHA-256 that its manifest promised.</summary>
public static class UpdateSecurity
{
    /// <summary>Throws <see cref="InvalidDataException"/> unless the file has exactly the expected size and hash.</summary>
    public static async Task VerifyAsync(string path, long size, string sha256, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        if (stream.Length != size
            || !string.Equals(await UpdateDownloader.Sha256HexAsync(stream, ct), sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update package does not match its manifest.");
        }
    }
}
