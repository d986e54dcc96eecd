using System.Globalization;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

/// <summary>The field of the admin voice / voice-group forms that failed validation.</summary>
public enum AdminVoiceFormError
{
    None,
    Range,
    Falloff,
    MinVolume,
    GroupSize
}

/// <summary>
/// Formatting and validation behind the admin panel's voice cards. An empty box keeps the
/// server default (sends null); anything else must parse (comma or point) and lie in range.
/// </summary>
public static class AdminVoiceSettingsForm
{
    /// <summary>The voice feature is not licensed / not usable for this server.</summary>
    public static bool IsFeatureUnavailable(string? code) => GroupsPresentation.IsFeatureOff(code);

    public static string Metres(double? metres) =>
        metres is { } m && double.IsFinite(m) ? m.ToString("0.#", CultureInfo.InvariantCulture) : "";

    /// <summary>A 0..1 volume as a 0..100 percent figure.</summary>
    public static string Percent(double? volume) =>
        volume is { } v && double.IsFinite(v) ? (v * 100).ToString("0", CultureInfo.InvariantCulture) : "";

    public static (SetCustomerServerVoiceSettingsRequestDto? Request, AdminVoiceFormError Error) BuildVoice(
        bool proximityEnabled, string range, string falloff, string minVolume, bool namesVisible, bool nearbyVisible,
        CustomerServerVoiceSettingsDto current)
    {
        if (!TryOptional(range, out var rangeMetres)
            || rangeMetres is { } r && (r < current.MinRangeMeters || r > current.MaxRangeMeters))
            return (null, AdminVoiceFormError.Range);

        var effectiveRange = rangeMetres ?? current.DefaultRangeMeters;
        if (!TryOptional(falloff, out var falloffMetres)
            || falloffMetres is { } f && (f < 0 || f > effectiveRange))
            return (null, AdminVoiceFormError.Falloff);

        if (!TryOptional(minVolume, out var minPercent)
            || minPercent is { } p && (p < 0 || p > 100))
            return (null, AdminVoiceFormError.MinVolume);

        return (new SetCustomerServerVoiceSettingsRequestDto(proximityEnabled, rangeMetres)
        {
            FalloffStartMeters = falloffMetres,
            MinVolume = minPercent / 100.0,
            NamesHidden = !namesVisible,
            NearbyHidden = !nearbyVisible
        }, AdminVoiceFormError.None);
    }

    public static (SetCustomerServerGroupSettingsRequestDto? Request, AdminVoiceFormError Error) BuildGroups(
        string maxMembers, bool invitesEnabled, bool groupVoiceEnabled, bool sameSpeciesVoiceOnly,
        CustomerServerGroupSettingsDto current)
    {
        if (!TryOptional(maxMembers, out var max)
            || max is { } m && (Math.Abs(m - Math.Round(m)) > 1e-9 || m < current.MinMembers || m > current.PlatformMaxMembers))
            return (null, AdminVoiceFormError.GroupSize);

        return (new SetCustomerServerGroupSettingsRequestDto(
            max is { } members ? (int)Math.Round(members) : null,
            invitesEnabled,
            groupVoiceEnabled,
            sameSpeciesVoiceOnly), AdminVoiceFormError.None);
    }

    // Empty → null (server default); otherwise a finite number or failure.
    private static bool TryOptional(string text, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (!AdminPanelWindow.TryParseLocaleTolerantDouble(text, out var parsed) || !double.IsFinite(parsed))
            return false;
        value = parsed;
        return true;
    }
}
