using Alvefen.Contracts;
using Alvefen.Overlay.Models;

namespace Alvefen.Overlay.Services;

/// <summary>The signed-in account as the settings remember it: taken over from the
/// backend's /me answer after a login or a resumed session, shown in the settings.</summary>
public static class AccountIdentity
{
    public static void Apply(AppSettings settings, MeResponseDto me)
    {
        settings.SteamId = me.SteamId64 ?? "";
        settings.AccountName = me.DisplayName ?? "";
        settings.DiscordName = me.DiscordLinked ? me.DiscordDisplayName ?? "" : "";
        // The signed-in account brings its own hotkey bindings (before any hotkey is registered).
        Alvefen.Overlay.Preferences.HotkeyProfiles.Activate(settings, settings.SteamId);
    }

    /// <summary>The account name, else the Discord name, else the Steam id.</summary>
    public static string Display(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.AccountName)) return settings.AccountName;
        if (!string.IsNullOrWhiteSpace(settings.DiscordName)) return settings.DiscordName;
        return string.IsNullOrWhiteSpace(settings.SteamId) ? "–" : settings.SteamId;
    }
}
