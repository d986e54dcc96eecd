/*
 * Supplies the user-facing strings for the manual in-game admin list as static members. Fixed
 * texts are looked up by key through Loc.T. Texts with arguments go through Loc.F with the values
 * passed in order. NameOf falls back to NoName when an entry has no usable display name. The
 * SteamID64 label is the only string that is not looked up.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Texte der manuellen Liste (45-05 §3.8.2 + §3.8.3).
///
/// Wie <see cref="IngameAdminTexts"/>: deutsch, laut, an
/// <c>LocalizationManager.T</c> andockbar.
/// </summary>
public static class IngameAdminManualTexts
{
    /// <summary>
    /// Each property is an expression-bodied getter, so every read calls Loc.T again with its fixed
    /// key instead of keeping the first result.
    /// </summary>
    public static string Title => Loc.T("Admin_IngameManual_Title");
    public static string Subtitle => Loc.T("Admin_IngameManual_Subtitle");
    public static string NotPaired => Loc.T("Admin_IngameManual_NotPaired");
    public static string Empty => Loc.T("Admin_IngameManual_Empty");
    public static string LoadFailed => Loc.T("Admin_IngameManual_LoadFailed");

    /// <summary>Antwort des Agents angekommen.</summary>
    public static string Written => Loc.T("Admin_IngameManual_Written");

    /// <summary>Planungsstand, nicht die Servertatsache (§3.3.3).</summary>
    public static string Waiting => Loc.T("Admin_IngameManual_Waiting");

    /// <summary>
    /// Treffer, aber als AldaDex-Vorgang gemeldet — der Eintrag verschwindet
    /// mit dem Nachlese (Feature <c>ingame-admin-required</c>).
    /// </summary>
    public static string AlsoAldaDex => Loc.T("Admin_IngameManual_AlsoAldaDex");

    public static string NoName => Loc.T("Admin_IngameManual_NoName");
    public static string Remove => Loc.T("Admin_IngameManual_Remove");
    public static string RemoveTitle => Loc.T("Admin_IngameManual_RemoveTitle");
    public static string Removed => Loc.T("Admin_IngameManual_Removed");
    public static string Add => Loc.T("Admin_IngameManual_Add");
    public static string AddTitle => Loc.T("Admin_IngameManual_AddTitle");
    public static string Added => Loc.T("Admin_IngameManual_Added");
    public static string SteamIdHelp => Loc.T("Admin_IngameManual_SteamIdHelp");
    public static string SteamIdInvalid => Loc.T("Admin_IngameManual_SteamIdInvalid");
    public static string NameLabel => Loc.T("Admin_IngameManual_NameLabel");
    public static string PickLabel => Loc.T("Admin_IngameManual_PickLabel");
    public static string PickPlaceholder => Loc.T("Admin_IngameManual_PickPlaceholder");
    public static string AgentOffline => Loc.T("Admin_IngameManual_AgentOffline");
    public static string ChangeFailed => Loc.T("Admin_IngameManual_ChangeFailed");

    /// <summary>
    /// Name comes first and the SteamID64 second, so the placeholders in this key's text must
    /// expect them in that order; AddText follows the same order.
    /// </summary>
    public static string RemoveText(string name, string steamId) =>
        Loc.F("Admin_IngameManual_RemoveText", name, steamId);

    public static string AddText(string name, string steamId) =>
        Loc.F("Admin_IngameManual_AddText", name, steamId);

    public static string AddedBy(string name) => Loc.F("Admin_IngameManual_AddedBy", name);

    /// <summary>
    /// The limit is handed to Loc.F as an int, so how the number is formatted is left to Loc.F.
    /// </summary>
    public static string LimitReached(int max) =>
        Loc.F("Admin_IngameManual_LimitReached", max);

    /// <summary>Anzeigename, ohne inventierten Platzhaltername (§3.1).</summary>
    public static string NameOf(IngameAdminManualEntryDto entry) =>
        string.IsNullOrWhiteSpace(entry.DisplayName) ? NoName : entry.DisplayName;

    /// <summary>
    /// This is a const rather than a lookup, so it reads the same in every language and is compiled
    /// into each caller as a literal.
    /// </summary>
    public const string SteamIdLabel = "SteamID64";
}
