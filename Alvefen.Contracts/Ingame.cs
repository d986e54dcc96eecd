namespace Alvefen.Contracts;

/// <summary>Audit actions recorded to the owner audit timeline for ingame-admin grants.</summary>
public static class IngameAdminAuditActions
{
    public const string Granted = "INGAME_ADMIN_GRANTED";

    public const string Revoked = "INGAME_ADMIN_REVOKED";

    public const string SyncFailed = "INGAME_ADMIN_SYNC_FAILED";
}

/// <summary>Origin tags on ingame-admin grant and redaction rows.</summary>
public static class IngameAdminMigrationSources
{
    /// <summary>
    /// The member name AlvefenLegacy differs from its value "alvefen", so match rows on the value.
    /// </summary>
    public const string AlvefenLegacy = "alvefen";

    public const string GameIni = "game.ini";
}

/// <summary>In-game admin migration candidate recommendation tags.</summary>
public static class IngameAdminRecommendations
{
    /// <summary>
    /// These values are German display text and also the tag itself, so rewording one changes the
    /// tag.
    /// </summary>
    public const string Grant = "in AldaDex erteilen";

    public const string AlreadyGranted = "bereits erteilt";

    public const string InviteFirst = "zuerst in AldaDex ins Team einladen";

    public const string Duplicate = "doppelt";
}
