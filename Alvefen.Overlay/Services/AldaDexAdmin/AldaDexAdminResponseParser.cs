using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Parses the admin console's flight stream for the result of an action.
/// </summary>
public static class AldaDexAdminResponseParser
{
    // Matches the flight chunk on a line starting with "1:" that carries a JSON object.
    private static readonly Regex ResultLineRegex = new(
        "(?:^|\\n)1:(\\{[^\\n]*\\})",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns the JSON object of the "1:" line from a flight stream, or null when absent.
    /// </summary>
    public static string? ExtractActionResultLine(string flightStreamText)
    {
        // Only the first "1:" line is used.
        var match = ResultLineRegex.Match(flightStreamText);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Maps an action response to an <see cref="AdminActionResult"/>. <paramref name="httpOk"/>
    /// false (non-2xx) is a transport failure; missing or garbage JSON is an unexpected response.
    /// </summary>
    public static AdminActionResult ParseActionResult(bool httpOk, int httpStatus, string? resultLineJson)
    {
        // Checked first, so a non-2xx body is ignored even if it carries a result line.
        if (!httpOk)
        {
            return AdminActionResult.Failed("network_error");
        }

        if (resultLineJson is null)
        {
            return AdminActionResult.Failed("unexpected_response");
        }

        try
        {
            using var doc = JsonDocument.Parse(resultLineJson);
            // The regex only captures text framed by braces, so a successful parse always yields
            // an object root and TryGetProperty cannot throw here; "ok" must be a JSON boolean,
            // not "true" or 1.
            if (!doc.RootElement.TryGetProperty("ok", out var okNode)
                || okNode.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return AdminActionResult.Failed("unexpected_response");
            }

            if (okNode.GetBoolean())
            {
                return AdminActionResult.Succeeded();
            }

            // An "error" that is a number, object or null counts as absent.
            var reason = doc.RootElement.TryGetProperty("error", out var errorNode)
                && errorNode.ValueKind == JsonValueKind.String
                    ? errorNode.GetString()
                    : null;
            // A missing, empty or whitespace-only error string becomes "action_rejected".
            return AdminActionResult.Failed(string.IsNullOrWhiteSpace(reason)
                ? "action_rejected"
                : reason);
        }
        catch (JsonException)
        {
            return AdminActionResult.Failed("unexpected_response");
        }
    }
}
