using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Turns a failed API response into an <see cref="ApiError"/>: the server's ErrorResponseDto when the
/// body carries one, else "http_&lt;status&gt;" with no message (so the code text is shown).
/// </summary>
public static class ApiErrorParser
{
    /// <summary>Longest wait a server-given retry/cooldown may impose on the overlay.</summary>
    public const int MaxRetryAfterSeconds = 24 * 60 * 60;

    /// <summary>A server-given wait in seconds, kept within 0..<see cref="MaxRetryAfterSeconds"/>.</summary>
    public static int Clamp(int seconds) => Math.Clamp(seconds, 0, MaxRetryAfterSeconds);

    public static async Task<ApiError> ReadAsync(HttpResponseMessage response)
    {
        ErrorResponseDto? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ErrorResponseDto>();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
            // Not an error body (HTML from a proxy, empty reply): fall back to the status code.
        }

        var retryAfter = body?.RetryAfterSeconds
            ?? (response.Headers.RetryAfter?.Delta is { } delta ? (int)Math.Ceiling(delta.TotalSeconds) : null);
        if (retryAfter is { } seconds) retryAfter = Clamp(seconds);

        return string.IsNullOrWhiteSpace(body?.Error)
            ? new ApiError("http_" + (int)response.StatusCode, "", retryAfter)
            : new ApiError(body.Error, body.Message ?? "", retryAfter, body.Garage);
    }
}
