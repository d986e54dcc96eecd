/*
 * Supplies the strings for the in-game permissions screen, mostly as one-line Loc lookups by key.
 * AgentLine builds one status sentence from a paired agent's status DTO. Recommendation and
 * GameIniNote translate specific German texts sent by the API and pass any other text through
 * unchanged. IngameAdminChangeOutcome carries the result of a change request back to the caller.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

using Alvefen.Contracts;

/// <summary>Generischer Text-Helfer für die In-Game-Berechtigungen-Maske.</summary>
public static class IngameAdminTexts
{
    /// <summary>
    /// These two headers are compile-time constants rather than Loc lookups, so they read the same
    /// in every language.
    /// </summary>
    public const string ColSteam = "SteamID";
    public const string ColAldaDex = "AldaDex";

    /// <summary>
    /// Each text is an expression-bodied property, so Loc.T runs again on every read and no value
    /// is cached.
    /// </summary>
    public static string Title => Loc.T("Admin_Ingame_Title");
    public static string Subtitle => Loc.T("Admin_Ingame_Subtitle");
    public static string Hint => Loc.T("Admin_Ingame_Hint");
    public static string Refresh => Loc.T("Admin_Ingame_Refresh");
    public static string ReadFailed => Loc.T("Admin_Ingame_ReadFailed");
    public static string NoSession => Loc.T("Admin_Ingame_NoSession");
    public static string OwnerOnly => Loc.T("Admin_Ingame_OwnerOnly");
    public static string FeatureOff => Loc.T("Admin_Ingame_FeatureOff");
    public static string NoPermission => Loc.T("Admin_Ingame_NoPermission");
    public static string ViaPerms => Loc.T("Admin_Ingame_ViaPerms");
    public static string Unknown => Loc.T("Admin_Ingame_Unknown");
    public static string NoTeam => Loc.T("Admin_Ingame_NoTeam");
    public static string NoTeamText => Loc.T("Admin_Ingame_NoTeamText");

    public static string ColName => Loc.T("Admin_Ingame_ColName");
    public static string ColRole => Loc.T("Admin_Ingame_ColRole");
    public static string ColStatus => Loc.T("Admin_Ingame_ColStatus");
    public static string ColAction => Loc.T("Admin_Ingame_ColAction");
    public static string Grant => Loc.T("Admin_Ingame_Grant");
    public static string Revoke => Loc.T("Admin_Ingame_Revoke");
    public static string GrantTitle => Loc.T("Admin_Ingame_GrantTitle");
    public static string RevokeTitle => Loc.T("Admin_Ingame_RevokeTitle");

    public static string StatusActive => Loc.T("Admin_Ingame_StatusActive");
    public static string StatusInactive => Loc.T("Admin_Ingame_StatusInactive");
    public static string StatusViaPerms => Loc.T("Admin_Ingame_StatusViaPerms");
    public static string StatusUpdating => Loc.T("Admin_Ingame_StatusUpdating");
    public static string StatusError => Loc.T("Admin_Ingame_StatusError");
    public static string StatusUnknown => Loc.T("Admin_Ingame_StatusUnknown");

    public static string Granted => Loc.T("Admin_Ingame_Granted");
    public static string Revoked => Loc.T("Admin_Ingame_Revoked");
    public static string AlreadyGranted => Loc.T("Admin_Ingame_AlreadyGranted");
    public static string AlreadyRevoked => Loc.T("Admin_Ingame_AlreadyRevoked");
    public static string MemberGone => Loc.T("Admin_Ingame_MemberGone");
    public static string NotVisible => Loc.T("Admin_Ingame_NotVisible");

    public static string MigrationTitle => Loc.T("Admin_Ingame_MigrationTitle");
    public static string MigrationHelp => Loc.T("Admin_Ingame_MigrationHelp");
    public static string MigrationEmpty => Loc.T("Admin_Ingame_MigrationEmpty");
    public static string MigrationFailed => Loc.T("Admin_Ingame_MigrationFailed");

    public static string ColMember => Loc.T("Admin_Ingame_ColMember");
    public static string ColRecommendation => Loc.T("Admin_Ingame_ColRecommendation");
    public static string NotInTeam => Loc.T("Admin_Ingame_NotInTeam");

    /// <summary>Statuszeile des gekoppelten Agenten; null, wenn kein Agent gekoppelt ist.</summary>
    public static string? AgentLine(GameAgentIngameAdminStatusDto s)
    {
        // Both null and unpaired return null, so callers can hide the line instead of showing an
        // empty string.
        if (s is null || !s.Paired) return null;
        // A paired but unsupported agent returns here, before any counters are read; the version
        // string is passed as a format argument.
        if (!s.Supported) return Loc.F("Admin_Ingame_Agent_UpdateNeeded", "2.0.1");
        // Without a ReportedAt timestamp only the waiting text is returned, and none of the counts
        // below are shown.
        if (!s.ReportedAt.HasValue) return Loc.T("Admin_Ingame_Agent_Waiting");
        // The base line always holds Present plus the pending or active label chosen by
        // PendingRestart; the optional parts below are appended in this fixed order.
        var line = Loc.F("Admin_Ingame_Agent_Line", s.Present, Loc.T(s.PendingRestart ? "Admin_Ingame_Agent_Pending" : "Admin_Ingame_Agent_Active"));
        // Zero counts are skipped. For example, Manual 0 and NoSteamLink 2 with names A and B
        // append only the no-Steam part, listing "A, B".
        if (s.Manual > 0) line += ", " + Loc.F("Admin_Ingame_Agent_Manual", s.Manual);
        if (s.NoSteamLink > 0) line += ", " + Loc.F("Admin_Ingame_Agent_NoSteam", s.NoSteamLink, string.Join(", ", s.NoSteamLinkNames));
        // The error is joined with a period rather than a comma, so it reads as a separate
        // sentence after the counts.
        if (s.Error is { } err) line += ". " + Loc.F("Admin_Ingame_Agent_Error", err);
        return line;
    }

    public static string GrantText(string name) => Loc.F("Admin_Ingame_GrantText", name);
    public static string RevokeText(string name) => Loc.F("Admin_Ingame_RevokeText", name);

    /// <summary>Die API liefert fürs Spiel einen deutschen Hinweis ("Empfehlung"); der Client übersetzt ihn anhand des Textes.</summary>
    public static string Recommendation(string apiText) => apiText switch
    {
        "in AldaDex erteilen" => Loc.T("Admin_Ingame_RecGrant"),
        "bereits erteilt" => Loc.T("Admin_Ingame_RecAlreadyGranted"),
        "zuerst in AldaDex ins Team einladen" => Loc.T("Admin_Ingame_RecInviteFirst"),
        "doppelt" => Loc.T("Admin_Ingame_RecDuplicate"),
        _ => apiText ?? "",
    };

    /// <summary>
    /// This must match the API note character for character, because GameIniNote compares it with
    /// ordinal string equality.
    /// </summary>
    internal const string ApiNotConfiguredNote = "Für diesen Server ist in Alvefen keine Game.ini hinterlegt – es wird nur die alte Alvefen-Liste gezeigt.";

    /// <summary>
    /// Any other note, including null, is returned as it is, without translation.
    /// </summary>
    public static string GameIniNote(string apiNote) =>
        apiNote == ApiNotConfiguredNote ? Loc.T("Admin_Ingame_GameIniNotConfigured") : apiNote;
}

/// <summary>
/// Sent and Success are separate flags, so a request that was sent can still fail. Previous is
/// nullable, so it can be absent as well as true or false.
/// </summary>
public sealed record IngameAdminChangeOutcome(
    bool Sent,
    bool Success,
    string Message,
    string Outcome,
    bool? Previous,
    AldaDexStaffPageState? LastRead);
