using System.Net;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Result of a session probe (GET api/keys/me): is the bound key still valid, did we get a
/// definite rejection, or was the API simply unreachable? Only <see cref="SessionCheckKind.Rejected"/>
/// may revoke a remembered session — a network hiccup must never kick the user to the login.
/// </summary>
public sealed record SessionCheck(SessionCheckKind Kind, MeResponseDto? Me = null, int? Status = null)
{
    /// <summary>2xx → <see cref="SessionCheckKind.Valid"/>, 401/403 → <see cref="SessionCheckKind.Rejected"/>, anything else → Transient (benefit of the doubt).</summary>
    public static SessionCheckKind Classify(HttpStatusCode status)
    {
        var code = (int)status;
        if (code >= 200 && code < 300)
        {
            return SessionCheckKind.Valid;
        }

        return status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? SessionCheckKind.Rejected
            : SessionCheckKind.Transient;
    }
}
