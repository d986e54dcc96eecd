namespace Alvefen.Overlay.Services;

/// <summary>How one read of the current player ended. <see cref="None"/> = no read was made.</summary>
public enum PlayerReadOutcome
{
    None,
    Ok,
    Rejected,
    Transient,
}
