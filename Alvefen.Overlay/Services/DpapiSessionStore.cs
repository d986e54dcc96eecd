/*
 * Keeps one session token with its expiry in memory and stores it in session.bin, encrypted with
 * Windows DPAPI for the current user so only that Windows account can decrypt it. Load must run to
 * pick up a saved session; Save and Clear change memory and file together.
 */
namespace Alvefen.Overlay.Services;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public class DpapiSessionStore : ISessionStore
{
    private sealed record StoredSession(string Token, DateTimeOffset ExpiresAt);

    private readonly string _filePath;
    private StoredSession? _session;

    public DpapiSessionStore()
    {
        var dir = OverlayEdition.LocalRoot;
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "session.bin");
    }

    /// <summary>
    /// The token counts only until ExpiresAt. After that null is returned, but the stored session
    /// stays until Clear or a new Save.
    /// </summary>
    public string? CurrentToken => _session is { ExpiresAt: var e } && e > DateTimeOffset.UtcNow
        ? _session.Token : null;

    public void Load()
    {
        if (!File.Exists(_filePath)) return;
        try
        {
            // Any failure here, such as a file from another account or corrupt content, leaves no
            // session loaded.
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
            _session = JsonSerializer.Deserialize<StoredSession>(Encoding.UTF8.GetString(decrypted));
        }
        catch
        {
            _session = null;
        }
    }

    public void Save(string token, DateTimeOffset expiresAt)
    {
        _session = new StoredSession(token, expiresAt);
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_session));
        var encrypted = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_filePath, encrypted);
    }

    public void Clear()
    {
        _session = null;
        if (File.Exists(_filePath)) File.Delete(_filePath);
    }
}
