namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>What is known about the own AldaDex access on one server.</summary>
public enum AldaDexAccessState
{
    /// <summary>Not read yet, or the payload carried no layout data.</summary>
    Unknown,
    Granted,
    SessionMissing,
    /// <summary>The panel is reachable, but the server is not in its list.</summary>
    NotMember,
    /// <summary>The layout data violated the expected shape (fail closed).</summary>
    Invalid,
    Revoked,
    Rejected,
    Unavailable,
}
