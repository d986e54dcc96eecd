namespace Alvefen.Contracts;

/// <summary>Origin tags where a platform ticket entered the owner queue.</summary>
public static class PlayerTicketOrigin
{
    public const string Player = "player";

    public const string Staff = "staff";
}

/// <summary>Author role of one ticket reply row on the owner queue.</summary>
public static class PlayerTicketAuthor
{
    public const string Player = "player";

    public const string Staff = "staff";

    public const string System = "system";
}

/// <summary>Inclusive server-side length bounds for player ticket text so a panel cannot submit an empty or unbounded message.</summary>
public static class PlayerTicketLimits
{
    /// <summary>
    /// Both bounds are inclusive: a 120-character subject and a 4000-character body are allowed,
    /// 121 and 4001 are not.
    /// </summary>
    public const int SubjectMaxLength = 120;

    public const int BodyMaxLength = 4000;
}
