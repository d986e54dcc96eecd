using System.Diagnostics;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Opens an external URL only for the two allowed schemes, via the OS default handler
/// (<see cref="ProcessStartInfo.UseShellExecute"/>) — never through command interpreters with a
/// concatenated command string. The scheme check is the trust boundary.
/// </summary>
public static class SafeBrowserLauncher
{
    /// <summary>Whether the URL is absolute and carries an allowed scheme (<c>http</c> or <c>https</c>).</summary>
    public static bool IsValidHttpUrl(string? url)
    {
        // Null and blank input is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Reports whether an external URL under an allowed scheme (<c>http</c>/<c>https</c>) was handed
    /// to the OS default handler; false without a Process for anything else or on a handler failure
    /// (no browser, refused), which the callers stay silent about.
    /// </summary>
    public static bool TryOpen(string? url)
    {
        if (!IsValidHttpUrl(url))
        {
            return false;
        }
        // Any exception from Process.Start is caught, and the caller only sees false.
        try
        {
            // IsValidHttpUrl guarantees an absolute http(s) URI, so start the normalised URI
            // (canonical form) rather than the raw string (host case, escapes).
            Process.Start(new ProcessStartInfo(new Uri(url!, UriKind.Absolute).AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
