using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Maps stable Alvefen API error codes to UI strings.
///
/// Alvefen API (GarageErrors) returns a German sentence in "message" and a stable snake_case
/// "code". The desktop clients receive explicit guidance per code so the player knows the
/// precise next action - above all the exact park/spawn "cooldown" and the lockout when
/// parking is blocked server-side. Unknown codes keep the server message verbatim.
/// </summary>
public static class AlvefenErrorText
{

    /// <summary>
    /// Codes whose server "message" is pure German text with no placeholders — none of it
    /// can be localized without those exact words showing up verbatim in the UI. If the
    /// active UI language is not German, the (already English-capable) code mapping below
    /// wins instead, regardless of whether the server sent a message.
    /// </summary>
    private static bool FullyCoveredByCode(string? code) => code is not null
        // Provider-agnostic codes — never interpolate the server message;
        // always render the classified phrase, so no provider name leaks on German servers.
        && (code.StartsWith("provider_", StringComparison.Ordinal)
            || code.StartsWith("license_", StringComparison.Ordinal)
            || code is "feature_not_entitled" or "feature_not_licensed"
                or "no_server_selected" or "garage_full" or "garage_busy" or "overlay_update_required");

    /// <summary>Best human-readable text for an API error.</summary>
    public static string Describe(ApiError error)
    {
        if (Loc.Language != "de" && FullyCoveredByCode(error.Code))
        {
            var mapped = CodeText(error);
            if (mapped is not null) return mapped;
        }

        if (!string.IsNullOrWhiteSpace(error.Message)) return error.Message;
        return CodeText(error) ?? Loc.T("Ov_Error_RequestFailed");
    }

    // The server's own number is authoritative (its park slots can be a free
    // pool or a separate park list depending on which provider it runs), so derive the text from
    // the server's message instead of hard-coding "15" — fall back to the code text.
    private static string GarageFullCount(ApiError error)
    {
        var m = Regex.Match(error.Message ?? "", @"\((\d{1,4})/(\d{1,4})\)");
        return m.Success
            ? Loc.F("Ov_Error_GarageFullCount", m.Groups[1].Value, m.Groups[2].Value)
            : Loc.T("Ov_Error_GarageFull");
    }

    private static string? CodeText(ApiError error)
    {
        switch (error.Code)
        {
            case "provider_garage_full": return Loc.T("Ov_Error_GarageFull");
            case "garage_full": return GarageFullCount(error);
            case "garage_cooldown": return Loc.T("Ov_Error_GarageCooldown");
            case "garage_rejected": return Loc.T("Ov_Error_GarageRejected");
            case "garage_busy": return Loc.T("Ov_Garage_Err_Busy");
            case "feature_not_entitled": return Loc.T("Ov_Error_FeatureNotEntitled");
            case "provider_forbidden": return Loc.T("Ov_Error_ProviderForbidden");
            case "provider_unauthorized": return Loc.T("Ov_Error_ProviderUnauthorized");
            case "provider_not_found": return Loc.T("Ov_Error_ProviderNotFound");
            case "provider_unavailable": return Loc.T("Ov_Error_ProviderUnavailable");
            case "provider_rate_limited": return Loc.T("Ov_Error_ProviderRateLimited");
            case "provider_timeout": return Loc.T("Ov_Error_ProviderTimeout");
            case "provider_invalid_response": return Loc.T("Ov_Error_ProviderInvalidResponse");
            case "no_server_selected": return Loc.T("Ov_Error_NoServerSelected");
            case "overlay_network": return Loc.T("Ov_Error_Network");
            case "overlay_timeout": return Loc.T("Ov_Error_Timeout");
            case "overlay_update_required": return Loc.T("Ov_Error_UpdateRequired");
            // Alvefen licensing (spec 2026-05-14): the server's German "message" interpolates
            // grace days / expiry date on some codes, which would pin the UI to German on an
            // English client — the codes cover that state fully in every language.
            case "license_missing":
            case "license_not_started": return Loc.T("Ov_Error_LicenseMissing");
            case "license_suspended": return Loc.T("Ov_Error_LicenseSuspended");
            case "license_expired": return Loc.T("Ov_Error_LicenseExpired");
            case "license_cancelled": return Loc.T("Ov_Error_LicenseCancelled");
            case "license_pending": return Loc.T("Ov_Error_LicensePending");
            case "license_server_limit_exceeded": return Loc.T("Ov_Error_LicenseServerLimit");
            case "feature_not_licensed": return Loc.T("Ov_Error_FeatureNotLicensed");
            // Paint-shop custom skins (spec 2026-05-06).
            case "invalid_skin_payload": return Loc.T("Ov_Error_InvalidSkinPayload");
            default: return null;
        }
    }
}
